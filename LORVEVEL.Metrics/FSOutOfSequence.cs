/*
 * Counts finish-to-start links whose successor starts before its predecessor finishes. The
 * IncludeComplete setting decides whether finished predecessors are checked. Calculate walks every
 * activity, skipping summary activities and those with no successor list. It maps each link's type
 * through Helper.GetCorrectRelationshipType, then compares the successor's actual start, or its
 * calculated start when it has none, with the predecessor's calculated finish. Each failing link
 * adds the activity's id, and the count of those ids is returned with the elapsed time as an
 * ActivityCountCalculation.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics;

public class FSOutOfSequence: IMetric
{
    public Guid Id => MetricIds.FSOutOfSequence;
    public string Name => "FS Out of Sequence Activities";
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Successors, Column.SuccessorCalculatedFieldsStart);
    public ImmutableArray<Column> Columns => columns;
    /// <summary>
    /// True because Calculate reads the IncludeComplete parameter from the metric settings; when
    /// that lookup yields null, completed activities are included.
    /// </summary>
    public bool IsConfigurable => true;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        // How to read the parameter
        var includeComplete = metricSettings.TryGetBoolParameterValue(Id, "IncludeComplete") ??
            true; // Default value or fallback
        var schedule = currentInput.Schedule;
        var activities = schedule.Activities;
        var calculatedFields = schedule.ActivityCalculatedFields;
        var successors = schedule.Successors;
        // Holds one entry per out-of-sequence FS link, so an activity with two such successors
        // appears twice and counts twice in the result.
        var failed = new List<int>();
        foreach (var activity in activities)
        {
            // If the setting doesn't allow completed activities and this one is completed, skip it.
            if (!includeComplete && activity.ActualFinish.IsSome)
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
                // Only links that are FS after milestone correction are tested; for example an FS
                // link out of an ApMilestone predecessor becomes SS and is not checked here.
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

                    // A successor start strictly earlier than the predecessor finish fails; equal
                    // times pass.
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
