/*
 * Flags activities whose finish-to-finish successors finish before they do. For each activity that
 * is not LOE, each successor link is classified with the helper. For a link judged FF, the
 * successor's finish (its actual finish if it has one, otherwise its calculated finish) is
 * compared with the predecessor's calculated finish. A setting decides whether completed
 * activities are checked.
 */
using LORVEVEL.Core;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Primavera;
using System.Diagnostics;
using Microsoft.FSharp.Core;
namespace LORVEVEL.Metrics;

public class FFOutOfSequence : IMetric
{
    public Guid Id => MetricIds.FFOutOfSequence;

    public string Name => "FF Out of Sequence Activities";

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);

    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.CalculatedFieldsFinish, Column.Successors, Column.SuccessorCalculatedFieldsFinish);

    public ImmutableArray<Column> Columns => columns;

    /// <summary>
    /// Configurable through the IncludeComplete parameter read in Calculate.
    /// </summary>
    public bool IsConfigurable => true;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();
        // When the setting is absent the null falls through to true, so completed activities are
        // checked by default.
        var includeComplete = metricSettings.TryGetBoolParameterValue(Id, "IncludeComplete") ?? true;
        var schedule = currentInput.Schedule;
        var activitiesDictionary = schedule.Activities;
        var activityCalculatedFields = schedule.ActivityCalculatedFields;

        var successors = schedule.Successors;

        var FFOutOfSequenceList = new List<int>();

        foreach (var activity in activitiesDictionary)
        {

            if (!includeComplete && activity.ActualFinish.IsSome)
            {
                continue;
            }

            // Level-of-effort activities are never treated as predecessors, but they can still be
            // reached as successors.
            if (activity.ActivityType != ActivityType.LOE)
            {
                var activitySuccessors = successors[activity.Id];
                // Activities whose successor entry is null are skipped without error.
                if (activitySuccessors != null)
                {
                    var predecessorType = activity.ActivityType;
                    foreach (var successor in activitySuccessors)
                    {
                        var actSucessor = activitiesDictionary[successor.SuccActId];
                        var successorType = actSucessor.ActivityType;

                        var correctRelType = Helper.GetCorrectRelationshipType(predecessorType, successorType, successor.RelType);
                        // Uses the type the helper judges correct, not the stored one, so a link
                        // stored under another type can still be tested as FF.
                        if (correctRelType == RelationshipType.FF)
                        {
                            // A predecessor with no calculated finish has nothing to compare
                            // against, so its FF links are not tested.
                            if (!activityCalculatedFields[successor.PredActId].Finish.IsNone)
                            {
                                // Successors with neither an actual nor a calculated finish are
                                // skipped.
                                if (actSucessor.ActualFinish.IsNone && activityCalculatedFields[actSucessor.Id].Finish.IsNone)
                                    continue;

                                // Suppose the predecessor's calculated finish is the 10th and the
                                // successor actually finished on the 8th. CompareTo is then below
                                // zero and the activity is flagged. Equal dates are not flagged.
                                var sucessorFinishDate = actSucessor.ActualFinish.IsNone ? activityCalculatedFields[actSucessor.Id].Finish.Value : actSucessor.ActualFinish.Value;
                                if (sucessorFinishDate.CompareTo((activityCalculatedFields[successor.PredActId].Finish.Value)) < 0)
                                    FFOutOfSequenceList.Add(activity.Id);
                            }
                        }
                    }
                }
            }
        }

        // No Distinct is applied, so an activity with several offending successors appears once
        // for each of them and adds to the count each time.
        var result = FFOutOfSequenceList.ToImmutableArray();
        var resultCount = result.Length;

        stopwatch.Stop();
        return new ActivityCountCalculation(resultCount, result, stopwatch.ElapsedMilliseconds);
    }
}
