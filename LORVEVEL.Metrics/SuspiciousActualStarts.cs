/*
 * Counts activities whose actual start time lies outside the working shifts their calendar defines
 * for that date. Each calendar is keyed by id. For every activity with an actual start, a calendar
 * exception matching the start date supplies the shifts, or else the standard shifts for that
 * weekday do. The local isWithinShift check flags starts that fall outside all of them.
 */
using Primavera;
using LORVEVEL.Core;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Diagnostics;
using System.Collections.Immutable;

namespace LORVEVEL.Metrics
{
    public class SuspiciousActualStarts : IMetric
    {
        public Guid Id { get => MetricIds.SuspiciousActualStarts; }

        public string Name { get => "Suspicious Actual Starts"; }

        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
        public ImmutableArray<Categories> Categories { get => categories; }

        private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActualStart);
        public ImmutableArray<Column> Columns { get => columns; }
        public bool IsConfigurable { get => false; }

        public Calculation Calculate(MetricInput currentInput,
            MetricInput previousInput,
            MetricInput baselineInput,
            MetricSettings metricSettings)
        {
            var stopwatch = Stopwatch.StartNew();

            var schedule = currentInput.Schedule;
            // Duplicate calendar ids make ToDictionary throw, and an activity that refers to an
            // unknown calendar id makes the lookup below throw.
            var calendars = schedule.Calendars.ToDictionary(cal => cal.Id, cal => cal);
            var activities = schedule.Activities;
            var metricSubset = new List<int>();

            foreach (var t in activities)
            {
                if (t.ActualStart.IsSome)
                {
                    Calendar calendar = calendars[t.CalendarId];
                    var exceptions = calendar.Exceptions.Where(e => e.Date == t.ActualStart.Value.Date);

                    // Only the first exception for the date is consulted when several match.
                    if (exceptions.Count() > 0)
                    {
                        if (!isWithinShift(t.ActualStart.Value, exceptions.First().Shifts))
                            metricSubset.Add(t.Id);
                    }
                    else
                    {
                        // The weekday cast gives 0 for Sunday up to 6 for Saturday and indexes the
                        // standard shifts.
                        int day = (int)t.ActualStart.Value.DayOfWeek;
                        var shifts = calendar.StandardShifts[day];

                        if (!isWithinShift(t.ActualStart.Value, shifts))
                            metricSubset.Add(t.Id);
                    }
                }
            }

            int metric = metricSubset.Count;

            stopwatch.Stop();
            return new ActivityCountCalculation(metric, metricSubset.ToImmutableArray(), stopwatch.ElapsedMilliseconds);

            // Shift ends count as inside: for a shift from minute 420 to 900, a start at 07:00 or
            // 15:00 is within, while 06:59 is not. With no shifts at all the check returns false,
            // so the start is flagged.
            bool isWithinShift(DateTime t, WorkShift[] shifts)
            {
                if (shifts.Length == 0)
                    return false;

                var startTime = t.TimeOfDay;
                int count = shifts.Where(s => startTime.CompareTo(TimeSpan.FromMinutes(s.StartMinute)) >= 0 &&
                startTime.CompareTo(TimeSpan.FromMinutes(s.FinishMinute)) <= 0).Count();
                if (count > 0)
                    return true;

                return false;
            }
        }
    }
}
