/*
 * Measures the share of unfinished activities, excluding WBS, LOE, milestone and independent
 * types, that are the successor in at least one predecessor relationship with positive lag. Each
 * predecessor group with any positive lag is reduced to the successor id of its first
 * relationship. These ids are intersected with the unfinished ids and divided by their count.
 */
using LORVEVEL.Core;
using Primavera;
using System;
using System.Collections.Immutable;
using System.Linq;

#pragma warning disable CS1591

namespace LORVEVEL.Metrics;

/// <summary>
/// Percentage of incomplete activities having relationships with lag.
/// </summary>
/// <see href="https://www.youtube.com/watch?v=DkhXnDz2C7s">Belrovel 03. Lag metric</see>
/// <remarks>
/// Ignores completed activities.
/// </remarks>
public class Lags : IMetric
{
    public Guid Id => MetricIds.Lags;
    public string Name => "03. Lags";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Predecessors);
    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput previousInput,
        MetricInput baselineInput,
        MetricSettings metricSettings
    )
    {
        // Stopwatch          
        System.Diagnostics.Stopwatch stopWatch = System.Diagnostics.Stopwatch.StartNew();

        // Zero and negative lags never count here. An empty relationship group fails the Any test,
        // so First is never called on it, and Intersect drops repeated ids, so one activity counts
        // once. For example, 3 matches among 20 candidates give 0.15, and no candidates give 0.
        var schedule = currentInput.Schedule;

        // Retrieve Incomplete Activities
        var incompleteActivityIDs = ImmutableArray.ToImmutableArray(
            from a in schedule.Activities
            where
                a.ActualFinish.IsNone
                && a.ActivityType != ActivityType.WBS
                && a.ActivityType != ActivityType.LOE
                && a.ActivityType != ActivityType.Milestone
                && a.ActivityType != ActivityType.Independent
            select a.Id);

        // Determine whether or not schedule has relationships with lag
        var result = ImmutableArray.ToImmutableArray(
            (from x in schedule.Predecessors
                where x.Any(p => p.Lag > 0)
                select x.First().SuccActId).ToList()
            .Intersect(incompleteActivityIDs));

        // Calculate lag relationship percentage
        var measurement = incompleteActivityIDs.Length == 0
            ? 0
            : (double)result.Length / incompleteActivityIDs.Length;

        stopWatch.Stop();
        return new ActivityPercentageCalculation(measurement, result, stopWatch.ElapsedMilliseconds);
    }
}
