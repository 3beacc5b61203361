using System.Collections.Immutable;
using System.Text;
using LORVEVEL.Core;
using LORVEVEL.Metrics;
using Primavera;

namespace LORVEVEL.Tests;

/// <summary>
/// Every metric run on three exports of one project (data/metrics: the baseline, update 1 and
/// update 2), with previous and baseline inputs chosen as DataProcurer chooses them. Expected
/// values and activity codes are worked out by hand from the files. The default calendar has 10
/// hours a day and a holiday on 2024-02-19; update 2 has data date 2024-03-04 07:00.
/// </summary>
public class MetricsTests
{
    private static readonly MetricInput[] Snapshots =
        new[] { "update0-baseline.xer", "update1.xer", "update2.xer" }.Select(Load).ToArray();

    private static MetricInput Load(string file)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "data", "metrics", file);
        Assert.True(LanguageInterop.IsOk(XerParser.ParseProjectInfos(Encoding.Latin1, path), out var infos));
        var options = new XerParser.Options(XerParser.CalculatedFieldsToParse.AllCalculatedFields, true, XerParser.CalendarMode.FullCalendarData);
        var parsed = XerParser.ParseSchedule(CancellationToken.None, Encoding.Latin1, options, infos.normalProjects.Single());
        Assert.True(LanguageInterop.IsOk(parsed, out var output), parsed.IsError ? parsed.ErrorValue.ToString() : null);
        return new MetricInput(output.Schedule);
    }

    /// <summary>Runs the metric on a snapshot: no previous input for the first, the first as baseline.</summary>
    private static void Check(Type metricType, int snapshot, double value, string codes, MetricSettings? settings = null,
        MetricInput[]? snapshots = null)
    {
        snapshots ??= Snapshots;
        var metric = (IMetric)Activator.CreateInstance(metricType)!;
        var calculation = metric.Calculate(snapshots[snapshot], snapshot == 0 ? null : snapshots[snapshot - 1], snapshots[0],
            settings ?? new MetricSettings());
        var ids = calculation switch
        {
            ActivityCountCalculation c => c.MatchedIds,
            ActivityPercentageCalculation p => p.MatchedIds,
            ActivityDoubleCalculation d => d.MatchedIds,
            _ => ImmutableArray<int>.Empty,
        };
        var activities = snapshots[snapshot].Schedule.Activities;
        Assert.Equal((Math.Round(value, 6), codes),
            (Math.Round(calculation.NumericValue, 6), string.Join(" ", ids.Select(i => activities[i].Code).Order(StringComparer.Ordinal))));
    }

    [Theory]
    [InlineData(typeof(TotalAllActivityCount), 16, "A100 A110 A120 A130 A200 A210 A220 A300 A310 A320 A330 L500 M010 M900 M950 W600")]
    [InlineData(typeof(TotalActivityCount), 13, "A100 A110 A120 A130 A200 A210 A220 A300 A310 A320 A330 L500 M900")]
    [InlineData(typeof(TotalRemainingActivityCount), 12, "A130 A200 A210 A220 A300 A310 A320 A330 L500 M900 M950 W600")]
    [InlineData(typeof(CompleteActivityCount), 4, "A100 A110 A120 M010")]
    [InlineData(typeof(InProgressActivityCount), 3, "A200 A210 A220")]
    [InlineData(typeof(NotStartedActivityCount), 7, "A130 A300 A310 A320 A330 M900 M950")]
    [InlineData(typeof(NonLOEActivityCount), 15, "A100 A110 A120 A130 A200 A210 A220 A300 A310 A320 A330 M010 M900 M950 W600")]
    [InlineData(typeof(LOEActivityCount), 1, "L500")]
    [InlineData(typeof(WBSActivityCount), 1, "W600")]
    [InlineData(typeof(EffortActivityCount), 12, "A100 A110 A120 A130 A200 A210 A220 A300 A310 A320 A330 W600")]
    [InlineData(typeof(MilestoneActivities), 3.0 / 15, "M010 M900 M950")]
    [InlineData(typeof(RatioOfDetailToMilestones), 12.0 / 3, "M010 M900 M950")]
    [InlineData(typeof(DuplicateNames), 2, "A100 A130")]
    [InlineData(typeof(TotalRelationshipCount), 38, "A100 A110 A120 A200 A210 A220 A300 A310 A320 A330 L500 M010 M900 M950")]
    [InlineData(typeof(Resources), 6.0 / 9, "A130 A220 A310 A320 A330 M900")]
    [InlineData(typeof(FractionalDurations), 1, "A130")]
    public void CountsAndSharesOfActivities(Type metric, double value, string codes) => Check(metric, 2, value, codes);

    [Theory]
    [InlineData(typeof(Logic), 4.0 / 8, "A130 A220 A310 A320")]
    [InlineData(typeof(MissingPredecessors), 2.0 / 10, "A130 A310")]
    [InlineData(typeof(MissingSuccessors), 4.0 / 10, "A130 A220 A320 M950")]
    [InlineData(typeof(Leads), 1.0 / 8, "A320")]
    [InlineData(typeof(Lags), 2.0 / 8, "A200 A330")]
    [InlineData(typeof(Lags06A205a), 2.0 / 10, "A200 A330")]
    [InlineData(typeof(FSRelations), 4.0 / 9, "A200 A210 A220 A320")]
    [InlineData(typeof(NoFinishToStartPred), 2.0 / 10, "A200 A320")]
    [InlineData(typeof(PredecessorsCompleteNotStarted), 1.0 / 10, "A300")]
    // One count per activity with a relationship that the milestone rules retype.
    [InlineData(typeof(ErroneousRelationshipTypes), 4, "A200 A300 A330 M900")]
    [InlineData(typeof(LOEActivitiesWithSuccessors06A210a), 1, "L500")]
    [InlineData(typeof(CriticalPathTest), 4, "A130 A220 A320 M900")]
    public void LogicAndRelationshipChecks(Type metric, double value, string codes) => Check(metric, 2, value, codes);

    [Theory]
    [InlineData(typeof(FSOutOfSequence), 2, "A120 A210")]
    [InlineData(typeof(FSOutOfSequenceActivities06A212a), 1, "A210")]
    [InlineData(typeof(FFOutOfSequence), 1, "A200")]
    [InlineData(typeof(FFOutOfSequenceActivities06A212a), 1, "A200")]
    [InlineData(typeof(SSOutOfSequence), 1, "A300")]
    [InlineData(typeof(SSOutOfSequenceActivities06A212a), 1, "A300")]
    [InlineData(typeof(SFOutOfSequence), 1, "A330")]
    [InlineData(typeof(SFOutOfSequenceActivities06A212a), 1, "A330")]
    public void OutOfSequenceRelationships(Type metric, double value, string codes) => Check(metric, 2, value, codes);

    [Theory]
    [InlineData(typeof(ConstrainedByDate), 4.0 / 11, "A310 A320 A330 M900")]
    [InlineData(typeof(HardConstraints), 1.0 / 8, "A320")]
    [InlineData(typeof(HardConstraints06A209a), 2.0 / 10, "A320 M900")]
    [InlineData(typeof(FinishOnOrBeforeConstraints), 1.0 / 10, "A310")]
    [InlineData(typeof(StartOnOrBeforeConstraints), 1.0 / 10, "A330")]
    public void ConstraintChecks(Type metric, double value, string codes) => Check(metric, 2, value, codes);

    // Thresholds in days become minutes through the default calendar's 10 hours a day, so 44 days
    // is 440 h: A300's 400 h of float is not high, as it would be at 8 hours a day.
    [Theory]
    [InlineData(typeof(HighFloat), 2.0 / 9, "A320 A330")]
    [InlineData(typeof(HighFloatBelrovel), 2.0 / 9, "A320 A330")]
    [InlineData(typeof(NegativeFloat), 1, "A310")]
    [InlineData(typeof(HighDuration), 1.0 / 8, "A320")]
    [InlineData(typeof(HighDurationBelrovel), 1.0 / 8, "A320")]
    [InlineData(typeof(DurationGreaterThan20), 1.0 / 10, "A320")]
    [InlineData(typeof(DurationLessThan5), 6.0 / 10, "A130 A220 A310 A330 M900 M950")]
    [InlineData(typeof(IncompleteCriticalActivities), 4.0 / 10, "A200 A310 M900 M950")]
    // The open activities lack logic, so the critical path is not trusted.
    [InlineData(typeof(CriticalPathLengthIndex), 0, "")]
    public void FloatAndDurationThresholds(Type metric, double value, string codes) => Check(metric, 2, value, codes);

    [Theory]
    [InlineData(typeof(FSOutOfSequence), "IncludeComplete", false, 1, "A210")]
    [InlineData(typeof(HighFloatBelrovel), "HighFloat", 20, 4.0 / 9, "A130 A300 A320 A330")]
    [InlineData(typeof(HighDurationBelrovel), "HighDuration", 15, 3.0 / 8, "A200 A300 A320")]
    public void ConfigurableMetricsReadTheirSettings(Type metric, string parameter, object setting, double value, string codes)
    {
        var settings = new MetricSettings();
        var id = ((IMetric)Activator.CreateInstance(metric)!).Id;
        if (setting is bool flag)
            settings.SetBoolParameterValue(id, parameter, flag);
        else
            settings.SetIntParameterValue(id, parameter, (int)setting);
        Check(metric, 2, value, codes, settings);
    }

    [Theory]
    [InlineData(typeof(InvalidActualDates), 1, "A120")]
    [InlineData(typeof(InvalidActualDates06A506a), 1.0 / 8, "A120")]
    [InlineData(typeof(ShouldStartActivities), 9.0 / 15, "A100 A110 A120 A200 A210 A220 A310 L500 M010")]
    // A210 starts on the holiday; A220 starts on a Saturday night, inside its 24-hour calendar.
    [InlineData(typeof(SuspiciousActualStarts), 1, "A210")]
    [InlineData(typeof(SuspiciousActualFinishes), 1, "A120")]
    [InlineData(typeof(SuspiciousProjectPlannedStart), 0, "")]
    public void ActualAndForecastDateChecks(Type metric, double value, string codes) => Check(metric, 2, value, codes);

    // Update 2 against update 1; the first snapshot has no previous input and scores 0.
    [Theory]
    [InlineData(typeof(ModifiedOriginalDuration), 1, "A300")]
    [InlineData(typeof(ModifiedRemainingDuration), 4, "A120 A210 A220 A300")]
    [InlineData(typeof(ModifiedPredecessors), 5, "A130 A220 A310 A320 M900")]
    // A210 kept two FS successors with the same lags, but one now goes to A220 instead of M900.
    [InlineData(typeof(ModifiedSuccessors), 7, "A110 A130 A210 A220 A300 A320 A330")]
    [InlineData(typeof(ModifiedActualStarts06A504a), 2.0 / 5, "A100 L500")]
    [InlineData(typeof(ModifiedActualFinishes06A504b), 1.0 / 3, "A110")]
    // A310 was forecast three weeks after update 1's data date, so it was not riding it then.
    [InlineData(typeof(ForecastDatesRidingStatusDate06A506c), 3.0 / 10, "A200 A300 A320")]
    public void ChangesSinceThePreviousUpdate(Type metric, double value, string codes)
    {
        Check(metric, 2, value, codes);
        Check(metric, 0, 0, "");
    }

    // faults1 and faults2: a longest-path project whose second update reopens A110, resets A120,
    // keeps A200 on the longest path without a total float, links A200 to the unscheduled A300 to
    // A330 (SS, FS, FF and SF), and gives the LOE L500 only the milestone M900 as successor.
    private static readonly MetricInput[] FaultSnapshots = new[] { "faults1.xer", "faults2.xer" }.Select(Load).ToArray();

    [Theory]
    [InlineData(typeof(LOEActivitiesWithSuccessors06A210a), 1, "L500")]
    [InlineData(typeof(ModifiedActualFinishes06A504b), 1.0 / 3, "A110")]
    [InlineData(typeof(ModifiedActualStarts06A504a), 1.0 / 6, "A120")]
    [InlineData(typeof(CriticalPathLengthIndex), 1, "A210")]
    [InlineData(typeof(SSOutOfSequence), 0, "")]
    [InlineData(typeof(SSOutOfSequenceActivities06A212a), 0, "")]
    [InlineData(typeof(FSOutOfSequence), 0, "")]
    [InlineData(typeof(FSOutOfSequenceActivities06A212a), 0, "")]
    [InlineData(typeof(FFOutOfSequence), 0, "")]
    [InlineData(typeof(FFOutOfSequenceActivities06A212a), 0, "")]
    [InlineData(typeof(SFOutOfSequence), 0, "")]
    [InlineData(typeof(SFOutOfSequenceActivities06A212a), 0, "")]
    public void MissingDatesAndFloatAreSkippedOrCounted(Type metric, double value, string codes) =>
        Check(metric, 1, value, codes, snapshots: FaultSnapshots);

    [Theory]
    [InlineData(typeof(BEI), 2, 3.0 / 10, "A100 A110 A120 A130 A200 A210 A220 A300 A310 A330")]
    [InlineData(typeof(MissedActivities), 2, 8.0 / 9, "A100 A120 A200 A210 A220 A300 A310 A330")]
    [InlineData(typeof(MissingBaselineDates06A501a), 2, 1.0 / 14, "A130")]
    // M950 has no successor but holds the latest baseline finish.
    [InlineData(typeof(DanglingLogic06A204b), 2, 4.0 / 10, "A130 A220 A310 A320")]
    // Clean baseline logic: (45000 working minutes to A320's finish + 600 minutes of float) / 45000.
    [InlineData(typeof(CriticalPathLengthIndex), 0, 45600.0 / 45000, "A320")]
    // The baseline's planned start is a Sunday, outside every shift.
    [InlineData(typeof(SuspiciousProjectPlannedStart), 0, 1, "")]
    public void BaselineChecks(Type metric, int snapshot, double value, string codes) => Check(metric, snapshot, value, codes);

    [Fact]
    public void EveryMetricDeclaresItsCategoryAndColumns()
    {
        var metrics = typeof(BEI).Assembly.GetTypes()
            .Where(t => typeof(IMetric).IsAssignableFrom(t) && !t.IsAbstract).Select(t => (IMetric)Activator.CreateInstance(t)!).ToList();
        Assert.All(metrics, m =>
        {
            var family = char.IsDigit(m.Name[0]) && m.Name[2] == '.' ? Categories.DCMA
                : System.Text.RegularExpressions.Regex.IsMatch(m.Name, "06A[0-9]") ? Categories.DECM : Categories.Belrovel;
            Assert.Equal(family, Assert.Single(m.Categories));
            Assert.False(m.Columns.IsDefault, m.Name);
        });
    }
}
