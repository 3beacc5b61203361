/*
 * Computes the share of unfinished activities, other than level-of-effort and WBS summary, that
 * have no predecessors in the current schedule. A single pass over the activities both collects
 * the flagged ids through a local test and counts the eligible activities. That count serves as
 * the denominator.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;
using UtilFs.Collections;

namespace LORVEVEL.Metrics
{
    public class MissingPredecessors : IMetric
    {
        public Guid Id => MetricIds.MissingPredecessors;
        public string Name => "Missing Predecessors";
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        public ImmutableArray<Categories> Categories => categories;

        private readonly ImmutableArray<Column> columns =
            ImmutableArray.Create(Column.Predecessors);
        public ImmutableArray<Column> Columns => columns;
        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput,
            MetricSettings metricSettings)
        {
            var watch = Stopwatch.StartNew();
            var currentSchedule = currentInput.Schedule;
            var predecessors = currentSchedule.Predecessors;
            var activities = currentSchedule.Activities;
            // The 'is ... or ...' pattern binds tighter than '||', so an activity is skipped when
            // it is finished or when its type is level-of-effort or WBS summary. Otherwise the
            // activity is flagged only when its predecessor list, indexed by activity id, is
            // empty.
            bool evaluateActivity(Activity activity)
            {
                if (activity.ActualFinish.IsSome ||
                    activity.ActivityType is ActivityType.LoE or ActivityType.WBSSummary)
                {
                    return false;
                }

                return predecessors[activity.Id].Length == 0;
            }

            var totalIncompleteActivities = 0;
            var activitiesIds = new List<int>();
            foreach (var activity in activities)
            {
                if (evaluateActivity(activity))
                {
                    activitiesIds.Add(activity.Id);
                }

                // This uses the same eligibility test as evaluateActivity, so every flagged
                // activity is also counted here, which keeps the fraction between 0 and 1.
                if (activity.ActualFinish.IsNone &&
                    activity.ActivityType is not (ActivityType.LoE or ActivityType.WBSSummary))
                {
                    totalIncompleteActivities++;
                }
            }

           
            var result = activitiesIds.ToImmutableArray();
            // For example, 5 flagged out of 50 eligible activities gives 0.1. No eligible
            // activities gives 0.
            var percentage = totalIncompleteActivities == 0d ? 0 : (double)result.Length / (double)totalIncompleteActivities;

            watch.Stop();
            
            return new ActivityPercentageCalculation(percentage, result, watch.ElapsedMilliseconds);
        }
    }
}
