/*
 * Flags activities whose actual finish changed since the previous schedule, as a fraction of the
 * activities that already had one. Activities are matched between the two schedules by Code, not
 * by Id. Previous actual finishes of non-LOE, non-WBS activities are gathered into a dictionary
 * keyed by Code. Each current non-LOE, non-WBS activity with a matching Code is flagged if its
 * actual finish has been cleared or falls on a different calendar day. With no previous input, or
 * no previous finishes, the method returns 0 with no activities.
 */
using System.Collections.Immutable;
using System.Diagnostics;

using Primavera;

using LORVEVEL.Core;

namespace LORVEVEL.Metrics;

public class ModifiedActualFinishes06A504b : IMetric
{
    public Guid Id => MetricIds.ModifiedActualFinishes06A504b;

    public string Name => "06A504b Modified Actual Finishes";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);

    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActualFinish, Column.PreviousActualFinish);

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings)
    {
        var sw = Stopwatch.StartNew();

        var currentSchedule = currentInput.Schedule;

        // Cannot calculate something the is still oging on
        if (previousInput == null)
        {
            // Early returns report an elapsed time of 0 rather than reading the stopwatch.
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        var previousSchedule = previousInput.Schedule;

        var currentActivities = currentSchedule.Activities;
        var previousActivities = previousSchedule.Activities;

        // Invalid schedule
        if (previousActivities.Length == 0)
        {
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        // Active activities in the previous month with Actual Finish
        var previousMonthActualFinishDictionary = previousActivities
            .Where(pm => pm.ActivityType != ActivityType.LOE
                && pm.ActivityType != ActivityType.WBS
                && pm.ActualFinish.IsSome)
            .ToDictionary(p => p.Code, p => p.ActualFinish!.Value);

        // An empty dictionary would make the denominator zero, so the method stops here with 0.
        if (previousMonthActualFinishDictionary.Count == 0)
        {
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        // Active activities in the current month with a modified Actual Finish
        var result = ImmutableArray.ToImmutableArray(
            currentActivities
                .Where(a => a.ActivityType != ActivityType.LOE
                    && a.ActivityType != ActivityType.WBS
                    && previousMonthActualFinishDictionary.ContainsKey(a.Code)
                    && (a.ActualFinish.IsNone || DiffDays(previousMonthActualFinishDictionary[a.Code], a.ActualFinish.Value)))
                .Select(t => t.Id));

        var count = previousMonthActualFinishDictionary.Count;
        // The denominator is the number of previously finished activities. Example: 2 modified out
        // of 8 gives 0.25. The zero guard cannot fire here because of the earlier check.
        var percent = count == 0 ? 0 : (double)result.Length / count;

        sw.Stop();
        return new ActivityPercentageCalculation(percent, result, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Returns true when the two values fall on different calendar dates.
    /// </summary>
    private static bool DiffDays(DateTime day1, DateTime day2) =>
        day1.Date != day2.Date;
}
