/*
 * Checks that the services, joined on a fresh settings database, read XER exports into snapshots,
 * validate them and score every metric over a snapshot series. Services builds the persistence,
 * grading-scheme and procurer chain the same way for each test, loading the schemes before the
 * procurer is created. One test covers the failure paths: unscheduled projects, a bad calendar, an
 * empty file and a missing file. The other test runs schedule parsing from eight threads at once,
 * then checks the scores against previous and baseline snapshots, including one configuration
 * setting saved between two runs.
 */
using System.Collections.Immutable;
using System.Text;
using LORVEVEL.Core;
using LORVEVEL.Metrics;
using LORVEVEL.Services;
using static LORVEVEL.Services.PersistenceService;

namespace LORVEVEL.Tests;

[Collection("Services")]
public class DataProcurerTests : SettingsDatabaseTest
{
    /// <summary>
    /// Test XER files are read from the data/services folder copied next to the test assembly.
    /// </summary>
    internal static string Xer(string name) => Path.Combine(AppContext.BaseDirectory, "data", "services", name);

    /// <summary>The services joined as the program joins them, on a temporary settings database.</summary>
    internal static async Task<(PersistenceService, GradingSchemeService, DataProcurer)> Services(string dbPath)
    {
        var persistence = new PersistenceService(dbPath);
        var gradingSchemes = new GradingSchemeService(persistence);
        // The schemes are loaded before the procurer exists, and the later test relies on that: it
        // expects one metric series per loaded scheme.
        await gradingSchemes.LoadScheme();
        return (persistence, gradingSchemes, new DataProcurer(gradingSchemes, "timing.txt", persistence, Encoding.Latin1));
    }

    [Fact]
    public async Task ProcuresSnapshotsAndFlagsSchedulesThatCannotBeScored()
    {
        var (_, _, procurer) = await Services(DbPath);

        var snapshots = await procurer.ProcureSnapshots(Xer("unscheduled.xer"));
        // A project with no data date reads back with DateTime.MinValue rather than failing, so it
        // can still be listed and then flagged by validation.
        Assert.Equal([(7, "NoDates", "Not scheduled", new DateTime(2024, 1, 31)), (8, "NoDataDate", "No data date", DateTime.MinValue)],
            snapshots.Select(s => (s.XerId, s.ProjectId, s.LongName, s.DataDate)));

        // The validation errors come back one per snapshot, in snapshot order, so each entry here
        // matches the snapshot at the same position.
        var validation = await procurer.ValidateSnapshots(snapshots.ToImmutableList());
        Assert.Equal([(Severity.Error, "Some dates are out of date - run 'Schedule' in Primavera and re-export."), (Severity.Error, "This schedule is missing a data date.")],
            validation.Errors.Select(e => (e.SeverityType, e.Error)));
        var badCalendar = await procurer.ValidateSnapshots((await procurer.ProcureSnapshots(Xer("badcalendar.xer"))).ToImmutableList());
        Assert.Equal((Severity.Error, "Bad calendar data found."), (badCalendar.Errors.Single().SeverityType, badCalendar.Errors.Single().Error));

        // An empty export and a missing file both fail with a plain Exception, so the caller tells
        // them apart only by the message.
        Assert.Equal("no snapshots found", (await Assert.ThrowsAsync<Exception>(() => procurer.ProcureSnapshots(Xer("empty.xer")))).Message);
        var missing = await Assert.ThrowsAsync<Exception>(() => procurer.ProcureSnapshots(Xer("missing.xer")));
        Assert.StartsWith("Procure Snapshots - file not found", missing.Message);
    }

    [Fact]
    public async Task ScoresEverySnapshotAgainstItsPreviousAndBaselineSchedules()
    {
        var (persistence, gradingSchemes, procurer) = await Services(DbPath);
        var snapshots = (await procurer.ProcureSnapshots(Xer("snapshots.xer"))).ToImmutableList();
        // Setting Rebaselined before scoring makes the second snapshot the baseline for every
        // later snapshot.
        snapshots[1].Rebaselined = true;
        // Metrics scored in parallel ask for the same schedule at once, before it is cached.
        using (var barrier = new Barrier(8))
        {
            // Each thread records either the parsed schedule or its exception message, so a
            // failure in any one thread shows up as a string and fails the IsType check.
            var parsed = new System.Collections.Concurrent.ConcurrentBag<object?>();
            var threads = Enumerable.Range(0, 8).Select(_ => new Thread(() =>
            {
                // The barrier holds all eight threads until every one has arrived, so their first
                // requests for the uncached schedule overlap.
                barrier.SignalAndWait();
                try { parsed.Add(procurer.GetScheduleFromProjectInfo(snapshots[0].ProjectInfo).Item1); } catch (Exception e) { parsed.Add(e.Message); }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            Assert.All(parsed, p => Assert.IsType<Primavera.Schedule>(p));
        }
        // A schedule that can be scored still yields one entry per snapshot, with Severity.None
        // and empty text.
        Assert.All((await procurer.ValidateSnapshots(snapshots)).Errors, e => Assert.Equal((Severity.None, ""), (e.SeverityType, e.Error)));

        var result = await procurer.ProcureMetricSeries(snapshots);
        // A run with no problems leaves Errors null, and every series holds three samples, one per
        // snapshot in order.
        Assert.Null(result.Errors);
        Assert.Equal(gradingSchemes.GetAllGradingSchemes().Length, result.MetricSeries.Length);
        Assert.All(result.MetricSeries, s => Assert.Equal(3, s.Samples.Length));
        // Picks the single series for a metric id and returns its numeric values in snapshot
        // order.
        double[] values(EvaluatedMetricSeries.ReturnFromGetMetricSeries r, Guid id) =>
            r.MetricSeries.Single(s => s.Metric.Id == id).Samples.Select(s => s.Calculation.NumericValue).ToArray();

        // The previous schedule is the one just before (none for the first): only S2 changed A's duration.
        Assert.Equal([0, 1, 0], values(result, MetricIds.ModifiedOriginalDuration));
        // The baseline is the first snapshot until the rebaselined S2, which is S3's baseline but not its own.
        Assert.Equal([0, 0.5, 0], values(result, MetricIds.MissingBaselineDates06A501a));

        // A saved configuration setting reaches the metric: 5 days instead of the default 44.
        Assert.Equal([0, 0, 0], values(result, MetricIds.HighDurationBelrovel));
        // The setting is saved after the first run, yet the second run on the same procurer picks
        // up the 5-day threshold, and the third snapshot's value moves from 0 to 0.5.
        persistence.SaveMetricConfigurationSetting([new MetricConfigurationSetting(MetricIds.HighDurationBelrovel.ToString(), "HighDuration", "Numeric", "High Duration threshold (in days)", "5")]);
        var configured = await procurer.ProcureMetricSeries(snapshots);
        Assert.Equal([0, 0.5, 0.5], values(configured, MetricIds.HighDurationBelrovel));
    }
}
