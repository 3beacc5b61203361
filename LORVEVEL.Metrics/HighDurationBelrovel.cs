/*
 * Gives the share of open, non-summary, non-milestone, non-LOE activities whose original duration
 * exceeds a day threshold taken from the HighDuration setting. Calculate converts that threshold
 * with the default calendar's hours per day. It returns the flagged ids and their fraction as an
 * ActivityPercentageCalculation.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics;

public class HighDurationBelrovel: IMetric
{
    private readonly ImmutableArray<Categories> categories =
        ImmutableArray.Create(Core.Categories.Belrovel);

    public ImmutableArray<Categories> Categories => categories;
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.OriginalDuration);
    public ImmutableArray<Column> Columns => columns;
    public Guid Id => MetricIds.HighDurationBelrovel;
    public string Name => "High Duration";
    public bool IsConfigurable => true;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings)
    {
        var durationTh = metricSettings.TryGetIntParameterValue(Id, "HighDuration");
        // A setting value of 0 is replaced by 44, so a threshold of 0 cannot be configured.
        int durationThreshold = durationTh == 0 ? 44 : durationTh;

        var stopwatch = Stopwatch.StartNew();
        var schedule = currentInput.Schedule;
        // Kept at 8 when the calendar lookup throws, because the catch discards the exception.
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

        var openActivities = schedule
            .Activities
            .Where(a =>
                a.ActualFinish.IsNone
                && a.ActivityType != ActivityType.SummaryLevel
                && a.ActivityType != ActivityType.FinMilestone
                && a.ActivityType != ActivityType.ApMilestone
                && a.ActivityType != ActivityType.LOE
            );

        var calculatedIds = openActivities
            .Where(a => a.OriginalDuration > durationThreshold * hoursPerDay * 60)
            .Select(t => t.Id).ToImmutableArray();

        var totalAct = openActivities.ToImmutableArray().Length;

        // For example, threshold 10 with 7.5 hours per day flags durations above 4500; 4 of 16
        // open activities flagged gives 0.25.
        var result = totalAct == 0 ? 0.00 : (double)calculatedIds.Length / (double)totalAct;
        stopwatch.Stop();
        return new ActivityPercentageCalculation(result, calculatedIds, stopwatch.ElapsedMilliseconds);
    }
}
