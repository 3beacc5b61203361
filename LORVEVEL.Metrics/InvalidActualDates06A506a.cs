using LORVEVEL.Core;
using Primavera;
using System;
using System.Collections.Immutable;
using System.Linq;

#pragma warning disable CS1591

namespace LORVEVEL.Metrics;

/// <summary>
/// Percentage of invalid actual dates for ANSI/EIA-748-C 06A506a.
/// </summary>
/// <see href="https://members.ansi.org/higherlogic/ansimembers/AM/MeetingsLibrary/DocumentRedirect.aspx?ItemNumber=248070">ANSI/EIA-748-C 06A506a</see>
/// <remarks>
/// ANSI/EIA-748-C 06A506a says that there should be no actual start dates after the status date, and no actual finish dates after
/// the status date.
///
/// ANSI/EIA-748-C 06A506a indicates that there should be no actual start dates after the status date, and no actual
/// finish dates after the status date. Belrovel's sg_Invalid_Actual_Dates metric only counts activities having the
/// issue of actual dates after status date and therefore is a partial implementation of 06A506a.
///
/// 06A506a determines whether or not actual start dates and actual finish dates are greater than the current data
/// date, including fixed date. Ignores WBS summaries and check actual start dates and actual finish dates.
/// </remarks>
public class InvalidActualDates06A506a : IMetric
{
    public Guid Id => MetricIds.InvalidActualDates06A506a;
    public string Name => "06A506a Invalid Actual Dates";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);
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
        // With no data date, any activity that has an actual start counts as invalid.
        var statusDate = schedule.ProjectInfo.DataDate.IsSome
            ? schedule.ProjectInfo.DataDate.Value
            : DateTime.MinValue;

        // totalActivities - for 06A506a conformance we are only checking the summary and task activities
        var totalActivities = from a in activities
            where a.ActivityType != ActivityType.WBS && a.ActualStart.IsSome
            select a;

        // Milestones, LOE and independent activities stay in scope here, unlike the Belrovel
        // variant.
        var resultActivityIDs = 
            from a in totalActivities
            where
                (a.ActualStart.IsSome && a.ActualStart.Value > statusDate) ||
                (a.ActualFinish.IsSome && a.ActualFinish.Item > statusDate)
            select a.Id;

        // Result
        var result = resultActivityIDs.ToImmutableArray();
        // totalActivities is deferred, so each Count() call scans the activities again. Example: 2
        // invalid out of 50 started activities gives 0.04.
        var measurement = totalActivities.Count() == 0
            ? 0
            : (double)result.Length / totalActivities.Count();

        stopWatch.Stop();
        return new ActivityPercentageCalculation(
            measurement,
            result,
            stopWatch.ElapsedMilliseconds);
    }
}
