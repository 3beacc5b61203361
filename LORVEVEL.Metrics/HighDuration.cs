/*
 * Gives the share of open, non-summary, non-milestone, non-LOE activities whose original duration
 * exceeds a day threshold, 44 by default or the value passed to the constructor. Calculate reads
 * hours per day from the project's default calendar and converts the threshold with it. It returns
 * the flagged ids with the ratio as an ActivityPercentageCalculation.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics;

public class HighDuration: IMetric
{
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
    public ImmutableArray<Categories> Categories => categories;
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.OriginalDuration);
    public ImmutableArray<Column> Columns => columns;
    public Guid Id => MetricIds.HighDuration;
    public string Name => "08. High Duration";
    public bool IsConfigurable => false;
    /// <summary>
    /// Set once by a constructor and read by Calculate; metric settings are not consulted.
    /// </summary>
    private int durationThreshold;

    public HighDuration(int durationTH)
    {
        durationThreshold = durationTH;
    }

    public HighDuration()
    {
        durationThreshold = 44;
    }

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        var schedule = currentInput.Schedule;
        // Used unchanged when any step of the default calendar lookup throws, since the catch
        // leaves it as is.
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

        // The threshold is multiplied by hours per day and by 60 to match OriginalDuration's
        // scale; with 44 and 8 hours, durations above 21120 are flagged.
        var calculatedIds = openActivities
            .Where(a => a.OriginalDuration > durationThreshold * hoursPerDay * 60)
            .Select(t => t.Id).ToImmutableArray();

        var totalAct = openActivities.ToImmutableArray().Length;

        var result = totalAct == 0 ? 0.00 : (double)calculatedIds.Length / (double)totalAct;
        stopwatch.Stop();
        return new ActivityPercentageCalculation(result, calculatedIds, stopwatch.ElapsedMilliseconds);
    }
}
