/*
 * Counts the activities of the current schedule that have no actual finish recorded, and returns
 * the count with their ids and the elapsed milliseconds.
 */
using LORVEVEL.Core;
using System.Collections.Immutable;
using System.Diagnostics;
using static Primavera.LanguageInterop;

namespace LORVEVEL.Metrics;

public class TotalRemainingActivityCount : IMetric
{
    public Guid Id => MetricIds.TotalRemainingActivityCount;

    public string Name => "All Remaining Activity Count";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;
    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        // ActualFinish is an option value, and IsNone selects activities with no finish date set.
        // Activities of any type count here, milestones and WBS entries included, so an empty
        // schedule gives zero.
        var ids = currentInput.Schedule.Activities.Where(a => a.ActualFinish.IsNone).Select(t => t.Id).ToImmutableArray();
        var count = ids.Length;
        stopwatch.Stop();
        return new ActivityCountCalculation(count, ids, stopwatch.ElapsedMilliseconds);
    }
}
