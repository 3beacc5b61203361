/*
 * Counts activities that have an actual start but no actual finish, leaving out WBS summaries and
 * LOE activities. It returns that count with the matching activity ids and the elapsed
 * milliseconds. Only the current schedule is read; the previous and baseline inputs and the
 * settings are not used.
 */
using LORVEVEL.Core;
using Primavera;
using System;
using System.Collections.Immutable;
using System.Linq;

#pragma warning disable CS1591

namespace LORVEVEL.Metrics;

/// <summary>
/// In-Progress Information.
/// Retrieve the number of in-progress activities in the current update.
/// </summary>
public class InProgressActivityCount : IMetric
{
    public Guid Id => MetricIds.InProgressActivityCount;
    public string Name => "In-Progress Activity Count";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActualStart);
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

        // Retrieve In-Progress Activities
        var result = ImmutableArray.ToImmutableArray(
            from a in currentInput.Schedule.Activities
                where a.ActivityType != ActivityType.WBS
                      && a.ActivityType != ActivityType.LOE
                      && a.ActualFinish.IsNone
                      && a.ActualStart.IsSome
                select a.Id);

        // The count equals the number of ids returned, since both come from the same array; a
        // schedule with no started, unfinished activities gives 0.
        var count = result.Length;

        stopWatch.Stop();
        return new ActivityCountCalculation(
            count,
            result,
            stopWatch.ElapsedMilliseconds);
    }
}
