/*
 * Counts current-period activities that have no actual start, and returns their ids with the
 * elapsed time.
 */
using LORVEVEL.Core;
using Primavera;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

/// <summary>
/// Number of not started activities
/// </summary>
public class NotStartedActivityCount : IMetric
{
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;

    public Guid Id => MetricIds.NotStartedActivityCount;

    public string Name => "Not Started Activity Count";

    public ImmutableArray<Categories> Categories => categories;

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput? previousInput, MetricInput? baselineInput,
        MetricSettings? metricSettings)
    {
        var sw = Stopwatch.StartNew();

        // LOE activities and WBS milestones are excluded, but start and finish milestones stay in,
        // so a milestone without an actual start is counted like any other task; the previous and
        // baseline inputs are not used.
        var results = currentInput.Schedule.Activities
            .Where(a => a.ActivityType != ActivityType.LOE
                        && a.ActivityType != ActivityType.WbsMilestone
                        && a.ActualStart.IsNone)
            .Select(t => t.Id).ToImmutableArray();

        var count = results.Length;
        sw.Stop();
        return new ActivityCountCalculation(count, results, sw.ElapsedMilliseconds);
    }
}
