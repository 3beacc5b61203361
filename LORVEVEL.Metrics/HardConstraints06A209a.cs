/*
 * Gives the fraction of unfinished activities with a mandatory start or finish constraint,
 * returning their ids and the ratio. Milestones stay in both the flagged set and the total; only
 * LOE and summary activities are removed.
 */
using System.Collections.Immutable;
using System.Diagnostics;

using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics;

public class HardConstraints06A209a: IMetric
{
    public Guid Id => MetricIds.HardConstraints06A209a;
    public string Name => "06A209a Hard Constraints";
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);
    public ImmutableArray<Categories> Categories => categories;
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActivityConstraint);
    public ImmutableArray<Column> Columns => columns;
    public bool IsConfigurable => false;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        var openActivities = currentInput
            .Schedule
            .Activities
            .Where(a =>
                a.ActualFinish.IsNone
                && a.ActivityType != ActivityType.LOE
                && a.ActivityType != ActivityType.SummaryLevel
            );

        var calculatedIds = openActivities
            .Where(a => a.ActivityConstraint.IsMandatoryFinish || a.ActivityConstraint.IsMandatoryStart)
            .Select(t => t.Id).ToImmutableArray();

        // The filter is evaluated again here, so the total counts every activity that passed it,
        // constrained or not.
        var totalAct = openActivities.ToImmutableArray().Length;

        // For example, 2 of 40 gives 0.05; with no qualifying activities the result is 0.
        var result = totalAct == 0 ? 0.00 : (double)calculatedIds.Length / (double)totalAct;
        stopwatch.Stop();
        return new ActivityPercentageCalculation(result, calculatedIds, stopwatch.ElapsedMilliseconds);
    }
}
