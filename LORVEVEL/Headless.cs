/*
 * Runs the analyzer without a window and writes one scorecard workbook. RunAsync parses the
 * arguments, loads and renews the license, starts a log session, checks the subscription, then
 * hands off to analyzeAndExport. That method copies the saved settings into a temporary folder,
 * reads and orders the .xer snapshots, and picks the one to score. It fixes the output path before
 * the long analysis, builds the scorecard items and exports them. Failures are thrown as
 * HeadlessFailure carrying an ExitCode, which RunAsync catches and returns, and RunStats gathers
 * counts and timings that RunAsync logs as a run event once a log session exists.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Reflection;
using Framework;
using Framework.Core;
using Primavera;

namespace LORVEVEL;

public static class Headless
{
    /// <summary>
    /// Status codes returned by the headless run.<br />
    /// Each value is distinct so it can be used as an <c>Environment.ExitCode</c>.<br />
    /// Zero means the run succeeded.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>
        /// These numbers are repeated by hand in the Exit codes section of Usage, so the two must
        /// be changed together.
        /// </summary>
        Success = 0,
        InvalidArguments = 1,
        LicenseInvalid = 2,
        InputError = 3,
        AnalysisFailed = 4,
        ExportFailed = 5,
        UnexpectedError = 6,
        SettingsError = 7,
    }

    /// <summary>
    /// Printed to the error writer after an invalid parse, and to the output writer for any parse
    /// result that is neither Invalid nor Run.
    /// </summary>
    public const string Usage =
        """
        Usage:
          LORVEVEL.exe --analyze <xer> [<xer> ...] [--out <file.xlsx>] [--snapshot <data date>]

          Analyzes the schedules in the given .xer files and writes the scorecard workbook.
          Every project in every .xer file is a snapshot; snapshots are ordered by data date.

          --out       Workbook to write (overwritten if it exists).
                      Default: "<earliest xer> to <latest xer>.xlsx" in the folder of the earliest .xer
                      (the one with the earliest data date).
          --snapshot  The snapshot to score, by data date (e.g. 2011-10-01 or "2011-10-01 08:00").
                      Default: the latest snapshot.

        Exit codes:
          0 success, 1 invalid arguments, 2 no valid license, 3 input/schedule error,
          4 analysis failed, 5 export failed, 6 unexpected error,
          7 saved settings can't be used (open LORVEVEL once to update them)
        """;

    /// <summary>Display forms of a --snapshot date, tried in order.</summary>
    private static readonly string[] snapshotDateFormats =
        ["yyyy-MM-dd", "yyyy-MM-dd HH:mm", "MM/dd/yyyy", "MM/dd/yyyy HH:mm"];

    /// <summary>
    /// The same list is given both to Core.Project and to ScorecardBuilder.CreateOutputItems, so
    /// the project and its output items use the same categories.
    /// </summary>
    private static readonly ImmutableList<Core.Categories> defaultCategories =
        [Core.Categories.DCMA, Core.Categories.DECM, Core.Categories.DOE, Core.Categories.GAO, Core.Categories.Belrovel];

    private const string productName = "Belrovel Project Analyzer for P6";

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write "throw fail(...)" and the
    /// compiler sees that the branch ends there.
    /// </summary>
    private static HeadlessFailure fail(ExitCode code, string message) => new(code, message);

    private static HeadlessFailure noActiveLicense() =>
        fail(ExitCode.LicenseInvalid,
            "No valid Belrovel Project Analyzer for P6 license is installed (it is missing, expired, or not activated). Open "
          + productName + " to install or renew a license.");

    /// <summary>
    /// Verifies the license's subscription, mapping each failure to an exit code.
    /// </summary>
    private static async Task checkLicense(LicenseLoader loader, LicenseState license, Guid machineId)
    {
        // With no active key, the renewal outcome picks the message. Outcomes the switch does not
        // list, and a null Renewal, fall through to the generic no-license failure.
        if (license.ActiveKey is null) {
            switch (license.Renewal?.Outcome) {
                case KeyLibrary.New.RenewalOutcome.Pending:
                case KeyLibrary.New.RenewalOutcome.None:
                    throw fail(ExitCode.LicenseInvalid, "Your subscription was renewed but needs to be activated. Open " + productName + " to finish.");
                case KeyLibrary.New.RenewalOutcome.TransientFailure:
                case KeyLibrary.New.RenewalOutcome.LicenseBusy:
                case KeyLibrary.New.RenewalOutcome.ServerError:
                    throw fail(ExitCode.LicenseInvalid, "The license service couldn't be reached to renew your subscription. Check the connection and try again.");
            }
            throw noActiveLicense();
        }

        // Only reached when a key exists. Any result other than NotVerified or TransientFailure
        // returns normally and counts as a valid license. A null flexSubResult leaves the code in
        // the message empty.
        var (flexCheck, flexSubResult) = await loader.VerifyFlexAsync(license, machineId, CancellationToken.None);

        switch (flexCheck) {
            case FlexCheck.NotVerified:
                throw fail(ExitCode.LicenseInvalid,
                    $"The subscription license could not be verified (code {flexSubResult?.returnCode}). Open {productName} for details.");
            case FlexCheck.TransientFailure:
                throw fail(ExitCode.LicenseInvalid,
                    "The subscription license could not be verified: the license service couldn't be reached. Check the connection and try again.");
        }
    }

    /// <summary>
    /// Used in error messages, e.g. "[P100] Main Building (update.xer)".
    /// </summary>
    private static string describe(Core.Snapshot snapshot) =>
        $"[{snapshot.ProjectId}] {snapshot.LongName} ({Path.GetFileName(snapshot.Path)})";

    /// <summary>
    /// Midnight drops the time: 2011-10-01 00:00 gives "01-Oct-11", while 2011-10-01 08:00 gives
    /// "01-Oct-11 08:00". The invariant culture keeps the English month names on any machine
    /// locale.
    /// </summary>
    private static string formatDataDate(DateTime dataDate) =>
        dataDate.ToString(dataDate.TimeOfDay == TimeSpan.Zero ? "dd-MMM-yy" : "dd-MMM-yy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads every project in every .xer file as one snapshot, ordered by data date.
    /// </summary>
    private static async Task<ImmutableList<Core.Snapshot>> readSnapshots(Services.DataProcurer procurer, IEnumerable<string> xerPaths)
    {
        var snapshots = new List<Core.Snapshot>();

        // Paths are made absolute and de-duplicated ignoring case, so "a.xer" and ".\A.XER" are
        // read once. The stats.XerFiles count in analyzeAndExport uses the same expression and
        // must stay in step with it.
        foreach (var path in xerPaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)) {
            if (!File.Exists(path)) {
                throw fail(ExitCode.InputError, "File not found: " + path);
            }

            ImmutableArray<Core.Snapshot> created;

            try {
                created = await procurer.ProcureSnapshots(path);
            } catch (Exception ex) when (ex.Message == "no snapshots found") {
                throw fail(ExitCode.InputError, "No projects were found in " + path);
            } catch (Exception ex) {
                throw fail(ExitCode.InputError, "Couldn't read " + path + ": " + ex.Message);
            }

            foreach (var snapshot in created) {
                // A project without a data date is rejected here, before the grouping and ordering
                // below rely on DataDate.
                if (snapshot.ProjectInfo.ProjectInfo.DataDate.IsNone) {
                    throw fail(ExitCode.InputError, describe(snapshot) + " is missing a data date");
                }

                snapshots.Add(snapshot);
            }
        }

        // Groups on the full DateTime, so two projects on the same day at different times are
        // allowed. A clash is caught whether it is within one file or across files.
        var duplicates = snapshots.GroupBy(s => s.DataDate).Where(g => g.Count() > 1).ToList();

        if (duplicates.Count > 0) {
            var description = string.Join("; ", duplicates.Select(g =>
                formatDataDate(g.Key) + ": " + string.Join(", ", g.Select(describe))));

            throw fail(ExitCode.InputError, "Each snapshot must have a different data date. Duplicates: " + description);
        }

        // Ascending order makes the last entry the latest. Every later index, including the scored
        // snapshot index, refers to positions in this list.
        return [.. snapshots.OrderBy(s => s.DataDate)];
    }

    /// <summary>Picks the snapshot to score: the one with the given data date, or the latest.</summary>
    private static int selectSnapshotIndex(ImmutableList<Core.Snapshot> snapshots, string? snapshotDate)
    {
        // With no --snapshot, the last index is the latest snapshot, because readSnapshots sorted
        // the list.
        if (snapshotDate is null) {
            return snapshots.Count - 1;
        }

        // Tries each format in turn. For example, "2011-10-01" matches the first format and
        // "10/01/2011 08:00" matches the fourth. Anything else is an argument error (exit code 1).
        if (!DateTime.TryParseExact(snapshotDate.Trim(), snapshotDateFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var date)) {
            throw fail(ExitCode.InvalidArguments, $"--snapshot '{snapshotDate}' is not a date (use e.g. 2011-10-01 or \"2011-10-01 08:00\")");
        }

        // A colon in the raw argument means a time was given, so the full DateTime must match;
        // otherwise only the day is compared. For example, with snapshots at 2011-10-01 08:00 and
        // 17:00, "2011-10-01" matches both and fails below, while "2011-10-01 08:00" matches one.
        var hasTime = snapshotDate.Contains(':');
        var matches = snapshots.Select((s, idx) => (Snapshot: s, Index: idx))
            .Where(m => hasTime ? m.Snapshot.DataDate == date : m.Snapshot.DataDate.Date == date.Date)
            .ToList();
        // The list of every data date is built up front, so both error messages can show the
        // choices.
        var dates = string.Join(", ", snapshots.Select(s => s.DataDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));

        if (matches.Count == 0) {
            throw fail(ExitCode.InvalidArguments, $"No snapshot has the data date {snapshotDate}. The data dates are: {dates}");
        }

        if (matches.Count > 1) {
            throw fail(ExitCode.InvalidArguments, $"More than one snapshot has the data date {snapshotDate}; include the time. The data dates are: {dates}");
        }

        // This is the position in the sorted list, not in the order of the arguments.
        return matches[0].Index;
    }

    /// <summary>"&lt;earliest xer&gt; to &lt;latest xer&gt;.xlsx" in the folder of the earliest one.</summary>
    private static string getDefaultOutputPath(ImmutableList<Core.Snapshot> snapshots)
    {
        // First and Last are the earliest and latest by data date, not by argument order. For
        // example, snapshots from May.xer and Jun.xer give "May to Jun.xlsx" in May.xer's folder.
        // If every snapshot comes from one file, the name is just "May.xlsx".
        var firstPath = snapshots.First().Path;
        var firstName = Path.GetFileNameWithoutExtension(firstPath);
        var lastName = Path.GetFileNameWithoutExtension(snapshots.Last().Path);
        var baseName = firstName == lastName ? firstName : $"{firstName} to {lastName}";

        // An .xer name may contain characters Windows won't allow in a file name
        var fileName = Path.GetInvalidFileNameChars().Aggregate(baseName, (name, c) => name.Replace(c, '_'));

        // The snapshot paths came from Path.GetFullPath, so a directory part exists.
        return Path.Combine(Path.GetDirectoryName(firstPath)!, fileName + ".xlsx");
    }

    private static string resolveOutputPath(ImmutableList<Core.Snapshot> snapshots, string? outputPath)
    {
        // A given --out is resolved against the current directory. The default path is already
        // built from absolute paths.
        var path = outputPath is null ? getDefaultOutputPath(snapshots) : Path.GetFullPath(outputPath);

        // The default name always ends in .xlsx, so in practice only a user-supplied --out can
        // fail this check.
        if (!string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)) {
            throw fail(ExitCode.InvalidArguments, "The output file must end in .xlsx: " + path);
        }

        try {
            // Creates any missing folders for --out now, so a bad location fails before the
            // analysis starts.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        } catch (Exception ex) {
            throw fail(ExitCode.ExportFailed, "Couldn't create the output folder for " + path + ": " + ex.Message);
        }

        checkWritable(path);

        return path;
    }

    /// <summary>
    /// Fails now if the output file can't be replaced (it's open in Excel, or not writable),
    /// instead of discovering that only after a long analysis.
    /// </summary>
    private static void checkWritable(string path)
    {
        // A file that does not exist yet needs no check; the exporter creates it.
        if (!File.Exists(path)) {
            return;
        }

        try {
            // Opening with FileShare.None fails while any other process holds the file.
            // FileMode.Open does not truncate the file, and the stream is disposed at once, so the
            // contents stay unchanged.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException) {
            throw fail(ExitCode.ExportFailed, "Couldn't write " + path + ": the file is open in another program (close it in Excel and try again)");
        } catch (UnauthorizedAccessException ex) {
            throw fail(ExitCode.ExportFailed, "Couldn't write " + path + ": " + ex.Message);
        }
    }

    private static void tryDeleteDirectory(string path)
    {
        try {
            // Pooled SQLite connections can keep the working copy open, which would stop the
            // folder from being deleted. Any failure is only logged, so cleanup never changes the
            // run's exit code.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            if (Directory.Exists(path)) {
                Directory.Delete(path, true);
            }
        } catch (Exception ex) {
            Log.Warning("could not delete the headless working directory: {exceptionType}", ex.GetType().Name);
        }
    }

    /// <summary>The settings database, a working copy of the interactive app's settings.</summary>
    private static Services.PersistenceService createPersistenceService(string workDir)
    {
        // The settings are copied into workDir, and the service below is opened on the copy, so
        // its reads and writes go to the copy rather than the interactive app's database.
        var settingsPath = Services.PersistenceService.SqLiteBaseRepository.DbFile;
        var workingCopy = Path.Combine(workDir, "AP6Settings.sqlite");

        try {
            Directory.CreateDirectory(workDir);

            // When there are no saved settings, nothing is copied, and the service is opened on
            // the working copy path, where no file has been written.
            if (File.Exists(settingsPath)) {
                using var source = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder {
                    DataSource = settingsPath,
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                    Pooling = false
                }.ToString());

                using var destination = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder {
                    DataSource = workingCopy,
                    Pooling = false
                }.ToString());

                source.Open();
                destination.Open();
                // Uses SQLite's backup API from a read-only source. Pooling is off, so both
                // connections are fully closed when they are disposed.
                source.BackupDatabase(destination);
            }
        } catch (Exception ex) {
            throw fail(ExitCode.SettingsError, "Couldn't copy the LORVEVEL settings (" + settingsPath + "): " + ex.Message);
        }

        Services.PersistenceService service;

        try {
            service = new Services.PersistenceService(workingCopy);
        } catch (Exception ex) {
            throw fail(ExitCode.SettingsError, "Couldn't open the LORVEVEL settings (" + settingsPath + "): " + ex.Message);
        }

        // A database that opens but fails validation gives exit code 7, and the user is asked to
        // open the app once to update it.
        if (!service.Validated) {
            throw fail(ExitCode.SettingsError,
                "The LORVEVEL settings database must be updated for this version. Open " + productName + " once, then try again.");
        }

        return service;
    }

    /// <summary>
    /// Analyzes every snapshot, then writes the scorecard workbook without showing any window.
    /// </summary>
    private static async Task<ExitCode> analyzeAndExport(
        string appName,
        HeadlessArguments.Parsed.Run options,
        TextWriter output,
        RunStats stats)
    {
        // The GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder. The
        // outer finally deletes it whatever the outcome.
        var workDir = Path.Combine(Path.GetTempPath(), "LORVEVEL-" + Guid.NewGuid().ToString("N"));

        try {
            var persistenceService = createPersistenceService(workDir);
            var gradingSchemeService = new Services.GradingSchemeService(persistenceService);

            try {
                await Services.GradingSchemeExtensions.LoadScheme(gradingSchemeService);
            } catch (Exception ex) {
                throw fail(ExitCode.SettingsError, "Couldn't read the LORVEVEL grading thresholds: " + ex.Message);
            }

            // Register the code pages so GetEncoding(1252) works on .NET Core
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // The code pages are registered on the line above, which must run before
            // GetEncoding(1252). The encoding is then given to the procurer.
            var procurer = new Services.DataProcurer(gradingSchemeService, "", persistenceService, System.Text.Encoding.GetEncoding(1252));

            // Set before reading starts, so the run event records the file count even if reading
            // fails.
            stats.XerFiles = options.XerPaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Count();

            var snapshots = await readSnapshots(procurer, options.XerPaths);
            stats.Snapshots = snapshots.Count;
            // The snapshot choice and the output path are settled before the long analysis, so a
            // bad --snapshot or an unwritable --out fails fast.
            var snapshotIndex = selectSnapshotIndex(snapshots, options.SnapshotDate);
            var outputPath = resolveOutputPath(snapshots, options.OutputPath);

            // Lists every snapshot in data-date order and marks the one being scored.
            for (var i = 0; i < snapshots.Count; i++) {
                var scored = i == snapshotIndex ? "  (scored)" : "";
                var snapshot = snapshots[i];

                output.WriteLine($"Snapshot: {formatDataDate(snapshot.DataDate)}  [{snapshot.ProjectId}] {snapshot.LongName}  ({Path.GetFileName(snapshot.Path)}){scored}");
            }

            output.WriteLine("Loading schedules...");

            // Errors are paired with snapshots by index, which assumes one entry per snapshot in
            // the same order. Only Severity.Error entries stop the run, and all of them are
            // reported together, one per line.
            var validation = await procurer.ValidateSnapshots(snapshots);
            var errors = validation.Errors
                .Select((error, idx) => (Error: error, Snapshot: snapshots[idx]))
                .Where(p => p.Error.SeverityType == Core.Severity.Error)
                .Select(p => describe(p.Snapshot) + ": " + p.Error.Error)
                .ToList();

            if (errors.Count > 0) {
                throw fail(ExitCode.InputError, string.Join(Environment.NewLine, errors));
            }

            // Counts the activities and relationships, for the run event only. Relationships is
            // the sum of the predecessor list sizes, so lists of 2, 0 and 3 give 5. A null
            // schedule adds nothing.
            foreach (var snapshot in snapshots) {
                var schedule = procurer.GetScheduleFromProjectInfo(snapshot.ProjectInfo).Item1;

                if (schedule is not null) {
                    stats.Activities += schedule.Activities.Count();
                    stats.Relationships += schedule.Predecessors.Sum(predecessors => predecessors.Count());
                }
            }

            output.WriteLine("Analyzing...");

            // The project is named after the output file, e.g. "May to Jun" for "May to Jun.xlsx".
            var project = new Core.Project(
                Path.GetFileNameWithoutExtension(outputPath),
                defaultCategories,
                snapshots,
                0);

            var selectedSnapshot = snapshots[snapshotIndex];
            // Uses the saved DateFormat setting, or "g" (the general short date and time pattern)
            // when none is stored.
            var dateFormatString = persistenceService.ReadSetting(new Services.PersistenceService.AP6Setting("DateFormat")) ?? "g";
            var analysisWatch = System.Diagnostics.Stopwatch.StartNew();
            List<Services.OutputService.OutputItem> outputItems;

            try {
                // A HeadlessFailure thrown in this block, such as the empty-series failure, is
                // rethrown unchanged. Any other exception is logged and becomes AnalysisFailed.
                // The finally records the elapsed time even when the analysis fails.
                var analysis = await procurer.ProcureMetricSeries(snapshots);

                // IsDefaultOrEmpty covers both an uninitialised array and an empty one.
                if (analysis.MetricSeries.IsDefaultOrEmpty) {
                    throw fail(ExitCode.AnalysisFailed, "The analysis failed: a schedule couldn't be analyzed");
                }

                // Builds one row per metric series, scored at snapshotIndex. OfType drops nulls
                // and any result that is not a ScorecardRowViewModel.
                var scorecardRows = analysis.MetricSeries
                    .Select(series => ScorecardBuilder.CreateScorecardRow(series, snapshotIndex, snapshots, doShowTips: false, dateFormatString))
                    .OfType<ScorecardRowViewModel>()
                    .ToList();

                var metricVisibility = persistenceService.ReadMetricVisibilitySetting();

                // With throwOnDetailError set, detail errors surface as exceptions, which the
                // catch below turns into AnalysisFailed.
                outputItems = await ScorecardBuilder.CreateOutputItems(
                    scorecardRows, project, selectedSnapshot, defaultCategories, metricVisibility,
                    doDetail: true, doCoach: true, mvm: null,
                    procurer: procurer, gradingSchemeService: gradingSchemeService,
                    persistenceService: persistenceService, throwOnDetailError: true);
            } catch (HeadlessFailure) {
                throw;
            } catch (Exception ex) {
                Log.Error(ex, "headless analysis failed");
                throw fail(ExitCode.AnalysisFailed, "The analysis failed: " + ex.Message);
            } finally {
                stats.AnalysisMs = analysisWatch.ElapsedMilliseconds;
            }

            output.WriteLine("Exporting...");

            // The analysis can take a while; make sure the file can still be replaced
            checkWritable(outputPath);

            // Runs after the second checkWritable, which covers a file opened during the analysis.
            var exportWatch = System.Diagnostics.Stopwatch.StartNew();

            try {
                var outputService = new Services.OutputService(
                    appName, Services.OutputService.OutputType.Excel, project, selectedSnapshot, outputItems,
                    snapshotIndex, dateFormatString) { FileName = outputPath };

                // Writes to the FileName set in the initializer above.
                outputService.OutputExcel();
            } catch (Exception ex) {
                // Only the exception type goes to the log; the message goes to the user, with
                // newlines replaced so it stays on one line.
                Log.Error("headless export failed: {exceptionType}", ex.GetType().Name);
                throw fail(ExitCode.ExportFailed, "Couldn't write " + outputPath + ": " + ex.Message.Replace("\n", " "));
            } finally {
                // ExportMs is nullable. It stays null when the run ends before the export starts,
                // which keeps "not exported" apart from a zero-length export.
                stats.ExportMs = exportWatch.ElapsedMilliseconds;
            }

            output.WriteLine("Wrote " + outputPath);

            return ExitCode.Success;
        } finally {
            tryDeleteDirectory(workDir);
        }
    }

    /// <summary>
    /// RunAsync maps this exception to its own Code. Every other exception becomes UnexpectedError.
    /// </summary>
    private class HeadlessFailure : Exception
    {
        public ExitCode Code { get; }

        public HeadlessFailure(ExitCode code, string message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// What a headless run did, recorded as the analysis ran event.
    /// </summary>
    private class RunStats
    {
        /// <summary>
        /// Filled in as the run progresses. Whatever a failure cuts short keeps its default value
        /// in the run event.
        /// </summary>
        public int XerFiles { get; set; }
        public int Snapshots { get; set; }
        public int Activities { get; set; }
        public int Relationships { get; set; }
        public long AnalysisMs { get; set; }
        public long? ExportMs { get; set; }
    }

    /// <summary>
    /// Runs the whole headless operation and writes the scorecard workbook.
    /// Progress goes to <paramref name="output" />; failures go to <paramref name="error" />
    /// and are reported through the returned <see cref="ExitCode" />.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error)
    {
        // An Invalid result prints the usage to the error writer and returns 1. A Run result
        // continues. Any other result prints the usage to the output writer and returns 0.
        var parsed = HeadlessArguments.Parse(args);

        if (parsed is HeadlessArguments.Parsed.Invalid invalid) {
            error.WriteLine("Error: " + invalid.Message);
            error.WriteLine();
            error.WriteLine(Usage);

            return (int)ExitCode.InvalidArguments;
        }

        if (parsed is not HeadlessArguments.Parsed.Run options) {
            output.WriteLine(Usage);

            return (int)ExitCode.Success;
        }

        // The null-forgiving operators assume the assembly carries both the file version and the
        // product attributes.
        var assembly = typeof(App).Assembly;
        var fileVersion = assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()!.Version;
        var appName = assembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()!.Product;

        var stats = new RunStats();
        Framework.Core.LogSession? logSession = null;
        // This is the value reported in the finally if neither the try nor a catch assigns a code.
        var exitCode = ExitCode.UnexpectedError;

        // The inner catches turn exceptions into an exit code. The outer finally then logs the run
        // event with that code and closes the log session.
        try {
            try {
                var folders = BelrovelFolders.ForCurrentUser(appName);

                folders.EnsureCreated();
                var machineId = MachineIdentity.LoadOrCreate(folders);
                var usageSettings = UsageDataSettings.Load(folders);

                var loader = new LicenseLoader(
                    KeyLibrary.Products.LORVEVEL, productName, folders,
                    new BelrovelLicenseService(),
                    new FlexVerifier());

                // The license is loaded before the log session, so the session can carry its key
                // and activation id. Logger.None is used because no session exists yet.
                var license = loader.Load(Serilog.Core.Logger.None);

                logSession = Framework.Core.LogSession.Start(new LogSessionOptions(folders, machineId, KeyLibrary.Products.LORVEVEL, fileVersion, usageSettings) {
                    LicenseKey = license.ActiveKey?.RawKey,
                    ActivationId = license.Stored?.ActivationId,

                    // stdout is a report the caller may capture or redirect, so the log stays off the console
                    WriteToConsole = false
                });

                // Code that logs through Serilog.Log.Logger ends up in the session sink
                Serilog.Log.Logger = logSession.Logger;
                // Logs the number of paths as given on the command line, before de-duplication.
                Framework.Log.Information<int, KeyLibrary.New.StoredLicenseStatus>(
                    "headless run of {xerFiles} .xer file(s); stored license {licenseStatus}",
                    options.XerPaths.Count, license.Status);

                // Renew an expired subscription before checking it
                var renewed = await loader.RenewIfExpiredAsync(license, logSession.Logger, CancellationToken.None);

                // The session identity changes only when renewal returned a key different from the
                // stored one.
                if (renewed.ActiveKey is not null && renewed.ActiveKey.RawKey != license.ActiveKey?.RawKey) {
                    // A renewed key replaces the session's license
                    logSession.ChangeIdentity(renewed.ActiveKey.RawKey, renewed.Stored?.ActivationId);
                }

                // The license is checked before any settings or .xer work. Each failure arrives as
                // a HeadlessFailure carrying the code LicenseInvalid.
                await checkLicense(loader, renewed, machineId);
                exitCode = await analyzeAndExport(appName, options, output, stats);
            } catch (HeadlessFailure failure) {
                // Only the message goes to the caller's error writer; the code goes to the log.
                error.WriteLine("Error: " + failure.Message);
                Framework.Log.Warning("headless run failed with {exitCode}", failure.Code);
                exitCode = failure.Code;
            } catch (Exception ex) {
                // Any other exception, including one from the license loader, is reported as
                // UnexpectedError.
                error.WriteLine("Error: " + ex.Message);
                Framework.Log.Error(ex, "headless run failed unexpectedly");
                exitCode = ExitCode.UnexpectedError;
            }
        } finally {
            // If the failure came before the session started, no run event is written, but the
            // error has already been printed.
            if (logSession is not null) {
                try {
                    // The result is "success" or the enum name, e.g. "InputError". Projects and
                    // Snapshots both take stats.Snapshots, because each project is read as one
                    // snapshot.
                    new AnalysisRun(
                        KeyLibrary.Products.LORVEVEL, fileVersion, RunSource.Headless, "scorecard",
                        exitCode == ExitCode.Success ? "success" : exitCode.ToString(), stats.AnalysisMs) {
                        InvokedBy = AnalysisRun.InvokedByFromEnvironment(),
                        ExportMs = stats.ExportMs,
                        XerFiles = stats.XerFiles,
                        Projects = stats.Snapshots,
                        Snapshots = stats.Snapshots,
                        Activities = stats.Activities,
                        Relationships = stats.Relationships
                    }.Write(logSession.Logger);
                } catch (Exception ex) {
                    // A failure to write the event is only logged and does not change the exit
                    // code.
                    Framework.Log.Error(ex, "could not write the analysis ran event");
                }

                // Awaited before the exit code is returned, so closing the session finishes within
                // the run.
                await logSession.CloseAsync(5000);
            }
        }

        // The enum values become the process exit codes listed in Usage.
        return (int)exitCode;
    }
}
