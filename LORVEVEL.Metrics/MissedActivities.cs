/*
 * Measures how many current activities that the baseline planned to finish by the status date
 * actually finished, or are forecast to finish, after their baseline planned finish. Baseline
 * activities are matched to current ones by code, and the id is then looked up through the
 * baseline's code-to-id map. Finished activities are judged by their actual finish, and unfinished
 * ones by the calculated finish date.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics;

public class MissedActivities : IMetric
{
    public Guid Id => MetricIds.MissedActivities;
    public string Name => "11. Missed Activities";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);

    private readonly ImmutableArray<Column> columns =
        ImmutableArray.Create(Column.BaselinePlannedFinish, Column.ActualFinish, Column.CalculatedFieldsFinish);
    public ImmutableArray<Categories> Categories => categories;
    public ImmutableArray<Column> Columns => columns;
    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput,
        MetricSettings metricSettings)
    {
        var watch = Stopwatch.StartNew();
        var schedule = currentInput.Schedule;
        var baselineSchedule = baselineInput.Schedule;

        var currentActivities = schedule.Activities;
        var baselineActivities = baselineSchedule.Activities;
        
        // Maps an activity code to its position in the baseline activity list, which is used to
        // reach the matching baseline activity.
        var baselineCodeDictionary = baselineInput.MappedCodeToId;

        // If there is not a baseline, it will fail, so it will return 0, empty.
        if (baselineActivities.Length == 0)
        {
            // With this early exit, the elapsed time is reported as 0.
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        // When the schedule has no data date, DateTime.MinValue takes its place as the cutoff for
        // baseline planned finishes.
        var statusDate = schedule.ProjectInfo.DataDate.IsSome
            ? schedule.ProjectInfo.DataDate.Value
            : DateTime.MinValue;

        var calculatedFields = schedule.ActivityCalculatedFields;


        // Current candidates exclude level-of-effort activities and milestones, and also any
        // activity with zero or negative original duration.
        var currentActivitiesFiltered = currentActivities.Where(
            a =>
                a.ActivityType is not (ActivityType.LoE or ActivityType.FinishMilestone or ActivityType.StartMilestone) &&
                a.OriginalDuration > 0);

        // Only baseline codes whose planned finish falls on or before the status date are kept,
        // because only those activities were due by then. A hash set makes the membership test
        // below constant-time.
        var blCodeList = (from activity in baselineActivities
            where
                activity.ActivityType is not (ActivityType.LoE or ActivityType.WBSSummary) &&
                activity.OriginalDuration != 0 && activity.PlannedFinish.IsSome &&
                activity.PlannedFinish.CompareTo(statusDate) <= 0
            select activity.Code)
            .ToHashSet();

        var currentActivitiesWhichAreInBl = currentActivitiesFiltered
            .Where(a => blCodeList.Contains(a.Code))
            .ToImmutableArray();

        // An activity can match at most one of the two branches, because they test opposite states
        // of ActualFinish. An unfinished activity without a calculated finish is never flagged.
        var result = currentActivitiesWhichAreInBl.Where(activity =>
            {
                var blActivityId = baselineCodeDictionary[activity.Code];
                var blActivity = baselineActivities[blActivityId];

                if (activity.ActualFinish.IsSome)
                {
                    if (blActivity.PlannedFinish.IsSome && activity.ActualFinish.Value.CompareTo(blActivity.PlannedFinish.Value) > 0)
                    {
                        return true;
                    }
                }

                if (activity.ActualFinish.IsNone &&
                    calculatedFields[activity.Id].Finish.IsSome)
                {
                    if (blActivity.PlannedFinish.IsSome &&
                        calculatedFields[activity.Id].Finish.Value.CompareTo(blActivity.PlannedFinish.Value) > 0)
                        return true;
                }

                return false;
            }
        ).Select(s => s.Id).ToImmutableArray();

        // The denominator is the number of matched activities that were due. For example, 3 late
        // out of 10 due gives 0.3, and no due activities gives 0.
        var resultsPercentage = currentActivitiesWhichAreInBl.Length == 0 ? 0 : (double)result.Length / (double)currentActivitiesWhichAreInBl.Length;

        return new ActivityPercentageCalculation(resultsPercentage, result, watch.ElapsedMilliseconds);
    }
}
