/*
 * Computes a baseline execution ratio: the number of finished activities in the current schedule
 * divided by the number of activities the baseline says should be finished by the data date.
 * Current activities are matched to baseline activities through the code-to-index map. One
 * filtering pass both collects the finished codes and picks out the due activities. The ratio is
 * returned together with the ids of the due activities.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using LORVEVEL.Core;
using Primavera;
using Primavera.WBS;
using UtilFs.Collections;

namespace LORVEVEL.Metrics
{
    public class BEI : IMetric
    {

        public System.Guid Id => MetricIds.BEI;

        public string Name => "14. Baseline Execution Index (BEI)";

        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
        public ImmutableArray<Categories> Categories => categories;

        public readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActualFinish, Column.BaselinePlannedFinish);
        public ImmutableArray<Column> Columns => columns;

        public bool IsConfigurable => false;

        public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
        {
           
            var stopwatch = Stopwatch.StartNew();

            var currentSchedule = currentInput.Schedule;
            var baselineSchedule = baselineInput.Schedule;
            var baselineCodeDictionary = baselineInput.MappedCodeToId;

            //General Information about the schedules and dictionaries
            var activities = currentSchedule.Activities;
            var baselineActivities = baselineSchedule.Activities;
            // With no baseline activities there is nothing to compare against, so the result is 0
            // with no ids and an elapsed time of 0 instead of the stopwatch reading.
            if (baselineActivities.Length == 0)
            {
                return new ActivityDoubleCalculation(0, ImmutableArray<int>.Empty, 0);
            }
            // Without a data date the status date falls to DateTime.MinValue, so no baseline
            // finish can be on or before it. Only activities missing from the baseline or lacking
            // a baseline planned finish then count as due.
            var statusDate = currentSchedule.ProjectInfo.DataDate.IsSome ? currentSchedule.ProjectInfo.DataDate.Value : DateTime.MinValue;
            var calculatedFields = currentSchedule.ActivityCalculatedFields;
            var baselineCalculatedFields = baselineSchedule.ActivityCalculatedFields;

            //finished list will contain all the activities that have been finished at any time during the project
            var finishedCodeCollection = new List<string>();

            // This filter also fills the finished list as a side effect, so it must be
            // materialized before the list is counted.
            var dueActivities = activities.Where(activity =>
            {
                // WBS entries and both kinds of milestone are dropped before anything else, so
                // they appear in neither the finished count nor the due set.
                if (activity.ActivityType == ActivityType.WBS || activity.ActivityType == ActivityType.Milestone || activity.ActivityType == ActivityType.FreeFloatingMilestone)
                {
                    return false;
                }
                // A finished activity is counted whether or not it turns out to be due, so the
                // numerator is not limited to the due set and the ratio can exceed 1.
                if (activity.ActualFinish.IsSome)
                {
                    finishedCodeCollection.Add(activity.Code);
                }
                // An activity whose code has no baseline entry is treated as due.
                if (!baselineCodeDictionary.TryGetValue(activity.Code, out int baselineIndex))
                {
                    return true;
                }
                var baselineActivity = baselineActivities[baselineIndex];
                // Due when the baseline finish exists and is on or before the status date, or when
                // there is no baseline finish, since && binds tighter than ||.
                if (baselineActivity.PlannedFinish.IsSome && baselineActivity.PlannedFinish.Value <= statusDate || baselineActivity.PlannedFinish.IsNone) { return true; }
                return false;
            }).ToImmutableArray();

            int finishedCount = finishedCodeCollection.Count();
            // Example: 8 finished activities against 10 due ones gives 0.8; with none due the
            // result is 0 instead of a division by zero.
            var metricResult = (dueActivities.Length == 0) ? 0 : ((double)finishedCount / dueActivities.Length);
            var foundActivityIDs = dueActivities.Select(m => m.Id).ToImmutableArray();
            stopwatch.Stop();
            return new ActivityDoubleCalculation(metricResult, foundActivityIDs, stopwatch.ElapsedMilliseconds);
        }
    }
}
