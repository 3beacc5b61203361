/*
 * Finds open activities that take part in at least one relationship whose type differs from the
 * one the helper gives for that pair of activity types. It leaves out completed, WBS and LOE
 * activities, and checks each of their links in both directions. Each mismatch is recorded against
 * the open activity, and the ids are made distinct before counting.
 */
using LORVEVEL.Core;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;

namespace LORVEVEL.Metrics;

public class ErroneousRelationshipTypes : IMetric
{
    public Guid Id => MetricIds.ErroneousRelationshipTypes;

    public string Name => "Erroneous Relationship Types";

    public ImmutableArray<Categories> Categories => categories;


    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsTotalFloat, Column.OriginalDuration);

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();

        var schedule = currentInput.Schedule;
        // Besides being enumerated, this collection is also indexed by activity id to find the
        // type of the other end of a link.
        var activitiesDictionary = schedule.Activities;
        var activityCalculatedFields = schedule.ActivityCalculatedFields;

        var successors = schedule.Successors;
        var predecessors = schedule.Predecessors;

        // Can hold the same id more than once, one entry per mismatched link.
        var erroneousRelationshipTypes = new List<int>();

        Primavera.RelationshipType correctRelType;
        Primavera.Relationship[] activitySuccessors;
        Primavera.Relationship[] activityPredecessors;
        Primavera.ActivityType successorType;
        Primavera.ActivityType predecessorType;


        foreach (var activity in activitiesDictionary)
            if (!activity.ActualFinish.IsSome && activity.ActivityType != Primavera.ActivityType.WBS && activity.ActivityType != Primavera.ActivityType.LOE) //Not complete, not WBS or LOE
            {

                // Both lookups use the activity id, so an entry must exist for every open activity
                // in the successor and predecessor tables.
                activitySuccessors = successors[activity.Id];
                activityPredecessors = predecessors[activity.Id];

                // When going through successors, the current activity is the predecessor side of
                // each link.
                predecessorType = activity.ActivityType;

                foreach (var successor in activitySuccessors)
                {
                    successorType = activitiesDictionary[successor.SuccActId].ActivityType;
                    // The helper gets both types and the stored type, and a result that differs
                    // from the stored type marks the link as wrong.
                    correctRelType = Helper.GetCorrectRelationshipType(predecessorType, successorType, successor.RelType);
                    if (correctRelType != successor.RelType)
                        erroneousRelationshipTypes.Add(activity.Id);
                }

                // The roles swap here: for incoming links the current activity is the successor.
                successorType = activity.ActivityType;
                foreach (var pred in activityPredecessors)
                {
                    predecessorType = activitiesDictionary[pred.PredActId].ActivityType;
                    correctRelType = Helper.GetCorrectRelationshipType(predecessorType, successorType, pred.RelType);
                    if (correctRelType != pred.RelType)
                        erroneousRelationshipTypes.Add(activity.Id);
                }

            }

        // One entry is added per bad relationship; Distinct lists and counts each activity once.
        var result = erroneousRelationshipTypes.Distinct().ToImmutableArray();
        var resultCount = result.Length;

        stopwatch.Stop();
        // The count is of distinct activities, not of bad links.
        return new ActivityCountCalculation(resultCount, result, stopwatch.ElapsedMilliseconds);
    }
}
