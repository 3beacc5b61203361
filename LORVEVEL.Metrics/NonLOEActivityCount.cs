/*
 * Counts every activity in the current schedule that is not level of effort, and returns the ids
 * with the elapsed time; no columns are attached.
 */
using LORVEVEL.Core;
using Primavera;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

/// <summary>
/// Number of non LOE activities
/// </summary>
public class NonLOEActivityCount : IMetric
{
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;

    public Guid Id => MetricIds.NonLOEActivityCount;

    public string Name => "Non LOE Activity Count";

    public ImmutableArray<Categories> Categories => categories;

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput? previousInput, MetricInput? baselineInput,
        MetricSettings? metricSettings)
    {
        var sw = Stopwatch.StartNew();

        // Only LOE is filtered out, so milestones of every kind and finished activities are all
        // included; an empty schedule gives a count of zero.
        var results = currentInput.Schedule.Activities.Where(a => a.ActivityType != ActivityType.LOE)
            .Select(t => t.Id).ToImmutableArray();

        var count = results.Length;
        sw.Stop();
        return new ActivityCountCalculation(count, results, sw.ElapsedMilliseconds);
    }
}
