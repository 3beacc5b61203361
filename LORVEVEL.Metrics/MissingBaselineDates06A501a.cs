/*
 * Finds the share of detailed current activities that have no usable baseline dates. Each activity
 * that is not level-of-effort or WBS summary is looked up by code in the baseline's code-to-id
 * map. It is flagged when its code is missing from the baseline, or when the matching baseline
 * activity lacks either a planned start or a planned finish.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics;

public class MissingBaselineDates06A501a : IMetric
{
    public Guid Id => MetricIds.MissingBaselineDates06A501a;
    public string Name => "06A501a Missing Baseline Dates";
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns =
        ImmutableArray.Create(Column.BaselinePlannedStart, Column.BaselinePlannedFinish);
    public ImmutableArray<Column> Columns => columns;
    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput,
        MetricSettings metricSettings)
    {
        var watch = Stopwatch.StartNew();
        var scheduleCurrent = currentInput.Schedule;
        var scheduleBaseline = baselineInput.Schedule;
        var baselineCodeDictionary = baselineInput.MappedCodeToId;
        
        var activities = scheduleCurrent.Activities;
        var baselineActivities = scheduleBaseline.Activities;
        
        // If there is not a baseline, it will fail, so it will return 0, empty.
        if (baselineActivities.Length == 0)
        {
            // With this early exit, the elapsed time is reported as 0.
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);
        }
        
        // This lazy filter is enumerated twice, once for the count and once in the loop, and both
        // passes apply the same test.
        var activitiesInSchedule = activities.Where(a =>
            a.ActivityType is not (ActivityType.LoE or ActivityType.WBSSummary));

        var scheduleActivityCount = activitiesInSchedule.ToImmutableArray().Length;
        
        
        List<int> activitiesWithoutBaselineData = new List<int>();
        foreach (var activity in activitiesInSchedule)
        {
            int activityIndexBaseline;
                
            // A code that is present in the baseline needs both planned dates; a code that is
            // absent counts as missing in every case.
            if (baselineCodeDictionary.TryGetValue(activity.Code, out activityIndexBaseline))
            {
                // If exists in the baseline. Check dates
                var activityBaseline = baselineActivities[activityIndexBaseline];

                if (activityBaseline.PlannedFinish.IsNone || activityBaseline.PlannedStart.IsNone)
                {
                    activitiesWithoutBaselineData.Add(activity.Id);
                    continue;
                }
            }
            else
            {
                // If not exists, add it to the list.
                activitiesWithoutBaselineData.Add(activity.Id);
                continue;
            }
        }


        var totalMissingActivitiesCount = activitiesWithoutBaselineData.ToImmutableArray().Length;


        // For example, 4 flagged out of 40 eligible activities gives 0.1. An empty eligible set
        // gives 0.
        var resultsPercentage = scheduleActivityCount == 0 ? 0 : (double)totalMissingActivitiesCount / (double)scheduleActivityCount;
        watch.Stop();
        return new ActivityPercentageCalculation(resultsPercentage, activitiesWithoutBaselineData.ToImmutableArray(), watch.ElapsedMilliseconds);
    }
}
