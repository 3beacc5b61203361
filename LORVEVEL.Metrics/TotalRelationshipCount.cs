/*
 * Sums the predecessor and successor links of each activity in the current schedule and lists the
 * activities that have at least one link. It returns the sum and the ids with the elapsed time,
 * and it declares Predecessors and Successors as its columns.
 */
using LORVEVEL.Core;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

public class TotalRelationshipCount : IMetric
{
    public Guid Id => MetricIds.TotalRelationshipCount;

    public string Name => "Total Relationship Count";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Predecessors, Column.Successors);
    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();

        var current = currentInput.Schedule;

        var activities = current.Activities;
        var predecessors = current.Predecessors;
        var successors = current.Successors;

        var count = 0;

        // The Where lambda adds to count as a side effect, so count is complete only after
        // ToImmutableArray runs the query. Reading it earlier would give zero or a partial sum.
        var ids = activities.Where(activity =>
        {
            var preds = predecessors[activity.Id];
            var succ = successors[activity.Id];

            if (preds.Length == 0 && succ.Length == 0) return false;

            // For example, an activity with 2 predecessors and 1 successor adds 3 to count and
            // keeps its id. An activity with no links adds nothing and is left out.
            count += preds.Length + succ.Length;
            return true;
        }).Select(t => t.Id).ToImmutableArray();

        stopwatch.Stop();

        return new ActivityCountCalculation(count, ids, stopwatch.ElapsedMilliseconds);
    }
}
