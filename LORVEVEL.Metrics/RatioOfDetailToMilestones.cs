/*
 * Computes how many detail activities there are for each start or finish milestone in the current
 * schedule, and returns the ratio, the milestone ids and the elapsed time.
 */
using LORVEVEL.Core;
using Primavera;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

/// <summary>
/// The ratio of detail activities to milestones
/// </summary>
public class RatioOfDetailToMilestones : IMetric
{
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray<Column>.Empty;

    public Guid Id => MetricIds.RatioOfDetailToMilestones;

    public string Name => "Ratio of Detail Activities to Milestones";

    public ImmutableArray<Categories> Categories => categories;
    public ImmutableArray<Column> Columns => columns;
    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput? previousInput, MetricInput? baselineInput,
        MetricSettings? metricSettings)
    {
        var sw = Stopwatch.StartNew();

        var activities = currentInput.Schedule.Activities;

        var milestones = activities.Where(a => a.ActivityType == ActivityType.FinishMilestone
                                               || a.ActivityType == ActivityType.StartMilestone)
            .Select(t => t.Id).ToImmutableArray();

        // Detail activities are all activities other than the three milestone types, so LOE
        // activities are included.
        var detailActivities =
            activities.Where(a => a.ActivityType != ActivityType.WbsMilestone
                                  && a.ActivityType != ActivityType.StartMilestone
                                  && a.ActivityType != ActivityType.FinishMilestone)
                .Select(t => t.Id).ToImmutableArray();

        // For example, 40 detail activities and 8 milestones give 5.0; with no milestones the
        // ratio is 0 instead of a division by zero.
        var ratio = milestones.Length == 0 ? 0.0 : (double)detailActivities.Length / milestones.Length;
        sw.Stop();
        // The id list returned holds the milestones, not the detail activities.
        return new ActivityDoubleCalculation(ratio, milestones, sw.ElapsedMilliseconds);
    }
}
