using LORVEVEL.Core;
using System.Collections.Immutable;
using System.Diagnostics;

using static Primavera.LanguageInterop;

namespace LORVEVEL.Metrics;

/// <summary>
/// Flags a project whose planned start time falls outside every working shift of the day in its
/// calendar; a true result means the start is suspicious.
/// </summary>
public class SuspiciousProjectPlannedStart : IMetric
{
    public Guid Id => MetricIds.SuspiciousProjectPlannedStart;

    public string Name => "Suspicious Project Planned Start";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;
    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        Stopwatch stopWatch = Stopwatch.StartNew();
          
        var current = currentInput.Schedule;


        // Starts from the first calendar so a missing or unmatched default calendar id still
        // leaves a calendar to check against.
        var calendar = current.Calendars.FirstOrDefault();
        try
        {
            int calId = current.ProjectInfo.DefaultCalendarXerId.Value;
            calendar = current.Calendars.Where(c => c.XerId == calId).FirstOrDefault() ?? calendar;
        }catch(Exception e)
        { }  //if exception project calendar doesnt exist fallback

        var startDate = current.ProjectInfo.PlannedStart.ToNullable();

        if (!startDate.HasValue)
        {
            // A project with no planned start is reported as positive rather than skipped.
            return new BooleanCalculation(true, stopWatch.ElapsedMilliseconds);
        }


        DateTime plannedStart = startDate ?? DateTime.MinValue; //for compiler
        bool testPositive = false;

       

        
        // A calendar exception on the planned start date replaces the standard weekly shifts for
        // that day.
        var projExceptionForPlannedDate = calendar.Exceptions.Where(e => e.Date == plannedStart.Date); //finds proj calendar exception same day as planned start
        if (projExceptionForPlannedDate.Count() > 0) //if there is proj calendar exception for date
        {
            if(!isWithinShift(plannedStart, projExceptionForPlannedDate.First().Shifts))    //check if time within shift of project calendar exception
            {
                testPositive = true;
            }
                
        }
        else //else performe normal check on regular shiftes for starting date 
        {
            if(calendar.StandardShifts.Length == 0) //if no shifts fail
            {
                return new BooleanCalculation(true, stopWatch.ElapsedMilliseconds);
            }

            // DayOfWeek counts from Sunday as 0, so StandardShifts is indexed Sunday first, e.g. a
            // Wednesday start reads entry 3.
            var dayOfTheWeek = (int)plannedStart.DayOfWeek;

            // A week array too short to hold the start weekday is treated like a day with no
            // shifts.
            if(calendar.StandardShifts.Length <= dayOfTheWeek) //like earlier if no shifts for project start fail
            {
                return new BooleanCalculation(true, stopWatch.ElapsedMilliseconds);

            }
            var shifts = calendar.StandardShifts[dayOfTheWeek];
            if(!isWithinShift(plannedStart, shifts))
            {
                testPositive = true;
            }


        }

        stopWatch.Stop();
        return new BooleanCalculation(testPositive, stopWatch.ElapsedMilliseconds);
    }

    private bool isWithinShift(DateTime t, WorkShift[] shifts) //check if time is within shift of array of shiftes
    { 
        // A day with no shifts never contains the start, so the start counts as suspicious.
        if (shifts.Length == 0) 
        {
            return false;
        }
        var startTime = t.TimeOfDay;
        // Both shift ends are inclusive: with a shift from minute 480 to 1020, a start at exactly
        // 17:00 is still inside.
        if(shifts.Where(s => startTime.CompareTo(TimeSpan.FromMinutes(s.StartMinute)) >= 0 && startTime.CompareTo(TimeSpan.FromMinutes(s.FinishMinute)) <= 0).Count() > 0) //find in which shift startDate is
        {
            return true;
        }
        return false; //unless in none of the shifts
    }
}
