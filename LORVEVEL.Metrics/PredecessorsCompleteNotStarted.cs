/*
 * Measures how many activities due to start by the data date are still not started even though
 * every relevant finish-to-start or finish-to-finish predecessor has finished. The number of such
 * activities is divided by the number of unfinished non-LOE, non-WBS-milestone activities. The
 * result is a fraction, returned with the matching ids and the elapsed time.
 */
using LORVEVEL.Core;
using Primavera;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

/// <summary>
/// Activities that have predecessor activities complete while the activity is not started
/// </summary>
public class PredecessorsCompleteNotStarted : IMetric
{
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Predecessors, Column.CalculatedFieldsStart, Column.CalculatedFieldsFinish);

    public Guid Id => MetricIds.PredecessorsCompleteNotStarted;

    public string Name => "Predecessors Complete Not Started";

    public ImmutableArray<Categories> Categories => categories;

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput? previousInput, MetricInput? baselineInput,
        MetricSettings? metricSettings)
    {
        var sw = Stopwatch.StartNew();

        var schedule = currentInput.Schedule;
        // Without a data date the status date is DateTime.MinValue, so any activity planned to
        // start after that value is skipped.
        var statusDate = schedule.ProjectInfo.DataDate.IsSome ? schedule.ProjectInfo.DataDate.Value : DateTime.MinValue;
        var activities = schedule.Activities;
        var predecessors = schedule.Predecessors;

        var incompleteActivities = activities.Where(a => a.ActivityType != ActivityType.LOE
                                                         && a.ActivityType != ActivityType.WbsMilestone
                                                         && a.ActualFinish.IsNone)
            .Select(t => t.Id).ToImmutableArray();

        var monitoredActivities = activities.Where(activity =>
        {
            if (activity.ActivityType == ActivityType.LOE
                || activity.ActivityType == ActivityType.WbsMilestone ||
                activity.PlannedStart.CompareTo(statusDate) > 0)
            {
                return false;
            }
            var activityPredecessors = predecessors[activity.Id];

            var validPredecessorExists = false;
            // Start-to-start and start-to-finish links are ignored; LOE and WBS-milestone
            // predecessors pass the check automatically, but they do not on their own make the
            // activity eligible.
            var allPredecessorsComplete = activityPredecessors.Where(p => p.RelType == RelationshipType.FS || p.RelType == RelationshipType.FF)
                .All(p =>
                {
                    var predecessor = activities[p.PredActId];

                    var predecessorNotMilestone = predecessor.ActivityType != ActivityType.LOE
                                                  && predecessor.ActivityType != ActivityType.WbsMilestone;

                    // This flag is set inside the All callback; All stops at the first unfinished
                    // predecessor, but the result is already false by then, so stopping early does
                    // not change the outcome.
                    validPredecessorExists |= predecessorNotMilestone;

                    return !predecessorNotMilestone || predecessor.ActualFinish.IsSome;
                });

            // An activity with no qualifying predecessors makes All return true but leaves the
            // flag false, so it is not counted.
            return validPredecessorExists && allPredecessorsComplete && activity.ActualStart.IsNone;

        }).Select(t => t.Id).ToImmutableArray();

        var percentage = incompleteActivities.Length == 0 ? 0.0 : (double)monitoredActivities.Length / incompleteActivities.Length;
        sw.Stop();
        return new ActivityPercentageCalculation(percentage, monitoredActivities, sw.ElapsedMilliseconds);
    }
}
