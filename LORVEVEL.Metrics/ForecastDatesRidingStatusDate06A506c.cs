using LORVEVEL.Core;
using System;
using System.Collections.Immutable;
using Primavera;
using System.Diagnostics;
using System.Linq;
using Microsoft.FSharp.Core;
namespace LORVEVEL.Metrics;

/// <summary>
/// Share of open activities whose forecast or progress looks carried over from the previous update
/// rather than re-forecast against the status date.
/// </summary>
public class ForecastDatesRidingStatusDate06A506c : IMetric
{
    public Guid Id => MetricIds.ForecastDatesRidingStatusDate06A506c;

    public string Name => "06A506c Forecast Dates Riding Status Date";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);

    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActualStart);

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        
        //Activities on current schedule
        var currentSchedule = currentInput.Schedule;

        // With no previous update the result is 0 and no elapsed time is recorded.
        if (previousInput is null)
        {
            //The current month is the first of the schedule (no previous schedule to compare with)
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);
        } 

        //Activities on previous schedule
        var previousSchedule = previousInput.Schedule;
        // Maps activity codes to indexes in the previous schedule's activity array, which also
        // index its calculated fields.
        var previousCodeDictionary = previousInput.MappedCodeToId;
        var currentActivitiesDictionary = currentSchedule.Activities;
        var previousMonthActivities = previousSchedule.Activities;

        if (previousMonthActivities.Length == 0)
        {
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);
        }


        // A missing data date becomes DateTime.MinValue, so every date-before comparison against
        // it is false.
        var currentStatusDate = currentSchedule.ProjectInfo.DataDate.IsSome ? currentSchedule.ProjectInfo.DataDate.Value : DateTime.MinValue;
        var previousStatusDate = previousSchedule.ProjectInfo.DataDate.IsSome ? previousSchedule.ProjectInfo.DataDate.Value : DateTime.MinValue;
        

        var currentCalculatedFields = currentSchedule.ActivityCalculatedFields;
        var previousCalculatedFields = previousSchedule.ActivityCalculatedFields;


        //Total Activities involved in the calculation
        var openActivities = currentActivitiesDictionary.Where(a => a.ActivityType != Primavera.ActivityType.WBS && a.ActivityType != Primavera.ActivityType.LOE && a.ActualFinish.IsNone)
            .ToImmutableArray();

        // This early return also keeps the later division from dividing by zero.
        if (openActivities.Length == 0)
        {
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        //Activities on Current Schedule not finished
        var activityIdsStartedWithForecastDateStatusDate = currentActivitiesDictionary
            .Where(activity =>
            {

                if (activity.ActivityType == Primavera.ActivityType.LOE || activity.ActivityType == Primavera.ActivityType.WBS || activity.ActualFinish.IsSome)
                {
                    return false;
                }
                else
                {
                    var currentActivityCalculatedFields = currentCalculatedFields[activity.Id];

                    var currentStart = currentActivityCalculatedFields.Start;
                    var currentFinish = currentActivityCalculatedFields.Finish;

                    // Activities whose calculated start and finish are both before the status date
                    // are excluded, since both dates already lie in the past.
                    if (currentStart.IsSome
                        && currentStart.CompareTo(currentStatusDate) < 0
                        && currentFinish.IsSome
                        && currentFinish.CompareTo(currentStatusDate) < 0)
                    {
                        return false;
                    }
                    else
                    {

                        //Check if the activity is on the Previous Schedule
                        if (!previousCodeDictionary.TryGetValue(activity.Code, out var prevActIndex))
                        {
                            return false;
                        }
                        else
                        {
                            //Get Corresponding Activity on Previous Schedule
                            var previousActivity = previousMonthActivities[prevActIndex];

                            // Rule 1: if the Previous schedule has Actual Start = Blank and Start Forecasted Date attends the Rule a) Start forecasted Date not later than 5 days to the last schedule being verified
                            // AND Currently Schedule has Actual Start = Blank, and the Status Date of the Current schedule has Start Forecasted Date smaller than 5 days, then the Activity does attend the Metric.

                            if (activity.ActualStart.IsNone && currentStart.IsSome
                                && currentStart.Value.AddDays(-5) <= currentStatusDate
                                && previousActivity.ActualStart.IsNone
                                && previousCalculatedFields[prevActIndex].Start.IsSome
                                && previousCalculatedFields[prevActIndex].Start.Value.AddDays(-5) <= previousStatusDate)
                            {
                                return true;
                            }

                            // Rule 2: Actual Start has date, the date is not later than the Last Status Date of the Previous Schedule, and Remaining Duration on the Current Schedule differs by no more than 2 from the Previous Schedule, then this Activity does attend the Metric.  

                            if (activity.ActualStart.IsSome
                                && activity.ActualStart.CompareTo(previousStatusDate) <= 0
                                && previousActivity.ActualStart.IsSome
                                && Math.Abs(activity.RemainingDuration - previousActivity.RemainingDuration) <= 2)
                            {
                                return true;
                            }

                            return false;

                        }
                    }
                }

            }).Select(x => x.Id).ToImmutableArray();

        // The denominator is every open, non-WBS, non-LOE activity, including those excluded for
        // past dates or a missing previous match.
        var result = (double)activityIdsStartedWithForecastDateStatusDate.Length / openActivities.Length;

        stopwatch.Stop();
        return new ActivityPercentageCalculation(result, activityIdsStartedWithForecastDateStatusDate, stopwatch.ElapsedMilliseconds);
    }
}
