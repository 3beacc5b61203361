/*
 * Computes the share of open, detailed activities that lack either a predecessor or a successor in
 * the current schedule. The schedule's activity list is filtered first, and then the predecessor
 * and successor tables, both indexed by activity id, are checked for each remaining activity. The
 * resulting ids and fraction are returned together with the elapsed time.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics
{
    public class Logic : IMetric
    {
        public Guid Id => MetricIds.Logic;
        public string Name => "01. Logic";
        public ImmutableArray<Categories> Categories => categories;
        public ImmutableArray<Column> Columns => columns;

        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);

        /// <summary>
        /// Predecessors and successors are shown because they are the data that decides whether an
        /// activity is flagged.
        /// </summary>
        private readonly ImmutableArray<Column> columns =
            ImmutableArray.Create(Column.Predecessors, Column.Successors);
        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            var watch = Stopwatch.StartNew();
            var schedule = currentInput.Schedule;
            var activities = schedule.Activities;
            var predecessors = schedule.Predecessors;
            var successors = schedule.Successors;

            // Only unfinished activities that are not level-of-effort, WBS summary or milestones
            // count, so this set is both the pool that gets tested and the denominator.
            var activityCollection = activities.Where(
                a =>
                    a.ActualFinish.IsNone && a.ActivityType is not (ActivityType.LoE or ActivityType.WBSSummary or ActivityType.FinishMilestone or ActivityType.StartMilestone)).ToImmutableArray();


            // An activity is flagged when either list is empty, so an activity with neither
            // predecessors nor successors is still counted once.
            var result = activityCollection.Where(activity =>
                predecessors[activity.Id].Length == 0 || successors[activity.Id].Length == 0
            )
                .Select(t => t.Id).ToImmutableArray();

            // This is a fraction, not a percentage: for example, 14 flagged out of 200 eligible
            // activities gives 0.07. An empty pool yields 0 instead of dividing by zero.
            var resultsPercentage = activityCollection.Length == 0 ? 0 : (double)result.Length / (double)activityCollection.Length ;
            
            watch.Stop();
            return new ActivityPercentageCalculation(resultsPercentage, result, watch.ElapsedMilliseconds);
        }
    }
}
