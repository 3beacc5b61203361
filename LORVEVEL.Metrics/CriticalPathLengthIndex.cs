/*
 * Computes a critical path length index for the current schedule: the working minutes from the
 * data date to the latest critical planned finish, plus the smallest total float on the critical
 * path, divided by those working minutes. It first runs Logic and CriticalPathTest and returns 0
 * with no ids if either grades as Fail. The critical set comes from the project's critical path
 * setting, either a total-float threshold or the longest-path flag. The single returned id is the
 * critical activity that finishes last.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using LORVEVEL.Core;
using Primavera;
using System.Diagnostics;
using Primavera.Scheduling;
using Primavera.WBS;

namespace LORVEVEL.Metrics
{
    public class CriticalPathLengthIndex : IMetric
    {
        public Guid Id => MetricIds.CriticalPathLengthIndex;
        public string Name => "13. Critical Path Length Index";
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsTotalFloat, Column.PlannedFinish);

        public ImmutableArray<Categories> Categories => categories;
        public ImmutableArray<Column> Columns => columns;

        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();

            var currentSchedule = currentInput.Schedule;
            var statusDate = currentSchedule.ProjectInfo.DataDate.IsSome ? currentSchedule.ProjectInfo.DataDate.Value : DateTime.MinValue;
            var activities = currentSchedule.Activities;
            var calculatedFields = currentSchedule.ActivityCalculatedFields;
            // Starts with the first calendar, or null if there are none, then tries to swap in the
            // calendar whose XerId equals the project's default. Any exception while reading that
            // id is swallowed, and the first calendar stays in use, as it also does through ??
            // when nothing matches.
            Calendar calendar = currentSchedule.Calendars.FirstOrDefault();
            try
            {
                int calId = currentSchedule.ProjectInfo.DefaultCalendarXerId.Value;
                calendar = currentSchedule.Calendars.Where(c => c.XerId == calId).FirstOrDefault() ?? calendar;
            }
            catch (Exception) { }

            // Runs two other metrics first; a Fail grade on either means the critical path cannot
            // be trusted, so the result is 0 with nothing flagged.
            var logicMetric = new Logic();
            var logicResults = logicMetric.Calculate(currentInput, previousInput, baselineInput, metricSettings);
            // Logic is graded against 0.05 and CriticalPathTest, whose value is a count of problem
            // activities, against 0, both through the same decreasing two-grade scheme.
            var logicGrade = GradingScheme.TwoGradeDecreasing(0.05, true).Grade(logicResults.NumericValue);

            var criticaltesting = new CriticalPathTest();
            var criticalpathResults = criticaltesting.Calculate(currentInput, previousInput, baselineInput, metricSettings);
            var criticaltestGrade = GradingScheme.TwoGradeDecreasing(0, true).Grade(criticalpathResults.NumericValue);

            if (logicGrade == Grade.Fail || criticaltestGrade == Grade.Fail)
            {
                // This early return does not stop the stopwatch; ElapsedMilliseconds is read while
                // it is still running.
                return new ActivityDoubleCalculation(0, ImmutableArray.ToImmutableArray<int>(Enumerable.Empty<int>()), stopwatch.ElapsedMilliseconds);
            }

            var predecessors = currentSchedule.Predecessors;
            var successors = currentSchedule.Successors;

            // Finished activities, WBS, LOE and both kinds of milestone are excluded, so neither
            // branch can pick a milestone as the latest critical activity.
            var incompleteActivities = activities.Where(a => a.ActualFinish.IsNone && a.ActivityType != ActivityType.WBS && a.ActivityType != ActivityType.LOE && a.ActivityType != ActivityType.Milestone
                        && a.ActivityType != ActivityType.FreeFloatingMilestone).ToImmutableArray();
            double minTotalFloat = 0;
            //check the project's critical path setting: total float threshold, else longest path.
            if (LanguageInterop.IsTotalFloatMinutesAtMost(currentSchedule.ProjectInfo.CriticalPathType, out int thresholdValue))
            {
                // Threshold branch: an activity is critical when its total float is known and at
                // most thresholdValue.
                var activityassociatedwithcriticalpath = incompleteActivities.Where(a => calculatedFields[a.Id].TotalFloat.IsSome
                 && calculatedFields[a.Id].TotalFloat.Value <= thresholdValue);
                if (activityassociatedwithcriticalpath.ToImmutableArray().Length == 0)
                {
                    return new ActivityDoubleCalculation(0, ImmutableArray.ToImmutableArray<int>(Enumerable.Empty<int>()), stopwatch.ElapsedMilliseconds);
                }
                    // Min float and latest planned finish are read with .Value, so every critical
                    // activity needs a planned finish; both branches keep only those with a total
                    // float.
                    minTotalFloat = activityassociatedwithcriticalpath.Min(a => calculatedFields[a.Id].TotalFloat.Value);
                    var latestcritutilizedactivity = activityassociatedwithcriticalpath.OrderBy(a => a.PlannedFinish.Value).Last();
                    var foundActivityIds = new List<int>() { latestcritutilizedactivity.Id };
                    // Working minutes come from the chosen calendar between the status date and
                    // the latest critical planned finish; without a data date the status date is
                    // DateTime.MinValue.
                    var numberofworkingmintues = Calendars.getWorkingMinutesBetween(calendar, statusDate, latestcritutilizedactivity.PlannedFinish.Value);
                    // Example: 4800 working minutes to the last critical finish and a minimum
                    // total float of -480 give (4800 - 480) / 4800 = 0.9; a minimum float of 0
                    // gives exactly 1.
                    var metricResult = (numberofworkingmintues + minTotalFloat) / numberofworkingmintues;
                    stopwatch.Stop();
                    return new ActivityDoubleCalculation(metricResult, foundActivityIds.ToImmutableArray(), stopwatch.ElapsedMilliseconds);
            }
            else
            {
                if (currentSchedule.ProjectInfo.CriticalPathType.IsLongestPath)
                {
                    // Longest-path branch: an activity is critical when its calculated
                    // longest-path flag is present and true. A total float is also required so
                    // that Min can read it.
                    var activityassociatedwithcriticalpath = incompleteActivities.Where(a => calculatedFields[a.Id].IsOnLongestPath.IsValueSome
                    && calculatedFields[a.Id].IsOnLongestPath.Value == true && calculatedFields[a.Id].TotalFloat.IsSome);
                    if (activityassociatedwithcriticalpath.ToImmutableArray().Length == 0)
                    {
                        return new ActivityDoubleCalculation(0, ImmutableArray.ToImmutableArray<int>(Enumerable.Empty<int>()), stopwatch.ElapsedMilliseconds);
                    }
                    minTotalFloat = activityassociatedwithcriticalpath.Min(a => calculatedFields[a.Id].TotalFloat.Value);
                    var latestcritutilizedactivity = activityassociatedwithcriticalpath.OrderBy(a => a.PlannedFinish.Value).Last();
                    var foundActivityIds = new List<int>() { latestcritutilizedactivity.Id };
                    var numberofworkingmintues = Calendars.getWorkingMinutesBetween(calendar, statusDate, latestcritutilizedactivity.PlannedFinish.Value);
                    var metricResult = (numberofworkingmintues + minTotalFloat) / numberofworkingmintues;
                    stopwatch.Stop();
                    return new ActivityDoubleCalculation(metricResult, foundActivityIds.ToImmutableArray(), stopwatch.ElapsedMilliseconds);

                }
                // Any other critical path setting yields 0 with no ids.
                return new ActivityDoubleCalculation(0, ImmutableArray.ToImmutableArray<int>(Enumerable.Empty<int>()), stopwatch.ElapsedMilliseconds);
            }

        }
    }
}
