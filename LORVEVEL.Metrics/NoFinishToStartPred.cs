/*
 * Reports the share of unfinished activities, excluding LOE and WBS milestones, whose predecessor
 * relationships include no finish-to-start link; it returns the value as a fraction with the
 * matching ids and the elapsed time.
 */
using LORVEVEL.Core;
using Primavera;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

/// <summary>
/// Activities that do not have a finish to start predecessor logic
/// </summary>
public class NoFinishToStartPred : IMetric
{
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Predecessors);

    public Guid Id => MetricIds.NoFinishToStartPred;

    public string Name => "No Finish to Start Predecessor";

    public ImmutableArray<Categories> Categories => categories;

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput? previousInput, MetricInput? baselineInput,
        MetricSettings? metricSettings)
    {
        var sw = Stopwatch.StartNew();

        var schedule = currentInput.Schedule;
        var activities = schedule.Activities;

        // Only non-empty predecessor lists with no FS relationship are kept, so an activity
        // without any predecessors is not counted here.
        var predecessors = schedule.Predecessors
            .Where(pList => pList.All(p => p.RelType != RelationshipType.FS))
            .Where(pList => pList.Length > 0)
            .ToImmutableArray();

        // When no list qualifies the result is zero, and the monitored activities are never
        // gathered.
        if (predecessors.Length == 0) return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);

        var incompleteActivities = activities
            .Where(a => a.ActivityType != ActivityType.LOE && a.ActivityType != ActivityType.WbsMilestone &&
                        a.ActualFinish.IsNone).Select(t => t.Id)
            .ToImmutableArray();

        // Each kept list is mapped to its activity through the successor id of its first
        // relationship, then limited to the unfinished monitored ids.
        var monitoredActivitiesWithoutFinishToStartPredecessor = predecessors
            .Select(x => x.First().SuccActId)
            .ToList()
            .Intersect(incompleteActivities)
            .ToImmutableArray();

        // The result is a fraction, not a percent: 3 matches out of 12 unfinished activities gives
        // 0.25, and zero unfinished activities gives 0.
        var percentage = incompleteActivities.Length == 0 ? 0.0 : (double)monitoredActivitiesWithoutFinishToStartPredecessor.Length / incompleteActivities.Length;
        sw.Stop();
        return new ActivityPercentageCalculation(percentage, monitoredActivitiesWithoutFinishToStartPredecessor, sw.ElapsedMilliseconds);
    }
}
