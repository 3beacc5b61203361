/*
 * Loads scheduling projects from XER files and turns them into metric results. ProcureSnapshots
 * reads a file's project list into Snapshot records and caches them per path together with the
 * file's last-write time. GetScheduleFromProjectInfo parses one snapshot's full schedule and
 * caches the outcome in scheduleDictionary, failures included, until CloseProject clears it.
 * Validation, the previous and baseline schedule lookups and the metric series all read through
 * that schedule cache, so a snapshot is normally parsed only once. A metric series pairs each
 * graded metric with every snapshot and feeds it the current, previous and baseline schedules,
 * which are chosen by list position and the Rebaselined flag.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using LORVEVEL.Metrics;
using Primavera;
using static Primavera.LanguageInterop;


namespace LORVEVEL.Services;

/// <summary>
/// Each instance owns its metric registry and both caches. The two timing file names are static and
/// shared by every instance, and each constructor call overwrites myUniqueFileName.
/// </summary>
public class DataProcurer
{
    /// <summary>
    /// Keyed by the MetricIds GUIDs. getMetricSeriesFromSnapshots indexes it with the GUIDs from
    /// the grading schemes, so a scheme whose GUID has no entry here makes that lookup throw
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Guid, IMetric> metricDictionary;
    private GradingSchemeService gradingSchemeService;
    /// <summary>
    /// Holds either a parsed schedule with an empty message or a null schedule with its error text.
    /// It is a ConcurrentDictionary because the PLINQ workers in validation and metric series read
    /// and fill it at the same time.
    /// </summary>
    private readonly ConcurrentDictionary<ProjectInfoForLORVEVEL, (Schedule, string)> scheduleDictionary;
    /// <summary>
    /// Maps an XER path to its snapshot list and the file's last-write time at parse time. A
    /// different write time on a later call makes ProcureSnapshots drop the entry and parse the
    /// file again.
    /// </summary>
    private Dictionary<string, (List<Snapshot>, DateTime)> xerFileSnapshotDictionary;
    /// <summary>
    /// Set by the constructor and used by WriteTimeToFile as the log file name inside the
    /// application-data folder.
    /// </summary>
    public static string myUniqueFileName;
    /// <summary>
    /// Log file name used by WriteTimeToFileMain.
    /// </summary>
    public static string myUniqueFileNameMain;

    /// <summary>
    /// Both timing writers return before touching the file system while this stays false, its
    /// initial value.
    /// </summary>
    private static bool doTiming = false;
    private readonly PersistenceService persistenceService;
    /// <summary>
    /// Passed to every XER parse call, both project-list reads and full schedule parses.
    /// </summary>
    private System.Text.Encoding encoding;

    /// <summary>
    /// Clears only the schedule cache, not the snapshot cache. The next GetScheduleFromProjectInfo
    /// call for any snapshot parses again, which also retries snapshots whose failure had been
    /// cached.
    /// </summary>
    public void CloseProject()
    {
        scheduleDictionary.Clear();
    }

    /// <summary>
    /// Returns the live dictionary rather than a copy, so any change a caller makes is seen by
    /// later metric series runs.
    /// </summary>
    public Dictionary<Guid, IMetric> GetMetricDictionary()
    {
        return metricDictionary;
    }

    public DataProcurer(GradingSchemeService gradingSchemeService, string myUniqueFileName, PersistenceService persistenceService, System.Text.Encoding encoding)
    {
        this.gradingSchemeService = gradingSchemeService;
        this.persistenceService = persistenceService;
        this.encoding = encoding;
        scheduleDictionary = new ConcurrentDictionary<ProjectInfoForLORVEVEL, (Schedule, string)>();
        xerFileSnapshotDictionary = new Dictionary<string, (List<Snapshot>, DateTime)>();
        // The field is static, so the instance constructed most recently decides where
        // WriteTimeToFile writes.
        DataProcurer.myUniqueFileName = myUniqueFileName;

        var sw = Stopwatch.StartNew();
        // Registry of every metric the class can compute. A metric appears in results only when it
        // is registered here and a grading scheme names its GUID. A repeated key in this
        // initializer throws ArgumentException at construction, because collection initializers
        // call Add.
        metricDictionary = new Dictionary<Guid, IMetric>
        {
            { MetricIds.Logic, new Metrics.Logic() },
            { MetricIds.Leads, new Metrics.Leads() },
            { MetricIds.Lags, new Metrics.Lags() },
            { MetricIds.FSRelations, new Metrics.FSRelations() },
            { MetricIds.HardConstraints, new Metrics.HardConstraints() },
            { MetricIds.HighFloat, new Metrics.HighFloat() },
            { MetricIds.NegativeFloat, new Metrics.NegativeFloat() },
            { MetricIds.HighDuration, new Metrics.HighDuration() },
            { MetricIds.InvalidActualDates, new Metrics.InvalidActualDates() },
            { MetricIds.Resources, new Metrics.Resources() },
            { MetricIds.MissedActivities, new Metrics.MissedActivities() },
            { MetricIds.CriticalPathTest, new Metrics.CriticalPathTest() },
            { MetricIds.CriticalPathLengthIndex, new Metrics.CriticalPathLengthIndex() },
            { MetricIds.BEI, new Metrics.BEI() },
            { MetricIds.DanglingLogic06A204b, new Metrics.DanglingLogic06A204b() },
            { MetricIds.Lags06A205a, new Metrics.Lags06A205a() },
            { MetricIds.HardConstraints06A209a, new Metrics.HardConstraints06A209a() },
            { MetricIds.LOEActivitiesWithSuccessors06A210a, new Metrics.LOEActivitiesWithSuccessors06A210a() },
            { MetricIds.FFOutOfSequenceActivities06A212a, new Metrics.FFOutOfSequenceActivities06A212a() },
            { MetricIds.FSOutOfSequenceActivities06A212a, new Metrics.FSOutOfSequenceActivities06A212a() },
            { MetricIds.SFOutOfSequenceActivities06A212a, new Metrics.SFOutOfSequenceActivities06A212a() },
            { MetricIds.SSOutOfSequenceActivities06A212a, new Metrics.SSOutOfSequenceActivities06A212a() },
            { MetricIds.MissingBaselineDates06A501a, new Metrics.MissingBaselineDates06A501a() },
            { MetricIds.ModifiedActualStarts06A504a, new Metrics.ModifiedActualStarts06A504a() },
            { MetricIds.ModifiedActualFinishes06A504b, new Metrics.ModifiedActualFinishes06A504b() },
            { MetricIds.InvalidActualDates06A506a, new Metrics.InvalidActualDates06A506a() },
            { MetricIds.ForecastDatesRidingStatusDate06A506c, new Metrics.ForecastDatesRidingStatusDate06A506c() },
            { MetricIds.ConstrainedByDate, new Metrics.ConstrainedByDate() },
            { MetricIds.TotalActivityCount, new Metrics.TotalActivityCount() },
            { MetricIds.CompleteActivityCount, new Metrics.CompleteActivityCount() },
            { MetricIds.DuplicateNames, new Metrics.DuplicateNames() },
            { MetricIds.DurationGreaterThan20, new Metrics.DurationGreaterThan20() },
            { MetricIds.DurationLessThan5, new Metrics.DurationLessThan5() },
            { MetricIds.EffortActivityCount, new Metrics.EffortActivityCount() },
            { MetricIds.ErroneousRelationshipTypes, new Metrics.ErroneousRelationshipTypes() },
            { MetricIds.FinishOnOrBeforeConstraints, new Metrics.FinishOnOrBeforeConstraints() },
            { MetricIds.HighDurationBelrovel, new Metrics.HighDurationBelrovel() },
            { MetricIds.HighFloatBelrovel, new Metrics.HighFloatBelrovel() },
            { MetricIds.IncompleteCriticalActivities, new Metrics.IncompleteCriticalActivities() },
            { MetricIds.InProgressActivityCount, new Metrics.InProgressActivityCount() },
            { MetricIds.LOEActivityCount, new Metrics.LOEActivityCount() },
            { MetricIds.MilestoneActivities, new Metrics.MilestoneActivities() },
            { MetricIds.MissingPredecessors, new Metrics.MissingPredecessors() },
            { MetricIds.MissingSuccessors, new Metrics.MissingSuccessors() },
            { MetricIds.ModifiedOriginalDuration, new Metrics.ModifiedOriginalDuration() },
            { MetricIds.ModifiedPredecessors, new Metrics.ModifiedPredecessors() },
            { MetricIds.ModifiedRemainingDuration, new Metrics.ModifiedRemainingDuration() },
            { MetricIds.ModifiedSuccessors, new Metrics.ModifiedSuccessors() },
            { MetricIds.NoFinishToStartPred, new Metrics.NoFinishToStartPred() },
            { MetricIds.NonLOEActivityCount, new Metrics.NonLOEActivityCount() },
            { MetricIds.NotStartedActivityCount, new Metrics.NotStartedActivityCount() },
            { MetricIds.FFOutOfSequence, new Metrics.FFOutOfSequence() },
            { MetricIds.FSOutOfSequence, new Metrics.FSOutOfSequence() },
            { MetricIds.SFOutOfSequence, new Metrics.SFOutOfSequence() },
            { MetricIds.SSOutOfSequence, new Metrics.SSOutOfSequence() },
            { MetricIds.PredecessorsCompleteNotStarted, new Metrics.PredecessorsCompleteNotStarted() },
            { MetricIds.ShouldStartActivities, new Metrics.ShouldStartActivities() },
            { MetricIds.StartOnOrBeforeConstraints, new Metrics.StartOnOrBeforeConstraints() },
            { MetricIds.SuspiciousActualFinishes, new Metrics.SuspiciousActualFinishes() },
            { MetricIds.SuspiciousActualStarts, new Metrics.SuspiciousActualStarts() },
            { MetricIds.SuspiciousProjectPlannedStart, new Metrics.SuspiciousProjectPlannedStart() },
            { MetricIds.TotalRelationshipCount, new Metrics.TotalRelationshipCount() },
            { MetricIds.WBSActivityCount, new Metrics.WBSActivityCount() },
            { MetricIds.FractionalDurations, new Metrics.FractionalDurations() },
            { MetricIds.RatioOfDetailToMilestones, new Metrics.RatioOfDetailToMilestones() },
            { MetricIds.TotalAllActivityCount, new Metrics.TotalAllActivityCount() },
            { MetricIds.TotalRemainingActivityCount, new Metrics.TotalRemainingActivityCount() },
        };
        sw.Stop();
    }

    /// <summary>
    /// Reads only the file's project list, not a full schedule, and nothing is cached, so each call
    /// parses the file again. Failures come back as a null project with a message instead of an
    /// exception.
    /// </summary>
    public Task<(ProjectInfo?, string)> ProcureProjectInfoByXerId(string path, int xerId)
    {
        return Task.Run(() =>
        {
            var parseInfosResult = Primavera.XerParser.ParseProjectInfos(encoding, path);

            if (IsOk(parseInfosResult, out var xerInfo))
            {
                // When several projects share the XerId the first one wins. When none matches, pi
                // is null and the not-found message is returned.
                var pi = xerInfo.normalProjects.Where(pi => pi.XerId == xerId).FirstOrDefault();

                if (pi != null)
                {
                    return (pi, "");
                }
                else
                {
                    return (null, "Snapshot not found in XER file.");
                }
            }
            else if (IsError(parseInfosResult, out var err))
            {
                return (null, "Procure Project Info - " + err.ToString());
            }
            else
            {
                return (null, "Procure Project Info error");
            }
        });
    }

    /// <summary>
    /// Returns the cached list while the file's last-write time matches the stored one. Example: a
    /// path cached at write time T and later rewritten to T2 compares unequal, so its entry is
    /// removed and the file is parsed again. Unlike ProcureProjectInfoByXerId, failures here are
    /// thrown rather than returned.
    /// </summary>
    public Task<ImmutableArray<Snapshot>> ProcureSnapshots(string xerPath)
    {
        return Task.Run(() =>
        {
            DateTime? xerModifiedTime = null;
            if (xerFileSnapshotDictionary.ContainsKey(xerPath))
            {
                var (list, cachedModified) = xerFileSnapshotDictionary[xerPath];
                // Kept in the outer variable so the reparse path below stores this reading instead
                // of querying the file time a second time.
                xerModifiedTime = File.GetLastWriteTime(xerPath);
                if (xerModifiedTime == cachedModified)
                {
                    return list.ToImmutableArray();
                }
				// The entry must go before the reparse, because Dictionary.Add further down throws
				// when the key already exists.
				xerFileSnapshotDictionary.Remove(xerPath);
            }
            var parseInfosResult = Primavera.XerParser.ParseProjectInfos(encoding, xerPath);

            if (IsOk(parseInfosResult, out var xerInfo))
            {
                var snapshots = xerInfo.normalProjects.Select(p =>
                {
                    var projectInfoForLORVEVEL = new ProjectInfoForLORVEVEL(p);
                    // A project with no data date gets DateTime.MinValue as the snapshot date.
                    return new Snapshot(p.DataDate.IsSome ? p.DataDate.Value : DateTime.MinValue, xerPath, p.ProjectName, p.ProjectId, p.XerId, projectInfoForLORVEVEL, false);
                }).ToList();
                
                // The exception is thrown before anything is cached, so a file with no normal
                // projects is parsed again on every call.
                if (snapshots.Count == 0)
                {
                    throw new Exception("no snapshots found");
                }

                // Set only when there was no cache entry; the stale-entry path already read the
                // time above.
                if (!xerModifiedTime.HasValue) {
                    xerModifiedTime = File.GetLastWriteTime(xerPath);
                }
                xerFileSnapshotDictionary.Add(xerPath, (snapshots, xerModifiedTime.Value));
                
                return snapshots.ToImmutableArray();
            }
            else if (IsError(parseInfosResult, out var err))
            {
                throw new Exception("Procure Snapshots - " + err.ToString());
            }
            else
            {
                throw new Exception("Procure Snapshots error");
            }
        });
    }

    /// <summary>
    /// An empty Error with Severity.None marks a snapshot whose schedule parsed.
    /// </summary>
    public class SnapshotValidationError
    {
        public string Error { get; }
        public Severity SeverityType { get; }

        public SnapshotValidationError(string error, Severity severityType)
        {
            Error = error;
            SeverityType = severityType;
        }
    }

    public class SnapshotValidationErrors
    {
        public List<SnapshotValidationError> Errors { get; }

        public SnapshotValidationErrors(List<SnapshotValidationError> errors)
        {
            Errors = errors;
        }
    }

    /// <summary>
    /// The result holds one entry per snapshot, in input order because of AsOrdered, so Errors[i]
    /// belongs to snapshots[i].
    /// </summary>
    public Task<SnapshotValidationErrors> ValidateSnapshots(ImmutableList<Snapshot> snapshots)
    {
        return Task.Run(() =>
        {
            return validateSnapshots(snapshots);
        });
    }

    /// <summary>
    /// Each check goes through the schedule cache, so snapshots validated here are not parsed again
    /// by a later metric run. A schedule that parsed with an unsupported-feature warning still
    /// counts as valid, and the warning is not reported.
    /// </summary>
    private SnapshotValidationErrors validateSnapshots(ImmutableList<Snapshot> snapshots)
    {
        return new SnapshotValidationErrors(snapshots.AsParallel().AsOrdered().Select(snapshot =>
        {
            var (schedule, error) = GetScheduleFromProjectInfo(snapshot.ProjectInfo);
            if (schedule != null)
            {
                return new SnapshotValidationError("", Severity.None);
            }
            else
            {
                // Falls back to a generic message when the stored error text is empty.
                return new SnapshotValidationError((error.Length > 0) ? error : "Error parsing schedule.", Severity.Error);
            }
        }).ToList());
    }
    
     public Task<EvaluatedMetricSeries.ReturnFromGetMetricSeries> ProcureMetricSeries(ImmutableList<Snapshot> snapshots)
    {
        return Task.Run(() =>
        {
            return getMetricSeriesFromSnapshots(snapshots);
        });
    }

    /// <summary>
    /// Pairs every grading scheme with its registered metric, reads user settings for the metrics,
    /// then evaluates each metric against every snapshot. If any sample fails, only the error list
    /// comes back.
    /// </summary>
    private EvaluatedMetricSeries.ReturnFromGetMetricSeries getMetricSeriesFromSnapshots(ImmutableList<Snapshot> snapshots)
    {
        // One pair per grading scheme. Item1 is the metric GUID used to look up metricDictionary,
        // and Item2 is the scheme that grades that metric's values.
        List<(IMetric, GradingScheme)> statsToCalculate = gradingSchemeService
        .GetAllGradingSchemes()
        .Select(itm => (metricDictionary[itm.Item1], itm.Item2))
        .ToList();

        bool foundErrors = false;
        List<string>? listErrors = new List<string>();

        var inputsTotal = 0.0;
        var calculationTotal = 0.0;
        var snapshotsTotal = 0.0;
        MetricSettings metricSettings = new MetricSettings();
        var metricsConfigurationSettings = persistenceService.ReadAllConfigurationSettings();
        if (metricsConfigurationSettings != null)
        {
            foreach (var metricConfigurationSetting in metricsConfigurationSettings)
            {
                // Rows whose Guid field does not parse as a GUID are skipped without notice.
                var isMetricGuid = Guid.TryParse(metricConfigurationSetting.Guid, out var metricGuid);
                if (isMetricGuid)
                {
                    // Type names are compared case-sensitively, so a row typed "numeric" falls
                    // through to the string branch.
                    if (metricConfigurationSetting.Type == "String")
                    {
                        
                         metricSettings.SetStringParameterValue(metricGuid, metricConfigurationSetting.ConfigurationName, metricConfigurationSetting.Value);
                    }
                    else if (metricConfigurationSetting.Type == "Numeric")
                    {
                        
                        // Int32.Parse throws FormatException on text such as "2.5" or "", and that
                        // exception ends the whole metric series call.
                        metricSettings.SetIntParameterValue(metricGuid, metricConfigurationSetting.ConfigurationName, Int32.Parse(metricConfigurationSetting.Value));
                    }
                    else if (metricConfigurationSetting.Type == "Boolean")
                    {
                        
                        // Convert.ToBoolean accepts "True" or "false" in any letter case and
                        // throws FormatException on other text, such as "yes".
                        metricSettings.SetBoolParameterValue(metricGuid, metricConfigurationSetting.ConfigurationName, Convert.ToBoolean(metricConfigurationSetting.Value));
                    }

                    // default string
                    else
                    {
                         metricSettings.SetStringParameterValue(metricGuid, metricConfigurationSetting.ConfigurationName, metricConfigurationSetting.Value);
                    }
                }
              
            }
        }
    
        // Metrics run in parallel, and AsOrdered keeps the output in grading-scheme order. Within
        // one metric, the snapshots are evaluated one after another in list order.
        var metricSeries = statsToCalculate
        .AsParallel().AsOrdered()
        .Select(series =>
        {
            var sw = Stopwatch.StartNew();
            var (metric, gradingScheme) = series;
            ImmutableArray<EvaluatedMetricSeries.Sample> samples = snapshots.Select(snapshot =>
            {
                MetricInput? baselineSchedule = null;
                MetricInput? previousSchedule = null;
                MetricInput currentSchedule = null;
                // Served from the schedule cache after the first metric, so later metrics reuse
                // the parsed schedules.
                var (schedule, error) = GetScheduleFromProjectInfo(snapshot.ProjectInfo);

                if (schedule != null)
                {
                    var inputsStopwatch = Stopwatch.StartNew();
                    currentSchedule = new(schedule);
                    // selectPreviousSnapshot returns the same snapshot for the first one in the
                    // list. That case leaves previousSchedule null, so metrics must handle a
                    // missing previous input.
                    var previousSnapshot = selectPreviousSnapshot(snapshots, snapshot);
                    if (previousSnapshot == snapshot)
                    {
                        previousSchedule = null;
                    }
                    else
                    {
                        var (previousScheduleResult, _) = GetScheduleFromProjectInfo(previousSnapshot.ProjectInfo);
                        previousSchedule = new(previousScheduleResult);
                    }
                    // The first snapshot stands as the baseline until a later snapshot flagged
                    // Rebaselined appears before the current one.
                    var baselineSnapshot = selectBaselineSnapshot(snapshots, snapshot);
                    var (baseline, _) = GetScheduleFromProjectInfo(baselineSnapshot.ProjectInfo);
                    baselineSchedule = new(baseline);
                    inputsStopwatch.Stop();
                    inputsTotal += inputsStopwatch.ElapsedMilliseconds;

                    var calculationStopwatch = Stopwatch.StartNew();
                    var calculation = metric.Calculate(currentSchedule, previousSchedule, baselineSchedule, metricSettings);
                    calculationStopwatch.Stop();
                    calculationTotal += calculationStopwatch.ElapsedMilliseconds;

                    // The scheme grades only the numeric value of the calculation.
                    var grade = gradingScheme.Grade(calculation.NumericValue);
                    return new EvaluatedMetricSeries.Sample(calculation, grade, currentSchedule.MappedCodeToId);
                }
                else
                {
                    // A snapshot whose schedule failed yields a sample with no calculation and the
                    // default grade. The check below turns such a sample into a reported problem.
                    return new EvaluatedMetricSeries.Sample(null, default(Grade), new Dictionary<string, int>());
                }
            }).ToImmutableArray();

            sw.Stop();
            // Printed to the console on every run, whether or not doTiming is set.
            Console.WriteLine(">>> snapshots in metric " + metric.Name + ": " + sw.ElapsedMilliseconds.ToString());
            snapshotsTotal += sw.ElapsedMilliseconds;

            // The lambda runs on several PLINQ threads, so the shared list and flag are changed
            // only under this lock. Entries are added in the order the metrics finish, which
            // AsOrdered does not control.
            lock (listErrors)
            {
                if(samples.Any(s => s.Calculation == null))
                {
                    foundErrors = true;
                    listErrors.Add("Problem found with schedule");
                }
                else
                {
                    listErrors.Add("");
                }
            }

            return new EvaluatedMetricSeries(metric, samples, gradingScheme);
        }).ToImmutableArray();

    // Success returns every series with no error list. A failed sample in any metric makes the
    // call return an empty series array together with the per-metric messages.
    if(!foundErrors){
        return new EvaluatedMetricSeries.ReturnFromGetMetricSeries(metricSeries, null);
    }

        return new EvaluatedMetricSeries.ReturnFromGetMetricSeries(ImmutableArray<EvaluatedMetricSeries>.Empty, listErrors);


    }

    /// <summary>
    /// Throws with the cached error text when the schedule did not parse. An unsupported-feature
    /// warning on a parsed schedule is dropped here.
    /// </summary>
    public Task<Schedule> ProcureActivities(ProjectInfoForLORVEVEL pi)
    {
        return Task.Run(() =>
        {
            var (schedule, scheduleError) = GetScheduleFromProjectInfo(pi);
            if (schedule != null)
            {
                return schedule;
            }
            else
            {
                throw new Exception(scheduleError);
            }
        });
    }

    /// <summary>
    /// Picks the baseline from the project's snapshot list with the same rule the metric series
    /// uses, then parses it or throws its cached error text.
    /// </summary>
    public Task<Schedule> ProcureBaselineSchedule(Project project, Snapshot snapshot)
    {
        return Task.Run(() =>
        {
            var baselineSnapshot = selectBaselineSnapshot(project.Snapshots, snapshot);
            var pi = baselineSnapshot.ProjectInfo;
            var (schedule, scheduleError) = GetScheduleFromProjectInfo(pi);
            if (schedule != null)
            {
                return schedule;
            }
            else
            {
                throw new Exception(scheduleError);
            }
        });
    }

    /// <summary>
    /// Returns null when the snapshot is first in the project's list, because
    /// selectPreviousSnapshot then hands back the snapshot itself.
    /// </summary>
    public Task<Schedule?> ProcurePreviousSchedule(Project project, Snapshot snapshot)
    {
        return Task.Run(() =>
        {
            var previousSnapshot = selectPreviousSnapshot(project.Snapshots, snapshot);
            if (previousSnapshot == snapshot)
            {
                return null;
            }
            var pi = previousSnapshot.ProjectInfo;
            var (schedule, scheduleError) = GetScheduleFromProjectInfo(pi);
            if (schedule != null)
            {
                return schedule;
            }
            else
            {
                throw new Exception(scheduleError);
            }
        });
    }

    /// <summary>
    /// Walks forward from the second snapshot and stops on reaching the current one, keeping the
    /// last Rebaselined snapshot seen before it. Example with [A, B(rebaselined), C,
    /// D(rebaselined), E]: E gives D, C gives B, and B gives A, because the loop stops at B before
    /// reading its flag. snapshots.First throws on an empty list.
    /// </summary>
    private Snapshot selectBaselineSnapshot(ImmutableList<Snapshot> snapshots, Snapshot currentSnapshot)
    {
        var sw = Stopwatch.StartNew();
        var result = snapshots.First();
        for (int i = 1; i < snapshots.Count; i++)
        {
            if (snapshots[i] == currentSnapshot)
            {
                break;
            }
            if (snapshots[i].Rebaselined)
            {
                result = snapshots[i];
            }
        }
        sw.Stop();
        return result;
    }

    /// <summary>
    /// Returns the snapshot just before the current one, or the current one itself when it is
    /// first. Example with [A, B, C]: C gives B, B gives A, and A gives A. Callers compare the
    /// result with the input to detect the first snapshot.
    /// </summary>
    private Snapshot selectPreviousSnapshot(ImmutableList<Snapshot> snapshots, Snapshot currentSnapshot)
    {
        var sw = Stopwatch.StartNew();
        if (snapshots.First() == currentSnapshot)
        {
            return currentSnapshot;
        }
        var result = snapshots.First();
        for (int i = 1; i < snapshots.Count; i++)
        {
            if (snapshots[i] == currentSnapshot)
            {
                break;
            }
            result = snapshots[i];
        }
        sw.Stop();
        return result;
    }

    public (Schedule?, string) GetScheduleFromProjectInfo(ProjectInfoForLORVEVEL pi)
    {
        // Results are cached per ProjectInfoForLORVEVEL, failures included. A snapshot that failed to
        // parse keeps returning the same cached error until CloseProject clears the cache. The
        // unsupported-feature warning below is built only on the first parse. Later cache hits
        // return the stored empty message instead. A thread that parsed a snapshot at the same
        // time as another finds the other's entry cached and goes on.
        if (scheduleDictionary.ContainsKey(pi))
        {
            return scheduleDictionary[pi];
        }

        var sw = Stopwatch.StartNew();
		var cancellationTokenSource = new CancellationTokenSource();
		var cancellationToken = cancellationTokenSource.Token;
        try
        {
            // Requests all calculated fields and full calendar data, because the checks below need
            // the calculated start and finish of every activity.
            var parsedSchedule = Primavera.XerParser.ParseSchedule(cancellationToken, encoding, new Primavera.XerParser.Options(Primavera.XerParser.CalculatedFieldsToParse.AllCalculatedFields, true, Primavera.XerParser.CalendarMode.FullCalendarData), pi.ProjectInfo);
            sw.Stop();
            if (IsOk(parsedSchedule, out var output))
            {
                var stats = parsedSchedule.ResultValue.AdvancedFeatureStats;
                var hasStats = !stats.IsEmpty;

                var schedule = output.Schedule;


                // A single activity without a calculated start or finish rejects the whole
                // schedule, and that rejection is cached like any other failure.
                if (schedule.ActivityCalculatedFields.Any(flds => flds.Finish.IsNone || flds.Start.IsNone))
                {
                    // TryAdd returns false when another thread cached this key first, and
                    // ContainsKey then succeeds. This call still returns its own message, while
                    // the cache keeps the other thread's entry. The exception is thrown only if
                    // the key is gone by then, for example after CloseProject cleared the cache in
                    // between.
                    var added = scheduleDictionary.TryAdd(pi, (null, "Some dates are out of date - run 'Schedule' in Primavera and re-export.")) || scheduleDictionary.ContainsKey(pi);
                    if (!added) {
                        throw new Exception("Error caching parsed schedule.");
                    }
                    return (null, "Some dates are out of date - run 'Schedule' in Primavera and re-export.");
                }
                if (schedule.ProjectInfo.DataDate.IsNone)
                {
                    var added = scheduleDictionary.TryAdd(pi, (null, "This schedule is missing a data date.")) || scheduleDictionary.ContainsKey(pi);
                    if (!added) {
                        throw new Exception("Error caching parsed schedule.");
                    }
                    return (null, "This schedule is missing a data date.");
                }

                // The schedule is cached with an empty message before the warning is built, so
                // only this first call reports unsupported features.
                var addedCorrect = scheduleDictionary.TryAdd(pi, (schedule, "")) || scheduleDictionary.ContainsKey(pi);
                if (!addedCorrect) {
                    throw new Exception("Error caching parsed schedule.");
                }

                if (hasStats)
                {
                    var unsupportedFeatureMsg = new List<string>();

                    // Gathers one phrase for each unsupported feature that is present. Example:
                    // one resource-dependent activity plus external relationships gives "file uses
                    // unsupported features which may impact results - 1 resource-dependent
                    // activity present, external relationships present".
                    if (
                        stats.NumResourceDependentActivities > 0 ||
                        stats.UsesExternalRelationships ||
                        stats.NumExternalRelationships > 0 ||
                        stats.NumActivitiesWithExternalStartOrFinish > 0 ||
                        stats.UsesNonstandardProgressedSchedulingMode ||
                        stats.UsesNonstandardStartToStartLagMode ||
                        stats.UsesNonstandardLagCalendarMode)
                    {
                        if (stats.NumResourceDependentActivities > 0)
                        {
                            unsupportedFeatureMsg.Add($"{stats.NumResourceDependentActivities} resource-dependent activit"
                            + (stats.NumResourceDependentActivities == 1 ? "y" : "ies") + " present");
                        }
                        // Either the usage flag or a nonzero count adds the same single phrase, so
                        // the phrase never appears twice.
                        if (stats.UsesExternalRelationships || stats.NumExternalRelationships > 0)
                        {
                            unsupportedFeatureMsg.Add("external relationships present");
                        }
                        if (stats.NumActivitiesWithExternalStartOrFinish > 0)
                        {
                            unsupportedFeatureMsg.Add($"{stats.NumActivitiesWithExternalStartOrFinish} external start or finish activit"
                            + (stats.NumActivitiesWithExternalStartOrFinish == 1 ? "y" : "ies") + " present");
                        }
                        if (stats.UsesNonstandardProgressedSchedulingMode)
                        {
                            unsupportedFeatureMsg.Add("schedule uses non-standard progressed scheduling");
                        }
                        if (stats.UsesNonstandardStartToStartLagMode)
                        {
                            unsupportedFeatureMsg.Add("schedule uses non-standard start to start lag");
                        }
                        if (stats.UsesNonstandardLagCalendarMode)
                        {
                            unsupportedFeatureMsg.Add("schedule uses non-standard lag calendar");
                        }
                    }

                    // With stats present but no unsupported feature, the list stays empty and the
                    // plain result below is returned.
                    if (unsupportedFeatureMsg.Count > 0)
                    {
                        return (schedule, "file uses unsupported feature" + (unsupportedFeatureMsg.Count == 1 ? "" : "s") + " which may impact results - " + string.Join(", ", unsupportedFeatureMsg));
                    }
                }

                return (schedule, "");
            }
            else if (IsError(parsedSchedule, out var err))
            {
                // Each known parser error maps to a fixed user message, and each mapped failure is
                // cached, so repeated calls return that message without parsing again.
                if (err.IsBadCalendarData)
                {
                    var added = scheduleDictionary.TryAdd(pi, (null, "Bad calendar data found.")) || scheduleDictionary.ContainsKey(pi);
                    if (!added) {
                        throw new Exception("Error caching parsed schedule.");
                    }
                    return (null, "Bad calendar data found.");
                }
                else if (err.IsFileNotFound)
                {
                    var added = scheduleDictionary.TryAdd(pi, (null, "File not found - please check that it still resides at " + pi.ProjectInfo.ContainingFile)) || scheduleDictionary.ContainsKey(pi);
                    if (!added) {
                        throw new Exception("Error caching parsed schedule.");
                    }
                    return (null, "File not found - please check that it still resides at " + pi.ProjectInfo.ContainingFile);
                }
                else if (err.ToString().Contains("external relationships are not supported yet"))
                {
                    var added = scheduleDictionary.TryAdd(pi, (null, "External relationships are not yet supported.")) || scheduleDictionary.ContainsKey(pi);
                    if (!added) {
                        throw new Exception("Error caching parsed schedule.");
                    }
                    return (null, "External relationships are not yet supported.");
                }
                else
                {
                    var added = scheduleDictionary.TryAdd(pi, (null, "Unknown error parsing your schedule.")) || scheduleDictionary.ContainsKey(pi);
                    if (!added) {
                        throw new Exception("Error caching parsed schedule.");
                    }
                    return (null, "Unknown error parsing your schedule.");
                }
            }
        }
        catch (Exception)
        {
            throw;
        }

        // Reached only when the parse result is neither Ok nor Error. Nothing is cached on this
        // path, so the next call parses again.
        return (null, "Unable to read " + pi.ProjectInfo.ContainingFile);
    }

    /// <summary>
    /// Appends a "function, tag, time" line to the timing file in the application-data folder. Any
    /// failure is swallowed, including File.AppendText throwing because the folder does not exist,
    /// so timing never interrupts the caller.
    /// </summary>
    public static void WriteTimeToFile(string function, string tag, long parsetime)
    {
        if (!doTiming) return;
        string appDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belrovel Software");
        string path = Path.Combine(appDataFolderPath, myUniqueFileName);
        try
        {
            using (StreamWriter sw = File.AppendText(path))
            {
                sw.WriteLine(function + ", " + tag + ", " + parsetime);
            }
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// Behaves like WriteTimeToFile, but writes to the file named by myUniqueFileNameMain.
    /// </summary>
    public static void WriteTimeToFileMain(string function, string tag, long parsetime)
    {
        if (!doTiming) return;
        string appDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belrovel Software");
        string path = Path.Combine(appDataFolderPath, myUniqueFileNameMain);
        try
        {
            using (StreamWriter sw = File.AppendText(path))
            {
                sw.WriteLine(function + ", " + tag + ", " + parsetime);
            }
        }
        catch (Exception)
        {
        }
    }

}
