/*
 * Flags every activity in the current schedule, of any type, whose name is shared with at least
 * one other activity, and returns how many were flagged.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using LORVEVEL.Core;
using Primavera;
using System.Diagnostics;

namespace LORVEVEL.Metrics
{
    public class DuplicateNames : IMetric
    {
        public Guid Id => MetricIds.DuplicateNames;
        public string Name => "Duplicate Names";
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;

        public ImmutableArray<Categories> Categories => categories;
        public ImmutableArray<Column> Columns => columns;

        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();

            // Every member of a duplicate group is returned, not one per name: three activities
            // with the same name give three ids and a result of 3. Names are compared with default
            // string equality, so names that differ only in case stay apart.
            var duplicateIds = currentInput.Schedule.Activities.GroupBy(
                a => a.Name,
                (k, g) => g).Where(g => g.Count() > 1).SelectMany(g => g.Select(a => a.Id));

            var foundActivityIds = duplicateIds.ToImmutableArray();
            var metricResult = foundActivityIds.Length;
            stopwatch.Stop();
            return new ActivityCountCalculation(metricResult, foundActivityIds, stopwatch.ElapsedMilliseconds);
        }
    }
}
