/*
 * Counts the activities in the current schedule that have an actual finish, leaving out WBS and
 * LOE entries but keeping milestones, and returns that count with the matching ids.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using LORVEVEL.Core;
using Primavera;
using System.Diagnostics;

namespace LORVEVEL.Metrics
{
    public class CompleteActivityCount : IMetric
    {
        public Guid Id => MetricIds.CompleteActivityCount;
        public string Name => "Complete Activity Count";
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActualFinish);

        public ImmutableArray<Categories> Categories => categories;
        public ImmutableArray<Column> Columns => columns;

        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();

            // Only the current schedule is read; the previous and baseline inputs and the settings
            // play no part in the count.
            var foundActivityIds = currentInput.Schedule.Activities.Where(a => a.ActivityType != ActivityType.WBS && a.ActivityType != ActivityType.LOE
                && a.ActualFinish.IsSome).Select(t => t.Id).ToImmutableArray();
            var metricResult = foundActivityIds.Length;
            stopwatch.Stop();
            return new ActivityCountCalculation(metricResult, foundActivityIds, stopwatch.ElapsedMilliseconds);
        }
    }
}
