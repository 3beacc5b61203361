/*
 * Counts unfinished activities that have a start-to-start successor starting before them. WBS
 * activities and those with an actual finish are always skipped. For each remaining activity the
 * successor links are walked, Helper.GetCorrectRelationshipType adjusts their type from both
 * activity types, and only StartToStart results are checked. The successor's start is its actual
 * start when recorded, otherwise its calculated start, and it is compared against the
 * predecessor's calculated start.
 */
using LORVEVEL.Core;
using Primavera;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using UtilFs.Collections;

namespace LORVEVEL.Metrics
{
    public class SSOutOfSequenceActivities06A212a : IMetric
    {
        public Guid Id { get => MetricIds.SSOutOfSequenceActivities06A212a; }

        public string Name { get => "06A212a SS Out of Sequence Activities"; }


        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);
        public ImmutableArray<Categories> Categories { get => categories; }

        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsStart, Column.CalculatedFieldsFinish);
        public ImmutableArray<Column> Columns { get => columns; }
        public bool IsConfigurable { get => false; }

        public Calculation Calculate(MetricInput currentInput,
            MetricInput previousInput,
            MetricInput baselineInput,
            MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();

            var schedule = currentInput.Schedule;
            var activities = schedule.Activities;
            var calculatedFields = schedule.ActivityCalculatedFields;
            var successors = schedule.Successors;
            var buffer = new List<int>();

            foreach (var activity in activities)
            {
                if (activity.ActualFinish.IsSome)
                    continue;

                if (activity.ActivityType == ActivityType.WBS)
                    continue;

                // A null entry in the successor table means there are no links from this activity.
                if (successors[activity.Id] != null)
                {
                    ActivityType activityType = activity.ActivityType;

                    foreach (var successor in successors[activity.Id])
                    {
                        // The successor is looked up in the activity collection by the id the link
                        // carries.
                        Activity succAct = activities[successor.SuccActId];

                        ActivityType activityTypeOfSucc = succAct.ActivityType;
                        RelationshipType correctRelationshipType =
                            Helper.GetCorrectRelationshipType(activityType, activityTypeOfSucc, successor.RelType);

                        if (correctRelationshipType == RelationshipType.StartToStart)
                        {
                            // Without the predecessor's calculated start there is no date to
                            // compare, so the link is ignored.
                            if (calculatedFields[successor.PredActId].Start.IsNone)
                                continue;

                            // Successors with neither an actual nor a calculated start are skipped.
                            if (succAct.ActualStart.IsNone && calculatedFields[succAct.Id].Start.IsNone)
                                continue;

                            DateTime succStart;
                            // Actual start wins over the calculated start.
                            if (succAct.ActualStart.IsNone)
                                succStart = calculatedFields[succAct.Id].Start.Value;
                            else
                                succStart = succAct.ActualStart.Value;

                            // Only a strictly earlier successor start flags: 09:00 against a
                            // predecessor start of 11:00 on the same day is flagged, but 11:00
                            // against 11:00 is not.
                            if (succStart.CompareTo(calculatedFields[successor.PredActId].Start.Value) < 0)
                            {
                                buffer.Add(activity.Id);
                                // The continue applies to the successor loop, so the same activity
                                // id may be added once for every offending link, and the count
                                // includes each.
                                continue;
                            }
                        }
                    }
                }
            }

            var metricSubset = buffer.ToImmutableArray();
            int metric = metricSubset.Length;

            stopwatch.Stop();
            return new ActivityCountCalculation(metric, metricSubset, stopwatch.ElapsedMilliseconds);
        }
    }
}
