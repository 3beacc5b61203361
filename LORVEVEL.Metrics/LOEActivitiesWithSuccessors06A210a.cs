using LORVEVEL.Core;
using Primavera;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

#pragma warning disable CS1591

namespace LORVEVEL.Metrics;

/// <summary>
/// Percentage of Level Of Effort (LOE) activities with at least one successor that is NOT also a LOE 
/// Activity
/// </summary>
/// <see href="https://members.ansi.org/higherlogic/ansimembers/AM/MeetingsLibrary/DocumentRedirect.aspx?ItemNumber=248067">ANSI/EIA-748-C 06A210a</see>
/// <remarks>
/// The calculation is true if the LOE activity has at least one successor activity that is not another LOE activity.
/// </remarks>
public class LOEActivitiesWithSuccessors06A210a : IMetric
{
    public Guid Id => MetricIds.LOEActivitiesWithSuccessors06A210a;
    public string Name => "06A210a LOE Activities With Successors";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Successors, Column.SuccessorActivityType);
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

        // Activity/Successor file indexes
        var schedule = currentInput.Schedule;
        var activities = schedule.Activities;
        var successors = schedule.Successors;

        // Determine Incomplete LOE
        var incompleteLOEs = from a in activities
            where a.ActualFinish.IsNone && a.ActivityType == ActivityType.LOE
            select a;

        // When there are no incomplete LOE activities, the result is an empty list and 0.
        if (incompleteLOEs.Count() == 0)
        {
            stopWatch.Stop();
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, stopWatch.ElapsedMilliseconds);
        }

        var resultActivityIDs = new List<int>();
        foreach (var activity in incompleteLOEs)
        {
            // An LOE with no successor entry is not counted, but it still stays in the
            // denominator.
            var succ = successors[activity.Id];
            if (succ != null)
            {
                // LOE activities whose successors are all LOE are skipped.
                if (succ.All(relationship => activities[relationship.SuccActId].ActivityType == ActivityType.LOE))
                    continue;
                // A set of successors that includes any other type, milestones too, is counted.
                resultActivityIDs.Add(activity.Id);
            }
        }
        
        // Result
        var result = ImmutableArray.ToImmutableArray(resultActivityIDs);
        // Example: 2 flagged out of 8 incomplete LOE activities gives 0.25.
        var measurement = result.Length == 0 
            ? 0 
            : (double)result.Length / incompleteLOEs.Count();

        stopWatch.Stop();
        return new ActivityPercentageCalculation(
            measurement,
            result,
            stopWatch.ElapsedMilliseconds);
    }
}
