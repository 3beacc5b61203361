/*
 * Computes the share of open activities, meaning not finished, not WBS and not LOE, that carry a
 * finish-on-or-before constraint. The constraint can appear as the optional second part of an
 * early-date constraint or as the first part of a late-date constraint.
 */
using LORVEVEL.Core;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using Microsoft.FSharp.Core;

namespace LORVEVEL.Metrics;

public class FinishOnOrBeforeConstraints : IMetric
{
    public Guid Id => MetricIds.FinishOnOrBeforeConstraints;

    public string Name => "Finish On or Before Constraints";

    public ImmutableArray<Categories> Categories => categories;

    private readonly ImmutableArray<Categories> categories = ImmutableArray.Create(Core.Categories.Belrovel);
    private readonly ImmutableArray<Column> columns = ImmutableArray.Create(Column.ActivityConstraint);

    public ImmutableArray<Column> Columns => columns;


    public bool IsConfigurable => false;

    public Calculation Calculate(MetricInput currentInput, MetricInput previousInput, MetricInput baselineInput, MetricSettings metricSettings)
    {
        var stopwatch = Stopwatch.StartNew();

        var activities = currentInput.Schedule.Activities
            .Where(a => 
                !a.ActualFinish.IsSome &&
                a.ActivityType != Primavera.ActivityType.WBS &&
                !(a.ActivityType == Primavera.ActivityType.LOE)
            );
        
        // The IsSome check comes before Value, so early-date constraints without a second part are
        // skipped without reading Value on an empty option.
        var finishOnOrBeforeConstraints = activities.Where(a =>
                (a.ActivityConstraint is Primavera.ActivityConstraint.EarlyDate
                    && ((Primavera.ActivityConstraint.EarlyDate)a.ActivityConstraint).Item.Item2.IsSome
                    && ((Primavera.ActivityConstraint.EarlyDate)a.ActivityConstraint).Item.Item2.Value is Primavera.LateDateConstraint.FinishOnOrBefore)
                || (a.ActivityConstraint is Primavera.ActivityConstraint.LateDate
                    && ((Primavera.ActivityConstraint.LateDate)a.ActivityConstraint).Item.Item1 is Primavera.LateDateConstraint.FinishOnOrBefore)
            )
            .Select(t => t.Id).ToImmutableArray();

        // The filtered query is enumerated again here to get the denominator.
        var total = activities.ToImmutableArray().Length;

        // An empty set gives 0. For example, 2 constrained out of 8 gives 0.25.
        var result = total == 0 ? 0 : (double)finishOnOrBeforeConstraints.Length / total;

        stopwatch.Stop();

        return new ActivityPercentageCalculation(result, finishOnOrBeforeConstraints, stopwatch.ElapsedMilliseconds);
    }
}
