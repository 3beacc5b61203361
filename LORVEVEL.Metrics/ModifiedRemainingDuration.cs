/*
 * Counts non-WBS, non-LOE activities whose remaining duration differs from the previous schedule
 * and returns both the count and their Ids. Previous remaining durations are keyed by Code, and
 * each current activity is compared by its Code. Activities that appear in only one schedule are
 * ignored. Without a previous input or previous activities, the method returns a count of 0.
 */
using System.Collections.Immutable;
using System.Diagnostics;

using Primavera;

using LORVEVEL.Core;

namespace LORVEVEL.Metrics;

public class ModifiedRemainingDuration : IMetric
{
    public Guid Id => MetricIds.ModifiedRemainingDuration;

    public string Name => "Modified Remaining Duration";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);

    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.RemainingDuration, Column.PreviousRemainingDuration);

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings)
    {
        // Cannot calculate something that is still ongoing
        if (previousInput == null)
        {
            return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        // Started only after the null check, so the early returns report 0 elapsed time.
        var sw = Stopwatch.StartNew();

        var currentSchedule = currentInput.Schedule;
        var previousSchedule = previousInput.Schedule;

        var currentActivities = currentSchedule.Activities;
        var previousActivities = previousSchedule.Activities;

        // Invalid schedule
        if (previousActivities.Length == 0)
        {
            return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        var activeCurrentActivities = currentActivities.Where(a =>
            a.ActivityType != ActivityType.WBS && a.ActivityType != ActivityType.LOE);

        var activePreviousActivities = previousActivities.Where(a =>
            a.ActivityType != ActivityType.WBS && a.ActivityType != ActivityType.LOE);

        // ToDictionary throws if two active previous activities share a Code. If every previous
        // activity is WBS or LOE, the dictionary is empty and nothing is flagged.
        var previousMonthDurationDictionary = activePreviousActivities
            .ToDictionary(p => p.Code, p => p.RemainingDuration);

        // Active activities in the current month with a modified Remaining Duration
        var result = ImmutableArray.ToImmutableArray(
            activeCurrentActivities
                .Where(a =>
                {
                    // Activities new in the current schedule are not counted.
                    if (!previousMonthDurationDictionary.ContainsKey(a.Code))
                        return false;
                    // Exact equality, so any change such as 5 to 4 counts, including ordinary
                    // progress.
                    if (previousMonthDurationDictionary[a.Code] == a.RemainingDuration)
                        return false;

                    return true;
                })
                .Select(t => t.Id));

        // The result is an absolute count, not a fraction. Example: 7 changed activities give 7.
        var count = result.Length;

        sw.Stop();
        return new ActivityCountCalculation(count, result, sw.ElapsedMilliseconds);
    }
}
