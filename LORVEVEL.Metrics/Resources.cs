/*
 * Measures how many open working activities have no resources assigned. Activities are first
 * narrowed to those with a non-negative original duration, no actual finish and a type other than
 * Milestone, WBS, LOE or Summary. The schedule's per-activity resource count then picks out those
 * with none. The result is their share of the narrowed set, returned with the flagged ids and the
 * elapsed time.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using UtilFs.Collections;
using Primavera;
using LORVEVEL.Core;

namespace LORVEVEL.Metrics
{
    public class Resources : IMetric
    {
        public Guid Id { get => MetricIds.Resources; }
        public string Name { get => "10. Resources"; }
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
        public ImmutableArray<Categories> Categories { get => categories; }

        private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;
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
            var activitiesResources = schedule.ActivityAssignedResourceCounts;
            
            // onlyIncompleteLogic == true
            ImmutableArray<Activity> onlyIncompleteLogic = activities
                .Where(a => a.OriginalDuration >= 0
                    && a.ActualFinish.IsNone
                    && a.ActivityType != ActivityType.Milestone
                    && a.ActivityType != ActivityType.WBS
                    && a.ActivityType != ActivityType.LOE
                    && a.ActivityType != ActivityType.Summary)
                .ToImmutableArray();

            // Keeps an activity only when its assigned resource count, looked up by activity id,
            // is zero or less.
            ImmutableArray<int> subSet = onlyIncompleteLogic
                .Where((Activity activity) =>
                {
                    // HasResources
                    if (activitiesResources[activity.Id] > 0)
                        return false;

                    return true;
                })
                .Select(x => x.Id)
                .ToImmutableArray();

            // Example: 3 unresourced activities out of 12 gives 0.25. When the filtered set is
            // empty the subset is empty too, so the guard returns 0 instead of dividing by zero.
            double metric = subSet.Length == 0 ? 0 : (double)subSet.Length / (double)onlyIncompleteLogic.Length;

            stopwatch.Stop();
            return new ActivityPercentageCalculation(metric, subSet, stopwatch.ElapsedMilliseconds);
        }
    }
}
