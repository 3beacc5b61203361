/*
 * Measures the share of unfinished, non-WBS activities that carry one of six date-type
 * constraints. The remaining activities form the denominator. Those among them with an early-date,
 * finish-on, late-date, mandatory-finish, mandatory-start or start-on constraint are flagged and
 * form the numerator, so the result lies between 0 and 1.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using LORVEVEL.Core;
using Primavera;
using System.Diagnostics;

namespace LORVEVEL.Metrics
{
    public class ConstrainedByDate : IMetric
    {
        public Guid Id => MetricIds.ConstrainedByDate;
        public string Name => "Activities Constrained By Date";
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActivityConstraint);

        public ImmutableArray<Categories> Categories => categories;
        public ImmutableArray<Column> Columns => columns;

        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();

            // This query is lazy and is enumerated twice, once for the flagged ids and once for
            // the denominator count.
            var remainingActivities = currentInput.Schedule.Activities.Where(a => a.ActualFinish.IsNone
                       && a.ActivityType != ActivityType.WBS);
            var foundActivityIds = remainingActivities
                       .Where(a => a.ActivityConstraint.IsEarlyDate || a.ActivityConstraint.IsFinishOn || a.ActivityConstraint.IsLateDate
                       || a.ActivityConstraint.IsMandatoryFinish || a.ActivityConstraint.IsMandatoryStart || a.ActivityConstraint.IsStartOn)
                       .Select(t => t.Id).ToImmutableArray();

            var denCount = remainingActivities.ToImmutableArray().Length;
            // Example: 4 constrained activities among 20 remaining gives 0.2; an empty remaining
            // set yields 0.
            var metricResult = (denCount == 0) ? 0 : (((double)foundActivityIds.Length) / denCount);
            stopwatch.Stop();
            return new ActivityPercentageCalculation(metricResult, foundActivityIds, stopwatch.ElapsedMilliseconds);
        }
    }
}
