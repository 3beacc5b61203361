/*
 * Counts every activity in the current schedule, with no filter on type or status, and returns the
 * count with the activity ids and the elapsed milliseconds.
 */
using LORVEVEL.Core;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

public class TotalAllActivityCount : IMetric
{
    public Guid Id => MetricIds.TotalAllActivityCount;

    public string Name => "All Activity Count";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;
    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        // Milestones and WBS entries are included here, unlike the activity count that excludes
        // them. An empty schedule yields zero and an empty id array.
        var ids = currentInput.Schedule.Activities.Select(t => t.Id).ToImmutableArray();
        var count = ids.Length;
        stopwatch.Stop();
        return new ActivityCountCalculation(count, ids, stopwatch.ElapsedMilliseconds);
    }
}
