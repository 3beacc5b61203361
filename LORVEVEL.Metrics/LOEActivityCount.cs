/*
 * Counts the level-of-effort activities in the current schedule and returns that count together
 * with their ids and the elapsed time. Only the current input is read; the previous, baseline and
 * settings arguments are ignored.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics
{
    public class LOEActivityCount : IMetric
    {
        public Guid Id => MetricIds.LOEActivityCount;
        public string Name => "LOE Activity Count";
        public ImmutableArray<Categories> Categories => categories;
        public ImmutableArray<Column> Columns => columns;

        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);

        /// <summary>
        /// No extra columns are requested for this metric's result rows.
        /// </summary>
        private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;
        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            var watch = Stopwatch.StartNew();

            // The id list is built once, so the count and the listed ids always agree.
            var loeActivityIds = currentInput.Schedule.Activities
                .Where(a => a.ActivityType == ActivityType.LoE)
                .Select(t => t.Id).ToImmutableArray();
            
            var count = loeActivityIds.Length;
            
            watch.Stop();

            return new ActivityCountCalculation(count, loeActivityIds, watch.ElapsedMilliseconds);
        }
    }
}
