/*
 * Finds WBS summary activities whose Ids appear both among the successor Ids taken from the
 * predecessor lists and among the predecessor Ids taken from the successor lists. It reports those
 * summaries with their count and elapsed time. Only currentInput's schedule is used.
 */
using LORVEVEL.Core;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;

namespace LORVEVEL.Metrics
{
    public class SummaryTasksWithLogic06A208a : IMetric
    {
        public Guid Id => MetricIds.SummaryTasksWithLogic06A208a;
        public string Name => "06A208a Summary Tasks With Logic";
        public ImmutableArray<Categories> Categories => categories;
        public bool IsConfigurable => false;
        public ImmutableArray<Column> Columns => ImmutableArray.Create( Column.Id, Column.Name );

        public Calculation Calculate( MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings )
        {
            var sw = Stopwatch.StartNew();

            var schedule = currentInput.Schedule;

            var summaryTasks = schedule.Activities
                                       .Where( a => a.ActivityType == ActivityType.WBS_Summary )
                                       .Select(t => t.Id)
                                       .ToImmutableArray();

            var predecessors = schedule.Predecessors;
            var successors = schedule.Successors;

            // Empty lists are skipped. Only the first link of each remaining list is read, so
            // later links in the same list are never examined.
            var pred =  predecessors.Where(p=>p.Length != 0)
                                    .Select(x => x.First().SuccActId)
                                    .ToList();

            var succ = successors.Where( s => s.Length != 0 )
                                 .Select( x => x.First().PredActId )
                                 .ToList();

            // Intersect yields distinct Ids in the order they first appear in pred. A summary must
            // appear in both pred and succ to be counted, so one found on only one side is left
            // out.
            var summariesWithLogic = pred.Intersect( summaryTasks ).Intersect(succ).ToImmutableArray();

            int count = summariesWithLogic.Length;

            sw.Stop();
            return new ActivityCountCalculation( count, summariesWithLogic, sw.ElapsedMilliseconds );
        }

        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create( Core.Categories.DECM );
    }
}
