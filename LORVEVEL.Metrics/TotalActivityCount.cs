/*
 * Counts the activities of the current schedule that are neither milestones nor WBS entries, and
 * returns that count with their ids and the elapsed milliseconds as an ActivityCountCalculation.
 */
using LORVEVEL.Core;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

public class TotalActivityCount : IMetric
{
    public Guid Id => MetricIds.TotalActivityCount;

    public string Name => "Activity Count";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;
    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        // Every other activity type is kept. An empty schedule gives an empty array and a count of
        // zero.
        var ids = currentInput.Schedule.Activities.Where(a => a.ActivityType != Primavera.ActivityType.Milestone && a.ActivityType != Primavera.ActivityType.WBS).Select(t => t.Id).ToImmutableArray();
        // The count is read from the id array, so it always equals the number of ids returned.
        var count = ids.Length;
        stopwatch.Stop();
        return new ActivityCountCalculation(count, ids, stopwatch.ElapsedMilliseconds);
    }
}
