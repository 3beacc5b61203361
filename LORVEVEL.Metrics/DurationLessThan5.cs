/*
 * Gives the share of open activities whose original duration is below a day threshold, with their
 * ids. It skips completed, WBS and LOE activities, uses 5 days unless a constructor sets another
 * value, and converts days with the default calendar's hours per day (8 if none is found) times
 * 60.
 */
using LORVEVEL.Core;
using System;
using System.Collections.Immutable;
using Primavera;
using System.Diagnostics;
using System.Linq;
using Microsoft.FSharp.Core;



namespace LORVEVEL.Metrics
{
    public class DurationLessThan5 : IMetric
    {
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.OriginalDuration);


        /// <summary>
        /// Threshold in days, fixed at construction.
        /// </summary>
        private int durationThreshold;

        public System.Guid Id => MetricIds.DurationLessThan5;

        public string Name => "Duration Less Than 5 Days";

        public ImmutableArray<Categories> Categories => categories;

        public ImmutableArray<Column> Columns => columns;

        public bool IsConfigurable => false;

        public DurationLessThan5(int durationTH)
        {
            durationThreshold = durationTH;
        }

        public DurationLessThan5()
        {
            durationThreshold = 5;
        }

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            var schedule = currentInput.Schedule;
            // Default used when reading the default calendar throws; the empty catch keeps this
            // value.
            double hoursPerDay = 8;
            try
            {
                int calId = schedule.ProjectInfo.DefaultCalendarXerId.Value;
                var calendar = schedule.Calendars.Where(c => c.XerId == calId).FirstOrDefault();
                hoursPerDay = calendar.ConversionFactors.HoursPerDay;
            }
            catch (Exception)
            {

            }

            var activities = schedule.Activities.Where(a
                => !a.ActualFinish.IsSome
                && a.ActivityType != ActivityType.WBS
                && !(a.ActivityType == ActivityType.LOE)
                );

            // The comparison is strict, so with 5 days at 8 hours the limit is 2400, which itself
            // is not counted, while any zero-duration activity is.
            var activityIdsWithDurationLowerThanXDays = activities
                .Where(a => a.OriginalDuration < (durationThreshold * hoursPerDay * 60)).Select(t => t.Id).ToImmutableArray();

            // The denominator is every activity that passed the filter, including those that did
            // not match.
            var total = activities.ToImmutableArray().Length;

            // A zero total gives 0 rather than a division error.
            var result = total == 0 ? 0 : (double)activityIdsWithDurationLowerThanXDays.Length / total;

            stopwatch.Stop();
            return new ActivityPercentageCalculation(result, activityIdsWithDurationLowerThanXDays, stopwatch.ElapsedMilliseconds);
        }

    }
}
