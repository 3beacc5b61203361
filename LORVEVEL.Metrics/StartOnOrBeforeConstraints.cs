/*
 * Reports the fraction of open, non-milestone, non-WBS activities that carry a start-on-or-before
 * constraint. Activities without an actual finish form the base set. Each one's constraint is
 * matched by case, and the flagged ids are returned along with their share of the base set and the
 * elapsed time.
 */
using Primavera;
using LORVEVEL.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Collections.Immutable;
using UtilFs.Collections;

namespace LORVEVEL.Metrics
{
    public class StartOnOrBeforeConstraints : IMetric
    {
        public Guid Id { get => MetricIds.StartOnOrBeforeConstraints; }

        public string Name { get => "Start On or Before Constraints"; }
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        public ImmutableArray<Categories> Categories { get => categories; }

        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActivityConstraint);
        public ImmutableArray<Column> Columns { get => columns; }
        public bool IsConfigurable { get => false; }

        public Calculation Calculate(MetricInput currentInput,
            MetricInput previousInput,
            MetricInput baselineInput,
            MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();

            // This is a lazy query: it is enumerated once for the subset and again for the
            // denominator.
            IEnumerable<Activity> openActivities = currentInput.Schedule.Activities
                .Where(a => a.ActualFinish.IsNone
                    && a.ActivityType != ActivityType.Milestone
                    && a.ActivityType != ActivityType.WBS);

            ImmutableArray<int> filteredByStartOnOrBeforeConstraints = openActivities
                .Where(a =>
                {
                    switch (a.ActivityConstraint)
                    {
                        // For an early-date constraint the test uses its second item, which is
                        // optional and must be present before its IsStartOnOrBefore is read.
                        case ActivityConstraint.EarlyDate x:
                            return x.Item.Item2.IsSome && x.Item.Item2.Value.IsStartOnOrBefore;
                        case ActivityConstraint.LateDate x:
                            return x.Item.Item1.IsStartOnOrBefore;
                        // Other constraint cases never count.
                        default:
                            return false;
                    }
                })
                .Select(t => t.Id)
                .ToImmutableArray();

            int denominator = openActivities.ToImmutableArray().Length;

            // Example: 2 flagged out of 8 open activities gives 0.25; with no open activities the
            // result is 0.
            double metric = denominator == 0 ? 0 : (double)filteredByStartOnOrBeforeConstraints.Length / (double)denominator;

            stopwatch.Stop();
            return new ActivityPercentageCalculation(metric, filteredByStartOnOrBeforeConstraints, stopwatch.ElapsedMilliseconds);
        }
    }
}
