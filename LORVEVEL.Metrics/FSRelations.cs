/*
 * Measures what share of relationships into open, non-summary, non-milestone, non-LOE activities
 * are finish-to-start. It also lists the activities that have at least one predecessor link of
 * another type. The filtered activities feed both the id set that restricts link counting and the
 * list of flagged ids, and the ratio is returned as an ActivityPercentageCalculation.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LORVEVEL.Core;
using Primavera;

namespace LORVEVEL.Metrics;

public class FSRelations: IMetric
{
    public Guid Id => MetricIds.FSRelations;
    public string Name => "04. Relationship Types";
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DCMA);
    public ImmutableArray<Categories> Categories => categories;
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Predecessors);
    public ImmutableArray<Column> Columns => columns;
    public bool IsConfigurable => false;

    public Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        var activitiesToCheck = currentInput
            .Schedule
            .Activities
            .Where(a =>
                a.ActualFinish.IsNone
                && a.ActivityType != ActivityType.SummaryLevel
                && a.ActivityType != ActivityType.FinMilestone
                && a.ActivityType != ActivityType.ApMilestone
                && a.ActivityType != ActivityType.LOE
            );

        // The set limits counting to links whose successor passed the filter, so links into
        // finished activities, milestones, summaries and LOE are ignored.
        var activityIdsToCheck = activitiesToCheck
            .Select(t => t.Id)
            .ToHashSet();

        // Flagged ids mark activities with any non-FS predecessor link, while the result measures
        // the FS share, so the two move in opposite directions.
        var calculatedIds = activitiesToCheck
            .Where(activity => 
                currentInput
                    .Schedule
                    .Predecessors[activity.Id]
                    .Any(p => p.RelType != RelationshipType.FS)
                )
            .Select(x=> x.Id).ToImmutableArray();

        var fsLinkCount =
            currentInput.Schedule.Predecessors.Sum(pList =>
                pList.Where(p => p.RelType == RelationshipType.FS && activityIdsToCheck.Contains(p.SuccActId))
                    .Count());
            
        var totalLinkCount =
            currentInput.Schedule.Predecessors.Sum(pList => pList.Where(p => activityIdsToCheck.Contains(p.SuccActId)).Count());

        // For example, 8 FS links among 10 counted gives 0.8; with no counted links the result is
        // 0.
        var result = totalLinkCount == 0 ? 0.00 : (double)fsLinkCount / (double)totalLinkCount;
        stopwatch.Stop();
        return new ActivityPercentageCalculation(result, calculatedIds, stopwatch.ElapsedMilliseconds);
    }
}
