/*
 * Measures the share of unfinished activities, excluding LOE, milestone and independent types,
 * whose total float exceeds a working-day threshold. The threshold is read from the metric
 * settings, with 0 falling back to 44 days, and is converted to minutes using the hours per day of
 * the schedule's default calendar. The matching activity ids and their ratio to all unfinished
 * candidates are returned with the elapsed milliseconds.
 */
using LORVEVEL.Core;
using Primavera;
using System;
using System.Collections.Immutable;
using System.Linq;
using UtilFs.Collections;

#pragma warning disable CS1591

namespace LORVEVEL.Metrics;

/// <summary>
/// Activities with greater than 44 working days of total float.
/// </summary>
/// <remarks>
/// I threshold configurable is the total float value.
/// </remarks>
public class HighFloatBelrovel : IMetric
{
    public Guid Id => MetricIds.HighFloatBelrovel;
    public string Name => "High Float";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    public ImmutableArray<Categories> Categories => categories;
    
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsTotalFloat);
    public ImmutableArray<Column> Columns => columns;
    
    public bool IsConfigurable => true;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput previousInput,
        MetricInput baselineInput,
        MetricSettings metricSettings
    )
    {
        // Defaults values
        int floatThreshold = metricSettings.TryGetIntParameterValue(Id, "HighFloat") == 0
            ? 44
            : metricSettings.TryGetIntParameterValue(Id, "HighFloat"); // Working days
        
        System.Diagnostics.Stopwatch stopWatch = System.Diagnostics.Stopwatch.StartNew();

        var schedule = currentInput.Schedule;

        // Kept when the default calendar id is missing or no calendar matches it, because any
        // exception raised in the lookup below is caught and this value stays unchanged.
        var hoursPerDay = 8.0;
        try
        {
            var calId = schedule.ProjectInfo.DefaultCalendarXerId.Value;
            var cal = schedule.Calendars
                .Where(c => c.XerId == calId)
                .FirstOrDefault();
            hoursPerDay = cal.ConversionFactors.HoursPerDay;
        }
        catch (Exception e) { }

        // Indexed by activity id, so calculatedFields[a] below reads the float of the same
        // activity the candidate id names.
        TypedIndexArray<ActivityCalculatedFields> calculatedFields = schedule.ActivityCalculatedFields;
        
        var incompleteActivityIDs = ImmutableArray.ToImmutableArray(
            from a in schedule.Activities
            where a.ActualFinish.IsNone
                  && a.ActivityType != ActivityType.LOE
                  && a.ActivityType != ActivityType.Milestone
                  && a.ActivityType != ActivityType.Independent
            select a.Id);
        
        // Calculate Total Float threshold in minutes
        var floatThresholdMinutes = floatThreshold * hoursPerDay * 60;

        // Results
        var resultActivityIDs = ImmutableArray.ToImmutableArray(
            incompleteActivityIDs.Where(a => calculatedFields[a].TotalFloat.IsSome
                                             && calculatedFields[a].TotalFloat.Value > floatThresholdMinutes));
        // Activities without a total float stay in the denominator but never match. With the
        // defaults, float must exceed 44 × 8 × 60 = 21120 minutes; 5 matches among 50 candidates
        // give 0.1, and no candidates give 0 rather than a division by zero.
        var measurement =
            incompleteActivityIDs.Length == 0
                ? 0
                : (double)resultActivityIDs.Length / incompleteActivityIDs.Length;

        stopWatch.Stop();
        return new ActivityPercentageCalculation(
            measurement,
            resultActivityIDs,
            stopWatch.ElapsedMilliseconds);
    }
}
