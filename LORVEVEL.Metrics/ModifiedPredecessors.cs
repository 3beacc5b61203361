/*
 * Counts active activities whose predecessor relationships differ from the previous schedule.
 * Predecessor lists are keyed by Code in both schedules. Each relationship's predecessor Id is
 * translated back to a Code through the inverted MappedCodeToId of its own input, so relationships
 * can be compared across schedules whose Ids differ. Each relationship is compared as a (code,
 * relationship type, lag) tuple. An activity is flagged if it is new, if its predecessor count
 * changed, or if any current tuple is missing from the previous ones.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using Primavera;
using LORVEVEL.Core;
using UtilFs.Collections;

namespace LORVEVEL.Metrics;

public class ModifiedPredecessors : IMetric
{
    public Guid Id => MetricIds.ModifiedPredecessors;

    public string Name => "Modified Predecessors";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);

    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Predecessors, Column.PreviousPredecessors);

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
            // Early returns report an elapsed time of 0, since the stopwatch is not yet started.
            return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        var sw = Stopwatch.StartNew();

        var currentSchedule = currentInput.Schedule;
        var previousSchedule = previousInput.Schedule;

        var predecessors = currentSchedule.Predecessors;
        var previousPredecessors = previousSchedule.Predecessors;

        var currentActivities = currentSchedule.Activities;
        var previousActivities = previousSchedule.Activities;

        // Invalid schedule
        if (previousActivities.Length == 0)
        {
            return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        var activeCurrentActivities = currentActivities
            .Where(a => a.ActivityType != ActivityType.WBS &&
                a.ActivityType != ActivityType.LOE);

        // The Where above is lazy and is enumerated again below. ToDictionary throws if two active
        // activities share a Code.
        var thisMonthPredecessorDictionary = activeCurrentActivities
            .ToDictionary(a => a.Code, a => predecessors[a.Id]);
        // With no active current activities there is nothing to compare, so the method returns 0.
        if (thisMonthPredecessorDictionary.Count == 0)
        {
            return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        var activePreviousActivities = previousActivities
            .Where(a => a.ActivityType != ActivityType.WBS &&
                a.ActivityType != ActivityType.LOE);

        var previousMonthPredecessorDictionary = activePreviousActivities
            .ToDictionary(a => a.Code, a => previousPredecessors[a.Id]);
        // An empty previous set would flag every current activity as new, so the method returns 0
        // instead.
        if (previousMonthPredecessorDictionary.Count == 0)
        {
            return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        // Inverts Code to Id into Id to Code. This needs the Ids to be unique, otherwise
        // ToDictionary throws.
        var previousIdToCodeDictionary = previousInput.MappedCodeToId
            .ToDictionary(itm => itm.Value, itm => itm.Key);

        var thisIdToCodeDictionary = currentInput.MappedCodeToId
            .ToDictionary(itm => itm.Value, itm => itm.Key);

        // Active activities in the current month with modified Predecessors
        var result = ImmutableArray.ToImmutableArray(
            activeCurrentActivities
                .Where(a =>
                {
                    // Unlike the duration metrics, an activity absent from the previous schedule
                    // counts as modified.
                    if (!previousMonthPredecessorDictionary.TryGetValue(a.Code, out var previousPreds))
                        return true;

                    // Always present, because this dictionary was built from the same active
                    // activities.
                    var currentPreds = thisMonthPredecessorDictionary[a.Code];

                    // Quick count check
                    if (currentPreds.Length != previousPreds.Length)
                        return true;

                    // Build comparison keys including relationship type and lag
                    var previousKeys = previousPreds.Select(rel =>
                        (PredCode: previousIdToCodeDictionary[rel.PredActId], rel.RelType, rel.Lag)).ToHashSet();

                    var currentKeys = currentPreds.Select(rel =>
                        (PredCode: thisIdToCodeDictionary[rel.PredActId], rel.RelType, rel.Lag)).ToHashSet();

                    // Counts are equal at this point, so checking one direction is enough when the
                    // tuples are distinct. Example: previous {(A, FS, 0), (B, SS, 0)} and current
                    // {(A, FS, 0), (C, SS, 0)} finds C missing and flags the activity.
                    foreach (var key in currentKeys)
                    {
                        if (!previousKeys.TryGetValue(key, out _))
                            return true;
                    }

                    return false;
                })
                .Select(t => t.Id));

        // The result is an absolute count of changed activities, not a fraction.
        var count = result.Length;

        sw.Stop();
        return new ActivityCountCalculation(count, result, sw.ElapsedMilliseconds);
    }
}
