/*
 * Holds one activity's values as get-only properties that are set once in the constructor. The
 * constructor stores each argument as given, except the activity type, which it turns into text.
 * ToExcelDetailRows passes the same values, in the same positional order, to
 * OutputService.OutputDetailRow. It also flattens the sparkline samples into colour, selection and
 * value tuples. BulletItems stays on the row but is not part of that export.
 */
using LORVEVEL.Services;
using System;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LORVEVEL
{
    /// <summary>
    /// No property has a setter, so a row never changes after construction. To show different
    /// values, build a new row.
    /// </summary>
    public class ActivityRowViewModel : ViewModel
    {
        public string ActivityName { get; }

        public string ActivityId { get; }

        /// <summary>
        /// This is text, not the Primavera.ActivityType value. The constructor passes
        /// activityType.ToString() through Helper.SplitCamelCaseString, so code that needs the
        /// original type value must get it from the caller.
        /// </summary>
        public string ActivityType { get; }

        public DateTime ActualStart { get; }

        public DateTime ActualFinish { get; }

        public string Predecessors { get; }

        public string Successors { get; }

        public string ActivityConstraint { get; }

        public string OriginalDuration { get; }

        public DateTime PlannedFinish { get; }

        public string RemainingDuration { get; }

        public string WBS { get; }

        public DateTime CalculatedFieldsStart { get; }

        public DateTime CalculatedFieldsFinish { get; }

        public string CalculatedFieldsTotalFloat { get; }

        public DateTime BaselinePlannedFinish { get; }

        public DateTime BaselinePlannedStart { get; }

        public string PredecessorActivityType { get; }

        public string PredecessorActualFinish { get; }

        public string SuccessorActualFinish { get; }

        public string SuccessorActualStart { get; }

        public string SuccessorCalculatedFieldsStart { get; }

        public string SuccessorCalculatedFieldsFinish { get; }

        public string SuccessorActivityType { get; }

        public DateTime PreviousActualStart { get; }

        public DateTime PreviousActualFinish { get; }

        public DateTime PreviousCalculatedFieldsStart { get; }

        public string PreviousRemainingDuration { get; }

        public string PreviousOriginalDuration { get; }

        public string PreviousPredecessors { get; }

        public string PreviousSuccessors { get; }

        public SparklineSeries Sparkline { get; }

        public ImmutableArray<string> BulletItems { get; }

        /// <summary>
        /// Apart from ActivityType, there are no null or range checks. A null string or a default
        /// DateTime reaches both the properties and the export row unchanged.
        /// </summary>
        public ActivityRowViewModel(string activityName, string activityId, Primavera.ActivityType activityType, DateTime actualStart, DateTime actualFinish, string predecessors, string successors, string activityConstraint, string originalDuration, DateTime plannedFinish, string remainingDuration, string wBS, DateTime calculatedFieldsStart, DateTime calculatedFieldsFinish, string calculatedFieldsTotalFloat, DateTime baselinePlannedFinish, DateTime baselinePlannedStart, string predecessorActivityType, string predecessorActualFinish, string successorActualFinish, string successorActualStart, string successorCalculatedFieldsStart, string successorCalculatedFieldsFinish, string successorActivityType, DateTime previousActualStart, DateTime previousActualFinish, DateTime previousCalculatedFieldsStart, string previousRemainingDuration, string previousOriginalDuration, string previousPredecessors, string previousSuccessors, SparklineSeries sparkline, ImmutableArray<string> bulletItems)
        {
            ActivityId = activityId;
            ActivityName = activityName;
            ActivityType = Helper.SplitCamelCaseString(activityType.ToString());
            ActualFinish = actualFinish;
            ActualStart = actualStart;
            Successors = successors;
            Predecessors = predecessors;
            ActivityConstraint = activityConstraint;
            OriginalDuration = originalDuration;
            PlannedFinish = plannedFinish;
            RemainingDuration = remainingDuration;
            WBS = wBS;
            CalculatedFieldsStart = calculatedFieldsStart;
            CalculatedFieldsFinish = calculatedFieldsFinish;
            CalculatedFieldsTotalFloat = calculatedFieldsTotalFloat;
            BaselinePlannedFinish = baselinePlannedFinish;
            BaselinePlannedStart = baselinePlannedStart;
            PredecessorActivityType = predecessorActivityType;
            PredecessorActualFinish = predecessorActualFinish;
            SuccessorActualFinish = successorActualFinish;
            SuccessorActualStart = successorActualStart;
            SuccessorCalculatedFieldsStart = successorCalculatedFieldsStart;
            SuccessorCalculatedFieldsFinish = successorCalculatedFieldsFinish;
            SuccessorActivityType = successorActivityType;
            PreviousActualStart = previousActualStart;
            PreviousActualFinish = previousActualFinish;
            PreviousCalculatedFieldsStart = previousCalculatedFieldsStart;
            PreviousRemainingDuration = previousRemainingDuration;
            PreviousOriginalDuration = previousOriginalDuration;
            PreviousPredecessors = previousPredecessors;
            PreviousSuccessors = previousSuccessors;
            Sparkline = sparkline;
            BulletItems = bulletItems;
        }

        /// <summary>
        /// The arguments are positional, so adding or reordering a column means changing this
        /// argument list and OutputDetailRow's parameters together.
        /// </summary>
        public OutputService.OutputDetailRow ToExcelDetailRows()
        {
            // Each sample becomes a (System.Drawing.Color, Selected, Value) tuple, kept in Samples
            // order. GradeBrush must be a SolidColorBrush, or the cast throws
            // InvalidCastException. Only R, G and B are copied, and FromArgb(r, g, b) makes the
            // colour opaque: a brush of #80FF0000 exports with alpha 255 and red 255. A null
            // Sparkline throws before any tuple is built.
            return new OutputService.OutputDetailRow(ActivityName, ActivityId, ActivityType, ActualStart, ActualFinish, Predecessors, Successors, ActivityConstraint, OriginalDuration, PlannedFinish, RemainingDuration, WBS, CalculatedFieldsStart, CalculatedFieldsFinish, CalculatedFieldsTotalFloat, BaselinePlannedFinish, BaselinePlannedStart, PredecessorActivityType, PredecessorActualFinish, SuccessorActualFinish, SuccessorActualStart, SuccessorCalculatedFieldsStart, SuccessorCalculatedFieldsFinish, SuccessorActivityType, PreviousActualStart, PreviousActualFinish, PreviousCalculatedFieldsStart, PreviousRemainingDuration, PreviousOriginalDuration, PreviousPredecessors, PreviousSuccessors, Sparkline.Samples.Select(s => (System.Drawing.Color.FromArgb(((SolidColorBrush)s.GradeBrush).Color.R, ((SolidColorBrush)s.GradeBrush).Color.G, ((SolidColorBrush)s.GradeBrush).Color.B), s.Selected, s.Value)).ToList());
        }
    }
}
