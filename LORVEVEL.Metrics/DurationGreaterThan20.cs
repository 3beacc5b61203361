/*
 * Measures how many open activities run longer than a day threshold, and returns their share with
 * the matching ids. Completed, WBS and LOE activities are left out of both the count and the
 * total. The threshold is given in days, 20 unless a constructor sets another value. It is turned
 * into the duration unit by multiplying by the default calendar's hours per day and then by 60.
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
    public class DurationGreaterThan20 : IMetric
    {
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.OriginalDuration);

        /// <summary>
        /// Threshold in days, set only by the constructors.
        /// </summary>
        private int durationThreshold;

        public System.Guid Id => MetricIds.DurationGreaterThan20;

        public string Name => "Duration Greater Than 20 Days";

        public ImmutableArray<Categories> Categories => categories;

        public ImmutableArray<Column> Columns => columns;

        public bool IsConfigurable => false;

        public DurationGreaterThan20(int durationTH)
        {
            durationThreshold = durationTH;
        }

        public DurationGreaterThan20()
        {
            durationThreshold = 20;
        }

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            var schedule = currentInput.Schedule;
            // Stays at 8 if any step of the calendar lookup below throws, for example when no
            // calendar matches the default id, because the catch is empty.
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

            // With 20 days and 8 hours per day the limit is 20 × 8 × 60 = 9600, and the comparison
            // is strict, so a duration of exactly 9600 is not counted.
            var activityIdsWithDurationHigherThanXDays = activities
                .Where(a => a.OriginalDuration > (durationThreshold * hoursPerDay * 60)).Select(t => t.Id).ToImmutableArray();

            // Enumerates the filtered query a second time, so the total has the same filter as the
            // matches.
            var total = activities.ToImmutableArray().Length;

            // An empty schedule gives 0 instead of dividing by zero, and 3 matches out of 12 give
            // 0.25.
            var result = total == 0 ? 0 : (double)activityIdsWithDurationHigherThanXDays.Length / total;

            stopwatch.Stop();
            return new ActivityPercentageCalculation(result, activityIdsWithDurationHigherThanXDays, stopwatch.ElapsedMilliseconds);
        }
    }
}
