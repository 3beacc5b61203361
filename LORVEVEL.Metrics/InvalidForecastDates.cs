/*
 * Counts the activities in the current schedule that are not finished and whose calculated
 * forecast start or finish falls before the project's data date. It returns their Ids, the count
 * and the elapsed milliseconds. Only currentInput is read; the previous, baseline and settings
 * arguments are ignored. A single filter pass over the activities first drops the excluded kinds
 * and then tests the two forecast conditions.
 */
using LORVEVEL.Core;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;

namespace LORVEVEL.Metrics
{
    public class InvalidForecastDates : IMetric
    {
        public Guid Id => MetricIds.InvalidForecastDates;
        public string Name => "09. Invalid Forecast Dates";
        public ImmutableArray<Categories> Categories => categories;
        public bool IsConfigurable => false;
        public ImmutableArray<Column> Columns => ImmutableArray.Create( Column.Id, Column.Name );

        public Calculation Calculate( MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings )
        {
            var sw = Stopwatch.StartNew();

            var schedule = currentInput.Schedule;
            var activities = schedule.Activities;
            var calculatedFields = schedule.ActivityCalculatedFields;
            var statusDate = schedule.ProjectInfo.DataDate;

            //INVALID FORECAST

            var badForecastActs = activities
                .Where( activity =>
                {
                    //VALID CHECKS

                    if( activity.ActualFinish.IsSome )
                        return false;

                    // Finish and start milestones, WBS summaries, level-of-effort activities and
                    // activities with an original duration of zero are never flagged.
                    if(( activity.ActivityType == ActivityType.Milestone_Finish ) ||
                       ( activity.ActivityType == ActivityType.Milestone_Start ) ||
                       ( activity.ActivityType == ActivityType.WBS_Summary ) ||
                       ( activity.ActivityType == ActivityType.Level_Of_Effort ) ||
                       ( activity.OriginalDuration == 0 ))
                        return false;

                    //INVALID CHECKS
                    var fields = calculatedFields[activity.Id];
                    // A late forecast start counts only while the activity has no actual start.
                    // For example, an unstarted activity forecast to start on day 5 against a data
                    // date of day 10 is flagged. A forecast finish before the data date is flagged
                    // whether or not the activity has started. statusDate.Value assumes DataDate
                    // is Some.
                    if(( activity.ActualStart.IsNone && fields.Start.IsSome && fields.Start.Value < statusDate.Value ) ||
                       ( fields.Finish.IsSome && fields.Finish.Value < statusDate.Value ))
                        return true;

                    return false;
                })
                .Select(t => t.Id)
                .ToImmutableArray();

            var count = badForecastActs.Length;

            sw.Stop();
            return new ActivityCountCalculation( count, badForecastActs, sw.ElapsedMilliseconds );
        }

        /// <summary>
        /// Reports this metric under the DCMA category only.
        /// </summary>
        private readonly ImmutableArray<Categories> categories = ImmutableArray.Create( Core.Categories.DCMA );
    }
}
