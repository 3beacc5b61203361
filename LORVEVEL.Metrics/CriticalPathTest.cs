/*
 * Counts unfinished activities that weaken the critical path. These are activities with a
 * mandatory start or finish constraint, and activities with no finish-to-finish or finish-to-start
 * successor. CriticalPathLengthIndex runs this metric and uses the count as a pass or fail gate.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using LORVEVEL.Core;
using Primavera;
using Primavera.Scheduling;
using System.Diagnostics;
using Primavera.WBS;
using System.Collections.Generic;

namespace LORVEVEL.Metrics
{
    public class CriticalPathTest : IMetric
    {
        public Guid Id => MetricIds.CriticalPathTest;
        public string Name => "12. Critical Path Test";
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActivityConstraint, Column.Successors);

        public ImmutableArray<Categories> Categories => categories;
        public ImmutableArray<Column> Columns => columns;

        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();
            var currentSchedule = currentInput.Schedule;
            var activities = currentSchedule.Activities;
            var successors = currentSchedule.Successors;
            var flaggedIds = new List<int>();
            foreach (var activity in activities)
            {

                // Finished activities, plain milestones and WBS entries are skipped; free-floating
                // milestones still pass this check.
                if (!activity.ActualFinish.IsSome && activity.ActivityType != ActivityType.Milestone && activity.ActivityType != ActivityType.WBS)
                {
                    // A mandatory constraint flags the activity without looking at its successors,
                    // and the continue keeps it from being added a second time.
                    if (activity.ActivityConstraint.IsMandatoryFinish || activity.ActivityConstraint.IsMandatoryStart)
                    {
                        flaggedIds.Add(activity.Id);
                        continue;
                    }
                    var successorsrelationship = successors[activity.Id];
                    // A free-floating milestone is examined only when it has no successors, and is
                    // then always flagged because Any over an empty array is false. One that has
                    // successors is never flagged here.
                    if (activity.ActivityType != ActivityType.FreeFloatingMilestone || successorsrelationship.Length == 0)
                    {
                        if (!successorsrelationship.Any(s => s.RelType == RelationshipType.FinishFinish || s.RelType == RelationshipType.FinishStart))
                        {
                            flaggedIds.Add(activity.Id);
                        }
                    }
                }
            }
            var foundActivityIds = flaggedIds.ToImmutableArray();
            var metricResult = foundActivityIds.Length;
            stopwatch.Stop();
            return new ActivityCountCalculation(metricResult, foundActivityIds, stopwatch.ElapsedMilliseconds);
        }
    }
}
