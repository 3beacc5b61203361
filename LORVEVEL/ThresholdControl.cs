/*
 * Draws a grading scale by splitting the width into one equal segment per grading scheme element.
 * Each element may add a tick with a centred label at its segment's right edge, and a thin dash
 * along its segment. Changing the elements re-measures and redraws, and the control always reports
 * zero height.
 */
using System;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;

namespace LORVEVEL
{
    internal class ThresholdControl : FrameworkElement
    {
        #region Properties

        //gradingSchemeElements gets Set for each ThresholdControl initially, on creation.
        //This is the property that's relevant to the Text and Line Delimiters.
        public static readonly DependencyProperty gradingSchemeElementsProperty =
            DependencyProperty.Register("GradingSchemeElements", typeof(ImmutableArray<GradingSchemeElement>), typeof(ThresholdControl),
                new FrameworkPropertyMetadata(ImmutableArray<GradingSchemeElement>.Empty, onGradingSchemeElementsChanged));

        public ImmutableArray<GradingSchemeElement> GradingSchemeElements
        {
            get => (ImmutableArray<GradingSchemeElement>)GetValue(gradingSchemeElementsProperty);
            set => SetValue(gradingSchemeElementsProperty, value);
        }

        /// <summary>
        /// Measure is invalidated as well because the preferred width depends on the element count.
        /// </summary>
        private static void onGradingSchemeElementsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((ThresholdControl)sender).InvalidateMeasure();
            ((ThresholdControl)sender).InvalidateVisual();
        }

        private static void onThresholdChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((ThresholdControl)sender).onThresholdChanged();
        }

        #endregion

        private readonly Pen linePen;
        private readonly Brush grayBrush;
        private readonly double recommendedWidthPerRange = 40;

        public ThresholdControl()
        {
            Pen linePen = new Pen(Brushes.Gray, 4);
            linePen.Freeze();
            this.linePen = linePen;

            SolidColorBrush grayBrush = new SolidColorBrush(Color.FromArgb(255, 136, 136, 136));
            grayBrush.Freeze();
            this.grayBrush = grayBrush;
        }

        private void onThresholdChanged()
        {
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (double.IsPositiveInfinity(availableSize.Width))
            {
                // Unconstrained, the control asks for 40 per gap between elements: 5 elements give
                // 160.
                return new Size(GradingSchemeElements.Length <= 1 ? 0 : (GradingSchemeElements.Length - 1) * recommendedWidthPerRange, 0);
            }
            else
            {
                double preferredWidth = GradingSchemeElements.Length <= 1 ? 0 : (GradingSchemeElements.Length - 1) * 35;
                // Constrained, it fills the available width but never drops below 35 per gap.
                return new Size(Math.Max(availableSize.Width, preferredWidth), 0);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            //If we should see nothing, skip the rendering.
            if (GradingSchemeElements.IsEmpty || GradingSchemeElements[0].Text == "No Grade")
            {
                // Nothing is drawn for an empty array or when the first element's text is "No
                // Grade".
                return;
            }

            int LineHeight = 15;


            double width = this.ActualWidth;
            // Segments are equal: 200 wide with 4 elements gives 50, placing ticks at 50, 100, 150
            // and 200, so the last one sits on the right edge.
            double segmentWidth = width / GradingSchemeElements.Length;

            for(int i = 0; i < GradingSchemeElements.Length; i++)
            {
                GradingSchemeElement element = GradingSchemeElements[i];
                double shift = segmentWidth * i;
                if (element.HasText)
                {
                    //Draw the little text inticator for the threshold number.
                    Pen currentPen = new Pen(element.TextForegroundBrush, 3);
                    currentPen.Freeze();
                    Point pt1 = new Point(segmentWidth + shift, 7);
                    Point pt2 = new Point(segmentWidth + shift, LineHeight);
                    dc.DrawLine(currentPen, pt1, pt2);

                    FormattedText text = new FormattedText(element.Text, System.Globalization.CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Titillium"), 10, grayBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    // The label is centred on the tick with its bottom at y = 7, just above the
                    // tick; taller text extends above the control's top.
                    Point point = new Point(segmentWidth + shift - text.Width / 2, 7 - text.Height);
                    dc.DrawText(text, point);
                    
                }
                if (element.HasDash)
                {
                    //Draw the little dash at the top for the higher grade bound.
                    Point dashpt1 = new Point(shift, LineHeight);
                    // The dash runs the whole segment at y = 15, the tick's lower end, in the
                    // element's own dash brush.
                    Point dashpt2 = new Point(segmentWidth + shift, LineHeight);
                    Pen dashPen = new Pen(element.DashForegroundBrush, 1);
                    dashPen.Freeze();
                    dc.DrawLine(dashPen, dashpt1, dashpt2);
                }
            }
        }
    }
}
