/*
 * Flags activities whose start-to-finish successors finish before the activity itself starts. It
 * walks the successor links of every activity except WBS ones, and skips finished activities when
 * IncludeComplete is off. Helper.GetCorrectRelationshipType first adjusts each link's type from
 * both activity types, and only links that come out as StartToFinish are checked. The successor's
 * actual finish, or its calculated finish if there is none, is compared with the predecessor's
 * calculated start; a strictly earlier finish records the activity id. The result is the number of
 * ids recorded.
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
    public class SFOutOfSequence : IMetric
    {
        public Guid Id { get => MetricIds.SFOutOfSequence; }

        public string Name { get => "SF Out of Sequence Activities"; }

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
            // IncludeComplete defaults to true when the setting is absent, so finished activities
            // are checked unless it is explicitly false.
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

                // Activities whose successor entry is null have no links to check.
                if (successors[activity.Id] != null)
                {
                    ActivityType activityType = activity.ActivityType;

                    foreach (var successor in successors[activity.Id])
                    {
                        Activity succAct = activities[successor.SuccActId];

                        ActivityType activityTypeOfSucc = succAct.ActivityType;
                        RelationshipType correctRelationshipType =
                            Helper.GetCorrectRelationshipType(activityType, activityTypeOfSucc, successor.RelType);

                        if (correctRelationshipType == RelationshipType.StartToFinish)
                        {
                            // Without a calculated start on the predecessor there is nothing to
                            // compare against, so the link is skipped.
                            if (calculatedFields[successor.PredActId].Start.IsNone)
                                continue;

                            // Successors with neither an actual nor a calculated finish are skipped.
                            if (succAct.ActualFinish.IsNone && calculatedFields[succAct.Id].Finish.IsNone)
                                continue;

                            DateTime succFinish;
                            // Actual finish wins over the calculated finish.
                            if (succAct.ActualFinish.IsNone)
                                succFinish = calculatedFields[succAct.Id].Finish.Value;
                            else
                                succFinish = succAct.ActualFinish.Value;

                            // Strictly earlier only: a successor finishing on the 3rd against a
                            // predecessor starting on the 5th is flagged, while equal dates are
                            // not.
                            if (succFinish.CompareTo(calculatedFields[successor.PredActId].Start.Value) < 0)
                            {
                                buffer.Add(activity.Id);
                                // This continue moves to the next successor, not the next
                                // activity, so an activity with two violating links is added twice
                                // and counted twice.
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
