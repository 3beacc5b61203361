/*
 * Counts finish-to-start links whose successor starts before its predecessor finishes, with no
 * settings and with completed predecessors always excluded. Calculate skips finished and summary
 * activities and those with no successor list. It corrects each link type through
 * Helper.GetCorrectRelationshipType and compares the successor's actual start, or its calculated
 * start when it has not started, against the predecessor's calculated finish. Ids of failing
 * predecessors are collected, and their count is returned as an ActivityCountCalculation with the
 * elapsed milliseconds.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics;

public class FSOutOfSequenceActivities06A212a: IMetric
{
    public Guid Id => MetricIds.FSOutOfSequenceActivities06A212a;
    public string Name => "06A212a FS Out of Sequence Activities";
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);
    public ImmutableArray<Categories> Categories => categories;
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Successors, Column.SuccessorCalculatedFieldsStart);
    public ImmutableArray<Column> Columns => columns;
    /// <summary>
    /// False because Calculate ignores metricSettings; the exclusion of completed activities is
    /// fixed.
    /// </summary>
    public bool IsConfigurable => false;
    
    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        var schedule = currentInput.Schedule;
        var activities = schedule.Activities;
        var calculatedFields = schedule.ActivityCalculatedFields;
        var successors = schedule.Successors;
        // One entry per failing link, so repeats of an activity id are kept and raise the count.
        var failed = new List<int>();
        foreach (var activity in activities)
        {
            // Completed activities are skipped.
            if (activity.ActualFinish.IsSome)
            {
                continue;
            }
            
            // Make sure 'activity' itself isn't a Summary:
            if (activity.ActivityType == ActivityType.SummaryLevel)
                continue;

            var successorsForAct = successors[activity.Id];
            if (successorsForAct is null) // no successor
            {
                continue;
            }
            var activityType = activity.ActivityType;

            foreach (var successorRelationship in successorsForAct)
            {
                var succActivity = activities[successorRelationship.SuccActId];
                var succActType = succActivity.ActivityType;

                // Now do normal relationship checks
                var correctRelationshipType = Helper.GetCorrectRelationshipType(activityType, succActType, successorRelationship.RelType);
                // Milestone correction can turn other link types into FS; for example an SS link
                // from a FinMilestone predecessor is checked here as FS.
                if (correctRelationshipType == RelationshipType.FS)
                {
                    // Predecessor's Finish
                    var predecessorFinish = calculatedFields[successorRelationship.PredActId].Finish;
                    if (predecessorFinish.IsNone)
                        continue;

                    // Successors with neither an actual nor a calculated start are skipped.
                    if (succActivity.ActualStart.IsNone && calculatedFields[succActivity.Id].Start.IsNone)
                        continue;

                    // Our successor's “start” if not actually started
                    var successorStart = succActivity.ActualStart.IsNone
                        ? calculatedFields[succActivity.Id].Start.Value
                        : succActivity.ActualStart.Value;

                    // Strictly earlier fails; a successor starting exactly at the predecessor
                    // finish passes.
                    if (successorStart.CompareTo(predecessorFinish.Value) < 0)
                    {
                        failed.Add(activity.Id);
                    }
                }
            }
        }
        var calculatedIds = failed.ToImmutableArray();
        var result = calculatedIds.Length;
        stopwatch.Stop();
        return new ActivityCountCalculation(result, calculatedIds, stopwatch.ElapsedMilliseconds);
    }
}
