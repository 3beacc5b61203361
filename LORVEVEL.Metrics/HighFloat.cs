/*
 * Gives the share of unfinished activities whose calculated total float exceeds a day threshold,
 * 44 by default or set by the constructor; summaries are included, but milestones and LOE are
 * excluded. Calculate takes hours per day from the project's default calendar and scales the
 * threshold by it and by 60. It returns the flagged ids and the ratio as an
 * ActivityPercentageCalculation.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;
using UtilFs.Collections;

namespace LORVEVEL.Metrics;

public class HighFloat: IMetric
{
    private readonly ImmutableArray<Categories> categories =
        ImmutableArray.Create(Core.Categories.DCMA);

    public ImmutableArray<Categories> Categories => categories;
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsTotalFloat);
    public ImmutableArray<Column> Columns => columns;
    public Guid Id => MetricIds.HighFloat;
    public string Name => "06. High Float";

    public bool IsConfigurable => false;
    private int floatThreshold;

    public HighFloat(int floatTH)
    {
        floatThreshold = floatTH;
    }

    public HighFloat()
    {
        floatThreshold = 44;
    }

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        var schedule = currentInput.Schedule;
        // Remains 8 if the default calendar lookup throws.
        double hoursPerDay = 8;
        try
        {
            int calId = schedule.ProjectInfo.DefaultCalendarXerId.Value;
            Calendar calendar = schedule.Calendars.Where(c => c.XerId == calId).FirstOrDefault();
            hoursPerDay = calendar.ConversionFactors.HoursPerDay;
        }
        catch (Exception ex)
        {
        }

        TypedIndexArray<ActivityCalculatedFields> calculatedFields = schedule.ActivityCalculatedFields;
        // Ids are materialized here, so the filter runs once and both the flagged set and the
        // total come from this array.
        var totalFloatActivities = schedule
            .Activities
            .Where(a =>
                a.ActualFinish.IsNone
                && a.ActivityType != ActivityType.LOE
                && a.ActivityType != ActivityType.FinMilestone
                && a.ActivityType != ActivityType.ApMilestone
            )
            .Select(t => t.Id).ToImmutableArray();

        // Activities without a total float stay in the total but are never flagged; with 44 and 8
        // hours the cutoff is 21120.
        var calculatedIds = totalFloatActivities
            .Where(a => calculatedFields[a].TotalFloat.IsSome && calculatedFields[a].TotalFloat.Value > floatThreshold * hoursPerDay * 60)
            .ToImmutableArray();

        var result = totalFloatActivities.Length == 0 ? 0.00 : (double)calculatedIds.Length / (double)totalFloatActivities.Length;
        stopwatch.Stop();
        return new ActivityPercentageCalculation(result, calculatedIds, stopwatch.ElapsedMilliseconds);
    }
}
