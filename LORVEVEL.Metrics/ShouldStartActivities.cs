/*
 * Measures the share of non-WBS activities whose calculated start falls before the project's data
 * date. Activities are reduced to their ids, and each id's calculated start is compared with the
 * data date. The matching ids form both the returned subset and the numerator.
 */
using Primavera;
using LORVEVEL.Core;
using System.Linq;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using UtilFs.Collections;

namespace LORVEVEL.Metrics
{
    public class ShouldStartActivities : IMetric
    {
        public Guid Id { get => MetricIds.ShouldStartActivities; }

        public string Name { get => "Should Start Activities"; }

        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        public ImmutableArray<Categories> Categories { get => categories; }

        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsStart);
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
            var calculatedFields = schedule.ActivityCalculatedFields;
            
            // Without a data date the status date is DateTime.MinValue, which no start can
            // precede, so the metric is then 0.
            DateTime statusDate = schedule.ProjectInfo.DataDate.IsSome ? 
                schedule.ProjectInfo.DataDate.Value : DateTime.MinValue;

            ImmutableArray<Activity> nonWbsActivities = activities
                .Where(a => a.ActivityType != ActivityType.WBS)
                .ToImmutableArray();
            ImmutableArray<int> nonWbsActivityIds = nonWbsActivities.Select(t => t.Id).ToImmutableArray();
            int denominator = nonWbsActivityIds.Length;

            // Matches only strictly earlier starts, and activities without a calculated start
            // never match; completed activities are not filtered out.
            ImmutableArray<int> subset = nonWbsActivityIds.Where(a => 
                calculatedFields[a].Start.IsSome && 
                calculatedFields[a].Start.Value.CompareTo(statusDate) < 0
            ).ToImmutableArray();

            // Example: 5 matches out of 20 non-WBS activities gives 0.25; with no such activities
            // the result is 0 instead of a division by zero.
            double metric = denominator == 0 ? 0 : (double)subset.Length / (double)denominator;
            stopwatch.Stop();
            return new ActivityPercentageCalculation(metric, subset, stopwatch.ElapsedMilliseconds);
        }
    }
}
