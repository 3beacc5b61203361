using LORVEVEL.Core;
using Primavera;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using UtilFs.Collections;

#pragma warning disable CS1591

namespace LORVEVEL.Metrics;

/// <summary>
/// Percentage of incomplete critical activities.
///
/// Determine a positive total float to indicate a critical activity. Avoid using the TotalFloat <= 0 check.
///	Note: in Primavera, if Critical Path is set to total float less than or equal to zero and the Total Float Threshold
///  is a small number, for example, 1 hour, then activities with total float less than or equal to 1 hour are flagged
///  as critical activities causing this SG4 metric a small false positive percentage.
/// </summary>
public class IncompleteCriticalActivities : IMetric
{
    public Guid Id => MetricIds.IncompleteCriticalActivities;
    public string Name => "Incomplete Critical Activities";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsTotalFloat);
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
        TypedIndexArray<Activity> activities = schedule.Activities;
        TypedIndexArray<ActivityCalculatedFields> calculatedFields = schedule.ActivityCalculatedFields;
        // Activities with no computed total float are dropped here, so both the critical count and
        // the denominator only cover activities that have a float value.
        var incompleteActivities = 
            from a in activities
            where
                a.ActualFinish.IsNone
                && a.ActivityType != ActivityType.WBS
                && a.ActivityType != ActivityType.LOE
                && calculatedFields[a.Id].TotalFloat.IsSome
            select a;
        
        var incompleteActivityArray = incompleteActivities.ToImmutableArray();
        var incompleteActivityCount = incompleteActivityArray.Length;

        // Final return
        int thresholdValue;
        List<int> criticalActivityIDs;

        // The project's critical path setting picks the test: when it reads as a total float limit
        // in minutes, that limit is used; otherwise longest-path membership decides.
        if (LanguageInterop.IsTotalFloatMinutesAtMost(schedule.ProjectInfo.CriticalPathType,
            out thresholdValue))
        {
            // Total Float <= Value
            criticalActivityIDs = incompleteActivityArray
                .Where(a => calculatedFields[a.Id].TotalFloat.Value <= thresholdValue)
                .Select(a => a.Id).ToList();
        }
        else
        {
            // Longest Path
            criticalActivityIDs = incompleteActivityArray
                .Where(a => calculatedFields[a.Id].IsOnLongestPath.IsValueSome && calculatedFields[a.Id].IsOnLongestPath.Value)
                .Select(a => a.Id).ToList();
        }
        
        // This early return leaves the stopwatch running; the elapsed value is read while it is
        // still going.
        if (criticalActivityIDs.Count == 0)
        {
            // Empty
            return new ActivityPercentageCalculation(
                0,
                ImmutableArray.ToImmutableArray(Enumerable.Empty<int>()),
                stopWatch.ElapsedMilliseconds);
        }
        else
        {
            // Result
            var result = ImmutableArray.ToImmutableArray(criticalActivityIDs);
            // Example: 5 critical out of 40 incomplete activities with float gives 0.125.
            var measurement = incompleteActivityCount == 0
                ? 0
                : (double)result.Length / incompleteActivityCount;

            stopWatch.Stop();
            return new ActivityPercentageCalculation(
                measurement,
                result,
                stopWatch.ElapsedMilliseconds);
        }
    }
}
