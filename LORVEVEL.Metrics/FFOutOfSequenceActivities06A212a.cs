/*
 * Flags open activities, meaning not finished and not LOE, that have a successor linked
 * finish-to-finish which finishes earlier than they do. The link type comes from the helper, and
 * the successor's actual finish is used before its calculated one. The predecessor side always
 * uses its calculated finish.
 */
using LORVEVEL.Core;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Primavera;
using System.Diagnostics;
using Microsoft.FSharp.Core;
namespace LORVEVEL.Metrics;

public class FFOutOfSequenceActivities06A212a : IMetric
{
    public Guid Id => MetricIds.FFOutOfSequenceActivities06A212a;

    public string Name => "06A212a FF Out of Sequence Activities";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.DECM);
    /// <summary>
    /// Columns are shown alongside the flagged activities in the result.
    /// </summary>
    public readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsFinish, Column.ActualStart, Column.OriginalDuration);

    public ImmutableArray<Categories> Categories => categories;

    public ImmutableArray<Column> Columns => columns;


    /// <summary>
    /// Not configurable, so completed activities are always excluded here, whatever the settings
    /// say.
    /// </summary>
    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();

        var schedule = currentInput.Schedule;
        var activitiesDictionary = schedule.Activities;
        var activityCalculatedFields = schedule.ActivityCalculatedFields;

        var successors = schedule.Successors;

        var FFOutOfSequenceList = new List<int>();

        foreach (var activity in activitiesDictionary)
        {

            // A single test excludes both finished and LOE activities; WBS activities are still
            // checked.
            if (!activity.ActualFinish.IsSome && activity.ActivityType != ActivityType.LOE)
            {
                var activitySuccessors = successors[activity.Id];
                // A null successor entry means there are no links to test.
                if (activitySuccessors != null)
                {
                    var predecessorType = activity.ActivityType;
                    foreach (var successor in activitySuccessors)
                    {
                        var actSucessor = activitiesDictionary[successor.SuccActId];
                        var successorType = actSucessor.ActivityType;

                        var correctRelType = Helper.GetCorrectRelationshipType(predecessorType, successorType, successor.RelType);
                        // Only links the helper classifies as FF are compared; other types are
                        // ignored.
                        if(correctRelType == RelationshipType.FF)
                        {
                            // The predecessor's calculated finish must be present, because its
                            // Value is read in the comparison below.
                            if (!activityCalculatedFields[successor.PredActId].Finish.IsNone)
                            {
                                // Successors with neither an actual nor a calculated finish are
                                // skipped.
                                if (actSucessor.ActualFinish.IsNone && activityCalculatedFields[actSucessor.Id].Finish.IsNone)
                                    continue;

                                // The actual finish takes priority, so a successor that really
                                // finished early is judged by that date.
                                var sucessorFinishDate = actSucessor.ActualFinish.IsNone ? activityCalculatedFields[actSucessor.Id].Finish.Value : actSucessor.ActualFinish.Value;
                                // Strictly earlier only: a successor finishing on the same date is
                                // in sequence.
                                if (sucessorFinishDate.CompareTo((activityCalculatedFields[successor.PredActId].Finish.Value)) < 0)
                                    FFOutOfSequenceList.Add(activity.Id);
                            }
                        }
                    }
                }
            }
        }
        
        // Ids may repeat, once per offending successor link, and the count includes the repeats.
        var result = FFOutOfSequenceList.ToImmutableArray();
        var resultCount = result.Length;

        stopwatch.Stop();
        return new ActivityCountCalculation(resultCount, result, stopwatch.ElapsedMilliseconds);
    }
}
