/*
 * Counts current-period activities that are not finished and whose calculated total float is below
 * zero, and returns their ids with the elapsed time.
 */
using LORVEVEL.Core;
using Primavera;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

/// <summary>
/// Number of activities with negative float and that are not completed.
/// </summary>
public class NegativeFloat : IMetric
{
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsTotalFloat);

    public Guid Id => MetricIds.NegativeFloat;

    public string Name => "07. Negative Float";

    public ImmutableArray<Categories> Categories => categories;

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput? previousInput, MetricInput? baselineInput,
        MetricSettings? metricSettings)
    {
        var sw = Stopwatch.StartNew();

        var schedule = currentInput.Schedule;

        var calculatedFields = schedule.ActivityCalculatedFields;

        // LOE activities and start or finish milestones are dropped first, then the remaining ids
        // are looked up in the calculated fields; an activity with no total float value is
        // skipped, so a float of -2 counts while 0 or a missing value does not.
        var results = schedule.Activities
            .Where(a => a.ActualFinish.IsNone && a.ActivityType != ActivityType.LOE
                                              && a.ActivityType != ActivityType.StartMilestone &&
                                              a.ActivityType != ActivityType.FinishMilestone)
            .Select(t => t.Id)
            .ToImmutableArray()
            .Where(a => calculatedFields[a].TotalFloat.IsSome && calculatedFields[a].TotalFloat.Value < 0)
            .ToImmutableArray();

        var count = results.Length;
        sw.Stop();
        return new ActivityCountCalculation(count, results, sw.ElapsedMilliseconds);
    }
}
