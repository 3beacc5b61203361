/*
 * Counts all activities, whatever their status or type, whose remaining or original duration is
 * not a whole multiple of 60, and returns the ids.
 */
using LORVEVEL.Core;
using System;
using System.Collections.Immutable;
using Primavera;
using System.Diagnostics;
using System.Linq;
using Microsoft.FSharp.Core;
namespace LORVEVEL.Metrics;

public class FractionalDurations : IMetric
{
    public Guid Id => MetricIds.FractionalDurations;

    public string Name => "Fractional Durations";

    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.OriginalDuration, Column.RemainingDuration);
    public ImmutableArray<Column> Columns => columns;


    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();

        // A duration of 90 leaves 30 and is flagged, while 120 leaves 0 and is not. Because C#
        // remainder keeps the sign of the dividend, a negative duration gives a result of zero or
        // below and is never flagged.
        var activitiesWithFractionalDurations = currentInput.Schedule.Activities
            .Where(a => a.RemainingDuration % 60 > 0 || a.OriginalDuration % 60 > 0)
            .Select(a => a.Id).ToImmutableArray();
        
        var resultCount = activitiesWithFractionalDurations.Length;

        stopwatch.Stop();
        return new ActivityCountCalculation(resultCount, activitiesWithFractionalDurations, stopwatch.ElapsedMilliseconds);
    }

}
