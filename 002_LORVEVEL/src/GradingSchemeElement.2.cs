using LORVEVEL.Core;
using System.Windows.Media;

namespace LORVEVEL
{
    /// <summary>
    /// One mark on a grading scale: an optional dash and an optional text label, each with its own
    /// fill and outline brush.
    /// </summary>
    public class GradingSchemeElement
    {
        public bool HasDash { get; }
        public Brush DashForegroundBrush { get; }
        public Brush DashOutlineBrush { get; }

        /// <summary>
        /// Text and its brushes are stored even when HasText is false, so readers should check the
        /// flag first.
        /// </summary>
        public bool HasText { get; }
        public string Text { get; }
        public Brush TextForegroundBrush { get; }
        public Brush TextOutlineBrush { get; }

        public GradingSchemeElement(bool hasDash, Brush dashForegroundBrush, Brush dashOutlineBrush, bool hasText, string text, Brush textForegroundBrush, Brush textOutlineBrush)
        {
            this.HasDash = hasDash;
            this.DashForegroundBrush = dashForegroundBrush;
            this.DashOutlineBrush = dashOutlineBrush;
            this.HasText = hasText;
            this.Text = text;
            this.TextForegroundBrush = textForegroundBrush;
            this.TextOutlineBrush = textOutlineBrush;
        }
    }
}
