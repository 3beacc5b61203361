/*
 * Flags activities whose actual start changed since the previous schedule, as a fraction of the
 * activities that already had one. It follows the same path as the actual-finish metric.
 * Activities are matched by Code, a cleared or date-shifted actual start is flagged, and without a
 * previous input or previous starts the method returns 0. Unlike that metric, it excludes only WBS
 * activities, so LOE activities are included in both the numerator and the denominator.
 */
using System.Collections.Immutable;
using System.Diagnostics;

using Primavera;

using LORVEVEL.Core;

namespace LORVEVEL.Metrics;

public class ModifiedActualStarts06A504a : IMetric
{
    public Guid Id => MetricIds.ModifiedActualStarts06A504a;

    public string Name => "06A504a Modified Actual Starts";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);

    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActualStart, Column.PreviousActualStart);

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

        // Active activities in the previous month with Actual Start
        var previousMonthActualStartDictionary = previousActivities
            .Where(pm => pm.ActivityType != ActivityType.WBS &&
                pm.ActualStart.IsSome)
            .ToDictionary(p => p.Code, p => p.ActualStart!.Value);

        if (previousMonthActualStartDictionary.Count == 0)
        {
            return new ActivityPercentageCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        // Active activities in the current month with a modified Actual Start
        var result = ImmutableArray.ToImmutableArray(
            currentActivities
                .Where(a => a.ActivityType != ActivityType.WBS &&
                    previousMonthActualStartDictionary.ContainsKey(a.Code) &&
                    (a.ActualStart.IsNone || DiffDays(previousMonthActualStartDictionary[a.Code], a.ActualStart.Value)))
                .Select(t => t.Id));

        var count = previousMonthActualStartDictionary.Count;
        // Example: 3 modified out of 10 previously started activities gives 0.3. The count is
        // never zero here because of the earlier check.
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
