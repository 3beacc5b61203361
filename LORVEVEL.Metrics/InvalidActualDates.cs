using LORVEVEL.Core;
using Primavera;
using System;
using System.Collections.Immutable;
using System.Linq;
using UtilFs.Collections;

#pragma warning disable CS1591

namespace LORVEVEL.Metrics;

/// <summary>
/// Number of activities with invalid actual dates.
/// </summary>
/// <see href="https://members.ansi.org/higherlogic/ansimembers/AM/MeetingsLibrary/DocumentRedirect.aspx?ItemNumber=248070">ANSI/EIA-748-C 06A507a</see>
/// <see href="https://www.youtube.com/watch?v=Ni7lhJFEMFA">Belrovel 09. Invalid Actual Dates</see>
/// <remarks>
/// ANSI/EIA-748-C 06A506a says that there should be no actual start dates after the status date, and no actual finish dates after the
/// status date.
///
/// ANSI/EIA-748-C 06A506a indicates that there should be no actual start dates after the status date, and no actual
/// finish dates after the status date. Belrovel's sg_Invalid_Actual_Dates metric only counts activities having the
/// issue of actual dates after status date and therefore is a partial implementation of 06A506a.
///
/// Belrovel sg_Invalid_Actual_Dates determines whether or not actual start dates are greater than the current data
/// date, including fixed date. Ignores WBS summaries and Level-of-Effort and check actual start dates only.
/// </remarks>
public class InvalidActualDates : IMetric
{
    public Guid Id => MetricIds.InvalidActualDates;
    public string Name => "09. Invalid Actual Dates";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActualStart, Column.ActualFinish);
    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput previousInput,
        MetricInput baselineInput,
        MetricSettings metricSettings
    )
    {
        System.Diagnostics.Stopwatch stopWatch = System.Diagnostics.Stopwatch.StartNew();

        var schedule = currentInput.Schedule;

        var activities = schedule.Activities;
        // When there is no data date, every actual date comes after DateTime.MinValue, so every
        // activity that passes the other filters and has an actual date is flagged.
        var statusDate = schedule.ProjectInfo.DataDate.IsSome
            ? schedule.ProjectInfo.DataDate.Value
            : DateTime.MinValue;

        // Both actual start and actual finish are compared with the status date. A date equal to
        // the status date is not flagged because the test is strictly later.
        var resultActivityIDs =
            from activity in activities
            where
                activity.ActivityType != ActivityType.WBS
                && activity.ActivityType != ActivityType.LOE
                && activity.ActivityType != ActivityType.Milestone
                && activity.ActivityType != ActivityType.Independent
                && activity.OriginalDuration != 0  // OD zero can be LOE indicator
                && 
                (
                    // Actual start date after status date or
                    (activity.ActualStart.IsSome && activity.ActualStart.Value.CompareTo(statusDate) > 0)
                    // || (Actual finish date after status date)
                    || (activity.ActualFinish.IsSome && activity.ActualFinish.Value.CompareTo(statusDate) > 0) 
                )
            select activity.Id;

        // Count() and the later ToArray() each run the query again over all activities.
        var count = resultActivityIDs.Count();

        stopWatch.Stop();
        // Reported as a count, not a percentage.
        return new ActivityCountCalculation(
            count,
            ImmutableArray.ToImmutableArray(resultActivityIDs.ToArray()),
            stopWatch.ElapsedMilliseconds);
    }
}
