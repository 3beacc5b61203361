/*
 * Flags activities whose start-to-start successors start before the activity itself starts.
 * Activities other than WBS are examined, and finished ones are skipped only when IncludeComplete
 * is false. Helper.GetCorrectRelationshipType resolves each successor link's type from both
 * activity types, and only StartToStart results are tested. The successor's actual start, or else
 * its calculated start, is compared with the predecessor's calculated start; a strictly earlier
 * successor start records the activity id. The returned metric is the number of recorded ids.
 */
using Primavera;
using LORVEVEL.Core;
using System.Collections.Generic;
using UtilFs.Collections;
using System.Diagnostics;
using System;
using System.Collections.Immutable;

namespace LORVEVEL.Metrics
{
    public class SSOutOfSequence : IMetric
    {
        public Guid Id { get => MetricIds.SSOutOfSequence; }

        public string Name { get => "SS Out of Sequence Activities"; }

        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        public ImmutableArray<Categories> Categories { get => categories; }

        private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;
        public ImmutableArray<Column> Columns { get => columns; }
        public bool IsConfigurable { get => true; }

        public Calculation Calculate(MetricInput currentInput,
            MetricInput previousInput,
            MetricInput baselineInput,
            MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();
            // A missing IncludeComplete setting counts as true, so completed activities take part
            // unless it is turned off.
            bool includeComplete = metricSettings.TryGetBoolParameterValue(Id, "IncludeComplete") ?? true;

            var schedule = currentInput.Schedule;
            var activities = schedule.Activities;
            var calculatedFields = schedule.ActivityCalculatedFields;
            var successors = schedule.Successors;
            var buffer = new List<int>();

            foreach (var activity in activities)
            {
                if (!includeComplete)
                {
                    if (activity.ActualFinish.IsSome)
                        continue;
                }

                if (activity.ActivityType == ActivityType.WBS)
                    continue;

                // Null means no successor links are stored for this activity.
                if (successors[activity.Id] != null)
                {
                    ActivityType activityType = activity.ActivityType;

                    foreach (var successor in successors[activity.Id])
                    {
                        Activity succAct = activities[successor.SuccActId];

                        ActivityType activityTypeOfSucc = succAct.ActivityType;
                        RelationshipType correctRelationshipType =
                            Helper.GetCorrectRelationshipType(activityType, activityTypeOfSucc, successor.RelType);

                        if (correctRelationshipType == RelationshipType.StartToStart)
                        {
                            // A predecessor without a calculated start gives no reference date, so
                            // the link is passed over.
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

                            // Example: a successor actual start on the 2nd against a predecessor
                            // calculated start on the 4th gives a negative comparison and flags
                            // the activity; the same day and time does not.
                            if (succStart.CompareTo(calculatedFields[successor.PredActId].Start.Value) < 0)
                            {
                                buffer.Add(activity.Id);
                                // Continuing here moves to the next successor link, so an activity
                                // with several early-starting successors is added once per link.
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
