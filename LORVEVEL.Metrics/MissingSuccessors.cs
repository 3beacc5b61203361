/*
 * Flags open activities that have no successor relationships and reports them as a fraction of all
 * open activities. Calculate walks the current schedule once. The local EvaluateActivity picks the
 * flagged activities, and a separate test counts the denominator. Both tests skip activities with
 * an actual finish and activities of type LOE or WBS, so every flagged activity is also counted as
 * open. The previous input, the baseline input and the settings are not read.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using Primavera;
using LORVEVEL.Core;

namespace LORVEVEL.Metrics;

public class MissingSuccessors : IMetric
{
    public Guid Id => MetricIds.MissingSuccessors;

    public string Name => "Missing Successors";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);

    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Successors);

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
        // Captured by EvaluateActivity, which looks each activity up here by its Id.
        var successors = currentSchedule.Successors;

        var activities = currentSchedule.Activities;
        var activitiesWithoutSuccessors = new List<int>();

        var openActivityCount = 0;

        foreach (var activity in activities)
        {
            if (EvaluateActivity(activity))
                activitiesWithoutSuccessors.Add(activity.Id);

            // Uses the same exclusions as EvaluateActivity, so the result can never exceed the
            // denominator and the ratio stays between 0 and 1.
            if (activity.ActualFinish.IsNone
                && activity.ActivityType != ActivityType.LOE
                && activity.ActivityType != ActivityType.WBS)
            {
                openActivityCount += 1;
            }
        }

        var result = ImmutableArray.ToImmutableArray(activitiesWithoutSuccessors);

        // Example: 3 flagged out of 12 open activities gives 0.25, a fraction rather than a
        // percentage. With no open activities it returns 0 instead of dividing by zero.
        var percent = openActivityCount == 0 ? 0 : (double)result.Length / openActivityCount;

        sw.Stop();
        return new ActivityPercentageCalculation(percent, result, sw.ElapsedMilliseconds);

        bool EvaluateActivity(Activity activity)
        {
            // Can only be missing successors if there are no Actual Finish
            if (activity.ActualFinish.IsSome) return false;

            // Can only be missing successor if not a LOE/WBS
            if (activity.ActivityType == ActivityType.LOE
                || activity.ActivityType == ActivityType.WBS)
                return false;

            // Only an empty successor list counts as missing.
            var numberOfSuccesors = successors[activity.Id].Length;

            return numberOfSuccesors == 0;
        }
    }
}
