/*
 * Finds dangling logic among unfinished, non-WBS, non-LOE activities and returns the flagged share
 * of them. A first pass over current activities that match the baseline by code finds the earliest
 * baseline planned start and the latest baseline planned finish, which mark the project's ends.
 * The filter then checks each activity's own baseline dates against those ends. An activity not at
 * the start needs a start-driving predecessor, one not at the finish needs a finish-driven
 * successor, and milestones follow their own rule. The filter also fills the denominator list,
 * which is counted only after ToImmutableArray has run it.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using LORVEVEL.Core;
using Primavera;
using Primavera.WBS;
using System.Diagnostics;

namespace LORVEVEL.Metrics
{
    public class DanglingLogic06A204b : IMetric
    {

        public System.Guid Id => MetricIds.DanglingLogic06A204b;

        public string Name => "06A204b Dangling Logic";

        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);
        public ImmutableArray<Categories> Categories => categories;

        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Predecessors, Column.Successors);
        public ImmutableArray<Column> Columns => columns;

        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();
            var currentSchedule = currentInput.Schedule;
            var baselineSchedule = baselineInput.Schedule;
            var baselineCodeDictionary = baselineInput.MappedCodeToId;

            //general schedule information       
            var activities = currentSchedule.Activities;
            var baselineActivities = baselineSchedule.Activities;
            var calculatedFields = currentSchedule.ActivityCalculatedFields;
            var predecessors = currentSchedule.Predecessors;
            var successors = currentSchedule.Successors;

            // These starting values stay in place when no matched baseline activity has the
            // relevant planned date.
            DateTime earliestBaselineStart = DateTime.MaxValue;
            DateTime latestBaselineFinish = DateTime.MinValue;

            foreach (var currentActivity in activities)
            {
                if (baselineCodeDictionary.TryGetValue(currentActivity.Code, out int baselineActivityIndex))
                {
                    var baselineActivity = baselineActivities[baselineActivityIndex];
                    earliestBaselineStart = baselineActivity.PlannedStart.IsNone ? earliestBaselineStart : (
                        earliestBaselineStart < baselineActivity.PlannedStart.Value ? earliestBaselineStart : baselineActivity.PlannedStart.Value);
                    latestBaselineFinish = baselineActivity.PlannedFinish.IsNone ? latestBaselineFinish : (
                        latestBaselineFinish > baselineActivity.PlannedFinish.Value ? latestBaselineFinish : baselineActivity.PlannedFinish.Value);
                }
            }

            var denominatorCodeCollection = new List<string>();
            var foundActivityIds = activities.Where(activity =>
            {
                if (activity.ActualFinish.IsSome || activity.ActivityType == ActivityType.WBS || activity.ActivityType == ActivityType.LOE) { return false; }
                denominatorCodeCollection.Add(activity.Code);
                // An unmatched activity or a missing baseline start falls back to
                // DateTime.MaxValue, and a missing finish falls back to DateTime.MinValue. These
                // equal the starting values above, so when no baseline dates were found at all,
                // every activity counts as sitting at both project ends and nothing is flagged.
                var plannedStart = baselineCodeDictionary.TryGetValue(activity.Code, out int baselinestartIndex)
                    ? (baselineActivities[baselinestartIndex].PlannedStart.IsNone ? DateTime.MaxValue :
                    baselineActivities[baselinestartIndex].PlannedStart.Value)
                    : DateTime.MaxValue;
                var plannedFinish = baselineCodeDictionary.TryGetValue(activity.Code, out int baselinefinishIndex)
                   ? (baselineActivities[baselinefinishIndex].PlannedFinish.IsNone ? DateTime.MinValue :
                    baselineActivities[baselinefinishIndex].PlannedFinish.Value)
                   : DateTime.MinValue;

                var predecessorsRelationship = predecessors[activity.Id];
                var successorsrelationship = successors[activity.Id];

                // A milestone passes when it has both predecessors and successors, when its
                // baseline start equals the earliest start, or when its baseline finish equals the
                // latest finish. Any other milestone is flagged.
                if (activity.ActivityType == ActivityType.FreeFloatingMilestone || activity.ActivityType == ActivityType.Milestone)
                {
                    if (predecessorsRelationship.Length != 0 && successorsrelationship.Length != 0)
                    {
                        return false;
                    }
                    if (plannedStart == earliestBaselineStart)
                    {
                        return false;
                    }
                    if (plannedFinish == latestBaselineFinish)
                    {
                        return false;
                    }
                    return true;
                }
                var hasMatchingPredecessorRelationship = false;
                var activityType = activity.ActivityType;
                // Only activities not starting at the earliest baseline start need a predecessor.
                // The relationship type used is the one Helper.GetCorrectRelationshipType returns
                // from the predecessor's type, this activity's type and the stored type, and it
                // must be start-start or finish-start.
                if (plannedStart != earliestBaselineStart)
                {
                    foreach (var predecessorRelationship in predecessorsRelationship)
                    {
                        var predecessorRelType = predecessorRelationship.RelType;
                        // The predecessor's activity type is looked up in activities using
                        // PredActId as the index.
                        var predecessorActivityType = activities[predecessorRelationship.PredActId].ActivityType;
                        var correctRelationshipType = Helper.GetCorrectRelationshipType(predecessorActivityType, activityType, predecessorRelType);
                        if (correctRelationshipType == RelationshipType.StartStart || correctRelationshipType == RelationshipType.FinishStart)
                        {
                            hasMatchingPredecessorRelationship = true;
                            break;
                        }
                    }
                    if (!hasMatchingPredecessorRelationship || predecessorsRelationship.Length == 0)
                    {
                        return true;
                    }
                }
                
                var hasSuccessorRelationship = false;
                var predecessoractivityType = activity.ActivityType;
                // Likewise, activities not finishing at the latest baseline finish need a
                // successor whose corrected type is finish-finish or finish-start. This activity's
                // type goes in as the predecessor type and the successor's type second.
                if (plannedFinish != latestBaselineFinish)
                {
                    foreach (var successorRelationship in successorsrelationship)
                    {
                        // Reuses activityType, overwriting it with each successor's type in turn.
                        activityType = activities[successorRelationship.SuccActId].ActivityType;
                        var correctRelationshipType = Helper.GetCorrectRelationshipType(predecessoractivityType, activityType, successorRelationship.RelType);
                        if (correctRelationshipType == RelationshipType.FinishFinish || correctRelationshipType == RelationshipType.FinishStart)
                        {
                            hasSuccessorRelationship = true;
                            break;
                        }
                    }
                    if (!hasSuccessorRelationship || successorsrelationship.Length == 0)
                    {
                        return true;
                    }
                }
                return false;
            }).Select(x => x.Id).ToImmutableArray();

            // Example: 3 flagged activities out of 50 in the denominator gives 0.06; an empty
            // denominator yields 0.
            var metricResult = denominatorCodeCollection.Count == 0 ? 0 : (((double)foundActivityIds.Count()) / denominatorCodeCollection.Count);
            stopwatch.Stop();
            return new ActivityPercentageCalculation(metricResult, foundActivityIds, stopwatch.ElapsedMilliseconds);
        }
    }
}
