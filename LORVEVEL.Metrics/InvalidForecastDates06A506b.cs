/*
 * Flags activities whose calculated start or finish lies before the data date while the matching
 * actual date is missing. It merges both results into one distinct Id list and returns it as an
 * ActivityCountCalculation with its count and elapsed time. Two separate passes over the
 * activities build the start list and the finish list. Only finish milestones and WBS summaries
 * are excluded, so start milestones, level-of-effort activities and zero-duration activities can
 * be flagged here. The stopwatch covers both passes and the merge.
 */
using LORVEVEL.Core;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;

namespace LORVEVEL.Metrics
{
    public class InvalidForecastDates06A506b : IMetric
    {
        public Guid Id => MetricIds.InvalidForecastDates06A506b;
        public string Name => "06A506b Invalid Forecast Dates";
        public ImmutableArray<Categories> Categories => categories;
        public bool IsConfigurable => false;
        public ImmutableArray<Column> Columns => ImmutableArray.Create( Column.Id, Column.Name );

        public Calculation Calculate( MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings )
        {
            var sw = Stopwatch.StartNew();

            var schedule = currentInput.Schedule;
            var activities = schedule.Activities;
            var statusDate = schedule.ProjectInfo.DataDate;
            var calculatedFields = schedule.ActivityCalculatedFields;

            var badStart = activities
                .Where(a =>
                {
                    if (a.ActivityType != ActivityType.Milestone_Finish &&
                        a.ActivityType != ActivityType.WBS_Summary )
                    {
                        // Activities with an actual start fall through to false, so only unstarted
                        // work can have a bad forecast start.
                        if (a.ActualStart.IsNone)
                        {
                            return (calculatedFields[a.Id].Start.IsSome && calculatedFields[a.Id].Start.Value < statusDate.Value);
                        }
                    }
                    return false;
                })
                .Select(t => t.Id)
                .ToImmutableArray();



            var badFinish = activities
                .Where( a =>
                {
                    if( a.ActivityType != ActivityType.Milestone_Finish &&
                        a.ActivityType != ActivityType.WBS_Summary )
                    {
                        // An activity that has started but has no actual finish is still tested on
                        // its forecast finish.
                        if( a.ActualFinish.IsNone )
                        {
                            return (calculatedFields[a.Id].Finish.IsSome && calculatedFields[a.Id].Finish.Value < statusDate.Value);
                        }
                    }
                    return false;
                })
                .Select(t=> t.Id)
                .ToImmutableArray();


            // Distinct stops an activity that fails both checks from being counted twice. For
            // example, 3 bad starts and 2 bad finishes sharing one Id give a count of 4.
            var badForecastActs = badStart.Concat(badFinish).Distinct().ToImmutableArray();

            int count = badForecastActs.Length;

            sw.Stop();
            return new ActivityCountCalculation( count, badForecastActs, sw.ElapsedMilliseconds );
        }

        /// <summary>
        /// Reports this metric under the DECM category only.
        /// </summary>
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create( Core.Categories.DECM );
    }
}
