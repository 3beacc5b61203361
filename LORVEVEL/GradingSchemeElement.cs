/*
 * Immutable description of one mark on a grading-scheme strip. It holds an optional coloured dash
 * and an optional text label, each with its own fill and outline brush, all fixed at construction.
 */
using LORVEVEL.Core;
using System.Collections.Immutable;
using System.Windows.Media;

namespace LORVEVEL
{
    public class GradingSchemeElement(bool hasDash, Brush dashForegroundBrush, Brush dashOutlineBrush, bool hasText, string text, Brush textForegroundBrush, Brush textOutlineBrush)
    {
        /// <summary>
        /// When false, the dash brushes are still supplied; ScorecardBuilder passes gray ones for
        /// its "No Grade" element.
        /// </summary>
        public bool HasDash { get; } = hasDash;
        public Brush DashForegroundBrush { get; } = dashForegroundBrush;
        public Brush DashOutlineBrush { get; } = dashOutlineBrush;
        public bool HasText { get; } = hasText;
        public string Text { get; } = text;
        public Brush TextForegroundBrush { get; } = textForegroundBrush;
        public Brush TextOutlineBrush { get; } = textOutlineBrush;
    }
}
