/*
 * Gives the fraction of open activities that carry a mandatory start or mandatory finish
 * constraint, ignoring summary, milestone and LOE activities, and returns the matching ids with
 * that ratio.
 */
using System.Collections.Immutable;
using System.Diagnostics;

using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics;

public class HardConstraints: IMetric
{
    public Guid Id => MetricIds.HardConstraints;
    public string Name => "05. Hard Constraint";
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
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
        // Deferred query, run once for the flagged ids and again for the count.
        var openActivities = currentInput
            .Schedule
            .Activities
            .Where(a =>
                a.ActualFinish.IsNone
                && a.ActivityType != ActivityType.SummaryLevel
                && a.ActivityType != ActivityType.FinMilestone
                && a.ActivityType != ActivityType.ApMilestone
                && a.ActivityType != ActivityType.LOE
            );

        // Only the mandatory kinds count; any other constraint leaves an activity unflagged but
        // still in the total.
        var calculatedIds = openActivities
            .Where(a => a.ActivityConstraint.IsMandatoryFinish || a.ActivityConstraint.IsMandatoryStart)
            .Select(t => t.Id).ToImmutableArray();

        var totalAct = openActivities.ToImmutableArray().Length;

        // For example, 3 constrained out of 12 open activities gives 0.25; an empty filter gives 0
        // rather than dividing by zero.
        var result = totalAct == 0 ? 0.00 : (double)calculatedIds.Length / (double)totalAct;
        stopwatch.Stop();
        return new ActivityPercentageCalculation(result, calculatedIds, stopwatch.ElapsedMilliseconds);
    }
}
