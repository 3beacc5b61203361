/*
 * Counts every activity that is not level of effort and has a positive original duration, and
 * returns that count with the ids. Unlike the duration-share metrics, it does not leave out
 * completed or WBS activities.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using LORVEVEL.Core;

namespace LORVEVEL.Metrics;

public class EffortActivityCount : IMetric
{
    public Guid Id => MetricIds.EffortActivityCount;

    public string Name => "Effort Activity Count";

    public ImmutableArray<Categories> Categories => categories;

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.OriginalDuration);

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();

        // Durations of zero or less are excluded, so milestone-like activities with no duration
        // are not counted.
        var activities = currentInput.Schedule.Activities.Where(a => a.ActivityType != Primavera.ActivityType.LOE && a.OriginalDuration > 0);
        var activityIds = activities.Select(t => t.Id).ToImmutableArray();
        // The count is the number of ids, so each matching activity counts once.
        var total = activityIds.Length;
        stopwatch.Stop();

        return new ActivityCountCalculation(total, activityIds, stopwatch.ElapsedMilliseconds);
    }

}
