/*
 * Enumerates the schedule fields a metric can declare it needs. These cover current activity
 * values, start, finish and float, baseline dates, predecessor and successor fields, and values
 * from a previous snapshot.
 */
using System.ComponentModel;

namespace LORVEVEL.Core
{
    // contains a subset of activity table columns
    /// <summary>
    /// Description gives display text where present. Successors, Predecessors and WBS have
    /// none. Members are numbered from 0 in declaration order, so inserting one shifts every
    /// later value.
    /// </summary>
    public enum Column
    {
        [Description("Actual Finish")]
        ActualFinish,
        [Description("Actual Start")]
        ActualStart,
        Successors,
        Predecessors,
        [Description("Activity Constraint")]
        ActivityConstraint,
        [Description("Original Duration")]
        OriginalDuration,
        [Description("Planned Finish")]
        PlannedFinish,
        [Description("Remaining Duration")]
        RemainingDuration,
        WBS,
        /// <summary>
        /// Display text drops the CalculatedFields prefix, so this shows as just "Start". The
        /// Successor and Previous variants below do the same.
        /// </summary>
        [Description("Start")]
        CalculatedFieldsStart,
        [Description("Finish")]
        CalculatedFieldsFinish,
        [Description("Total Float")]
        CalculatedFieldsTotalFloat,
        /// <summary>
        /// Baseline entries go with the optional baseline input that IMetric.Calculate accepts.
        /// </summary>
        [Description("Baseline Planned Finish")]
        BaselinePlannedFinish,
        [Description("Baseline Planned Start")]
        BaselinePlannedStart,
        [Description("Predecessor Activity Type")]
        PredecessorActivityType,
        [Description("Predecessor Actual Finish")]
        PredecessorActualFinish,
        [Description("Successor Actual Finish")]
        SuccessorActualFinish,
        [Description("Successor Actual Start")]
        SuccessorActualStart,
        [Description("Successor Start")]
        SuccessorCalculatedFieldsStart,
        [Description("Successor Finish")]
        SuccessorCalculatedFieldsFinish,
        [Description("Successor Activity Type")]
        SuccessorActivityType,
        /// <summary>
        /// The Previous entries repeat earlier fields with a "Previous" prefix in their display
        /// text. They go with the optional previous input that IMetric.Calculate accepts next to
        /// the current one.
        /// </summary>
        [Description("Previous Actual Start")]
        PreviousActualStart,
        [Description("Previous Actual Finish")]
        PreviousActualFinish,
        [Description("Previous Start")]
        PreviousCalculatedFieldsStart,
        [Description("Previous Remaining Duration")]
        PreviousRemainingDuration,
        [Description("Previous Original Duration")]
        PreviousOriginalDuration,
        [Description("Previous Successors")]
        PreviousSuccessors,
        [Description("Previous Predecessors")]
        PreviousPredecessors
    }
}
