/*
 * Finds the share of non-summary activities in the current schedule that are start or finish
 * milestones. A single filtered sequence serves both as the source of the milestone ids and as the
 * denominator, and the fraction is returned along with those ids and the elapsed time.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics
{
    public class MilestoneActivities : IMetric
    {
        public Guid Id => MetricIds.MilestoneActivities;
        public string Name => "Milestone Activities";
        public ImmutableArray<Categories> Categories => categories;
        public ImmutableArray<Column> Columns => columns;

        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);

        private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;
        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            var watch = Stopwatch.StartNew();
            // This sequence is lazy and is enumerated twice, once to pick milestones and once to
            // count. Both passes apply the same filter to the same activities.
            var activityCollection = currentInput.Schedule.Activities.Where( a =>
                a.ActivityType != ActivityType.WBSSummary);
            
                
            // Start and finish milestones are counted alike; any other activity type in the
            // non-summary set adds only to the denominator.
            var milestoneActivities = activityCollection.Where(a =>
                    a.ActivityType is ActivityType.StartMilestone or ActivityType.FinishMilestone)
                .Select(t => t.Id).ToImmutableArray();
            
            var countTotalActivities = activityCollection.ToImmutableArray().Length;

            // For example, 8 milestones among 80 non-summary activities gives 0.1. An empty
            // schedule gives 0.
            var resultsPercentage = countTotalActivities == 0 ? 0 : (double)milestoneActivities.Length / (double)countTotalActivities;
            
            watch.Stop();

            return new ActivityPercentageCalculation(resultsPercentage, milestoneActivities, watch.ElapsedMilliseconds);
        }
    }
}
