/*
 * Counts activities whose successor relationships differ from the previous period's schedule, and
 * returns their ids with the elapsed time. Both schedules are cut down to non-LOE,
 * non-WBS-milestone activities keyed by activity code. Each activity's successors are turned into
 * code-based tuples, so the two periods can be compared even when numeric ids differ. The local
 * ActivityChanged check runs on every current activity. The result is zero when there is no
 * previous input or when either side has nothing to compare.
 */
using LORVEVEL.Core;
using Primavera;
using System.Collections.Immutable;
using System.Diagnostics;

namespace LORVEVEL.Metrics;

/// <summary>
/// Activities that have had their successors modified since last month's schedule.
/// </summary>
public class ModifiedSuccessors : IMetric
{
    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.Successors, Column.PreviousSuccessors);

    public Guid Id => MetricIds.ModifiedSuccessors;

    public string Name => "Modified Successors";

    public ImmutableArray<Categories> Categories => categories;

    public ImmutableArray<Column> Columns => columns;

    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput? previousInput, MetricInput? baselineInput,
        MetricSettings? metricSettings)
    {
        // Without a previous period there is nothing to compare against, so the metric reports
        // zero rather than failing.
        if (previousInput == null) return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);

        var sw = Stopwatch.StartNew();

        var thisMonth = currentInput.Schedule;
        var lastMonth = previousInput.Schedule;

        var successors = thisMonth.Successors;
        var previousSuccessors = lastMonth.Successors;

        var thisActivities = thisMonth.Activities;
        var previousActivities = lastMonth.Activities;

        if (previousActivities.Length == 0)
        {
            return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        var thisMonthActivities = thisActivities.Where(a => a.ActivityType != ActivityType.LOE
                                                            && a.ActivityType != ActivityType.WbsMilestone);

        // Keys are activity codes rather than ids because codes are what match an activity across
        // the two periods; ToDictionary throws if two kept activities share a code.
        var thisMonthSuccessorDictionary = thisMonthActivities.ToDictionary(a => a.Code, a => successors[a.Id]);

        if (thisMonthSuccessorDictionary.Count == 0)
        {
            return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);
        }

        var previousMonthActivities =
            previousActivities.Where(a => a.ActivityType != ActivityType.LOE
                                          && a.ActivityType != ActivityType.WbsMilestone);

        var previousMonthSuccessorDictionary =
            previousMonthActivities.ToDictionary(a => a.Code, a => previousSuccessors[a.Id]);

        if (previousMonthSuccessorDictionary.Count == 0) return new ActivityCountCalculation(0, ImmutableArray<int>.Empty, 0);

        // MappedCodeToId is inverted so that an id maps back to its code; ToDictionary throws if
        // two codes map to the same id, and the later indexer lookups throw if a successor id is
        // not mapped.
        var previousIdToCodeDictionary = previousInput.MappedCodeToId.ToDictionary(itm => itm.Value, itm => itm.Key);
        var thisIdToCodeDictionary = currentInput.MappedCodeToId.ToDictionary(itm => itm.Value, itm => itm.Key);

        bool ActivityChanged(Activity a)
        {
            // An activity with no entry in last period's dictionary is new, so it is counted as
            // changed.
            if (!previousMonthSuccessorDictionary.TryGetValue(a.Code, out var previousSuccessors))
            {
                return true;
            }

            var currentSuccessors = thisMonthSuccessorDictionary[a.Code];

            // A different number of relationships counts as a change straight away, without
            // building any sets; equal counts fall through to the tuple comparison.
            if (currentSuccessors.Length != previousSuccessors.Length)
            {
                return true;
            }

            // Relationships are compared as (successor code, type, lag) tuples, so a change in
            // any of the three counts, while pure Id renumbering does not.
            var previousValues = previousSuccessors.Select(rel => (
                SuccCode: previousIdToCodeDictionary[rel.SuccActId],
                RelType: rel.RelType,
                rel.Lag)).ToHashSet();

            var thisValues = currentSuccessors.Select(rel => (
                SuccCode: thisIdToCodeDictionary[rel.SuccActId],
                RelType: rel.RelType,
                rel.Lag)).ToHashSet();

            // With equal counts, any current tuple missing from the previous set marks a change;
            // for example, a successor still at code B but switched from FS to SS gives a tuple
            // that last period did not have.
            foreach (var value in thisValues)
            {
                if (!previousValues.TryGetValue(value, out _))
                {
                    return true;
                }
            }

            return false;
        }


        var results = thisMonthActivities.Where(ActivityChanged).Select(t => t.Id).ToImmutableArray();
        var count = results.Length;
        sw.Stop();
        return new ActivityCountCalculation(count, results, sw.ElapsedMilliseconds);
    }
}
