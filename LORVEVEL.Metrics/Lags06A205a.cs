using LORVEVEL.Core;
using Primavera;
using System;
using System.Collections.Immutable;
using System.Linq;

#pragma warning disable CS1591

namespace LORVEVEL.Metrics;

/// <summary>
/// 06A205a Schedule Continuity
/// </summary>
/// <see href="https://members.ansi.org/higherlogic/ansimembers/AM/MeetingsLibrary/DocumentRedirect.aspx?ItemNumber=248067">ANSI/EIA-748-C 06A205a</see>
/// <remarks>
/// Positive lag does not impact the ability to calculate the critical path.
///
/// This calculation returns the percentage of incomplete activities, summaries and Level of Effort excluded, that
/// have a predecessor relationship with positive lag.
/// </remarks>
public class Lags06A205a : IMetric
{
    public Guid Id =>  MetricIds.Lags06A205a;
    public string Name => "06A205a Lags";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Predecessors);
    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput previousInput,
        MetricInput baselineInput,
        MetricSettings metricSettings
    )
    {
        // Stopwatch          
        System.Diagnostics.Stopwatch stopWatch = System.Diagnostics.Stopwatch.StartNew();

        var schedule = currentInput.Schedule;

        // Retrieve Incomplete Activities
        var incompleteActivityIDs = ImmutableArray.ToImmutableArray(
            from a in schedule.Activities
            where
                a.ActualFinish.IsNone
                && a.ActivityType != ActivityType.WBS
                && a.ActivityType != ActivityType.LOE
            select a.Id);

        // Determine whether or not schedule has relationships with lag
        var result = ImmutableArray.ToImmutableArray(
            (from x in schedule.Predecessors
                where x.Any(p => p.Lag > 0)
                select x.First().SuccActId).ToList()
            .Intersect(incompleteActivityIDs));

        // Calculate lag relationship percentage
        var measurement = incompleteActivityIDs.Length == 0
            ? 0
            : (double)result.Length / incompleteActivityIDs.Length;

        stopWatch.Stop();
        return new ActivityPercentageCalculation(measurement, result, stopWatch.ElapsedMilliseconds);
    }
}
