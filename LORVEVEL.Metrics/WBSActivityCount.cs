/*
 * Counts only the activities of the current schedule whose type is WBS, and returns that count
 * with their ids and the elapsed milliseconds.
 */
using LORVEVEL.Core;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

public class WBSActivityCount : IMetric
{
    public Guid Id => MetricIds.WBSActivityCount;

    public string Name => "WBS Activity Count";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;
    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        // This keeps exactly the WBS entries that the activity count leaves out. A schedule with
        // no WBS entries yields zero and an empty id array.
        var ids = currentInput.Schedule.Activities.Where(a => a.ActivityType == Primavera.ActivityType.WBS).Select(t => t.Id).ToImmutableArray();
        var count = ids.Length;
        stopwatch.Stop();
        return new ActivityCountCalculation(count, ids, stopwatch.ElapsedMilliseconds);
    }
}
