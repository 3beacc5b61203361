/*
 * Draws a sample series as a small line chart whose segments take their samples' grade colours,
 * with optional min and max labels and a hover label. Setting Series invalidates both measure and
 * render, because the measured width depends on the sample count. Each full OnRender rebuilds the
 * tooltips map of vertical hit strips, one per distinct x position. OnMouseMove searches that map,
 * sets highlightTuple and requests another render. That render then draws the hover dot and label
 * and republishes the hovered date in DataDateString.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Linq;
using System.Windows.Controls;
using System.Collections.Immutable;
using LORVEVEL.Core;

namespace LORVEVEL
{
    internal class SparklineControl : FrameworkElement
    {
        #region Properties

        /// <summary>
        /// AffectsRender alone would only redraw; the change callback also invalidates measure
        /// because the preferred width depends on how many samples there are.
        /// </summary>
        public static readonly DependencyProperty seriesProperty =
            DependencyProperty.Register("Series", typeof(SparklineSeries), typeof(SparklineControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, onSeriesChanged));

        public SparklineSeries Series
        {
            get => (SparklineSeries)GetValue(seriesProperty);
            set => SetValue(seriesProperty, value);
        }

        /// <summary>
        /// No AffectsRender flag or callback is registered, so a change is only seen by a render
        /// that happens for another reason.
        /// </summary>
        public static readonly DependencyProperty isSparkFullProperty =
            DependencyProperty.Register("IsSparkFull", typeof(bool), typeof(SparklineControl),
                new FrameworkPropertyMetadata(false));

        public bool IsSparkFull
        {
            get => (bool)GetValue(isSparkFullProperty);
            set => SetValue(isSparkFullProperty, value);
        }

        /// <summary>
        /// Horizontal space requested per gap between adjacent samples in MeasureOverride.
        /// </summary>
        private readonly double recommendedWidthPerEdge = 7;
        private readonly double pointRadius = 1.5;

        private static void onSeriesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((SparklineControl)sender).onSeriesChanged();
        }

        /// <summary>
        /// Keys are each sample's vertical hit strip; values hold the hover text, the point's
        /// centre and its grade brush. The map is cleared and refilled on every full render and
        /// read by OnMouseMove.
        /// </summary>
        private Dictionary<Rect, (string, Point, Brush)> Tooltips
        {
            get => tooltips;
        }

        private Dictionary<Rect, (string, Point, Brush)> tooltips = new Dictionary<Rect, (string, Point, Brush)>();

        //public for caption to use and display.
        public string DataDateString = "";


        (string tooltip, Point Point2, Brush Brush) highlightTuple = ("", new Point(-1, -1), new SolidColorBrush(Color.FromArgb(255, 119, 119, 119)));
        /// <summary>
        /// Frozen in the constructor; grayBrush stands in for white grade brushes so those points
        /// stay visible.
        /// </summary>
        private readonly Brush lightGrayBrush;
        private readonly Brush grayBrush;

        #endregion

        public SparklineControl()
        {
           
            SolidColorBrush grayBrush = new SolidColorBrush(Color.FromArgb(255, 119, 119, 119));
            grayBrush.Freeze();


            SolidColorBrush lightGrayBrush = new SolidColorBrush(Color.FromArgb(255, 187, 187, 187));
            lightGrayBrush.Freeze();

            this.lightGrayBrush = lightGrayBrush;
            this.grayBrush = grayBrush;
        }

        private void onSeriesChanged()
        {
            //When a Sparkline gets a different set of data, it needs to recalculate its size
            InvalidateMeasure();

            //It also needs to redraw itself with the new points.
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double width;
            //Grid cell arrange mode is null on empty cells.
            if (Series != null && Series.Samples.Length > 1)
            {
                // One recommended width per gap: 10 samples give 9 × 7 = 63.
                width = (Series.Samples.Length - 1) * recommendedWidthPerEdge;
            }
            else
            {
                width = 0;
            }

            if (Series != null)
            {
                // Any non-null series with three or fewer samples, including an empty one, is
                // fixed at 20 wide; a null series stays at 0.
                if (Series.Samples.Length <= 3)
                {
                    width = 20;
                }
            }

            // Inside an unconstrained parent the height falls back to 20; otherwise the control
            // takes all the available height.
            return new Size(width, availableSize.Height == Double.PositiveInfinity ? 20 : availableSize.Height);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            if (Series == null || Series.Samples.Length <= 1)
            {
                // A single point has no segment to draw, so the chart is left empty.
                return;
            }

            ImmutableArray<SparklineSample> points = Series.Samples;

            // Length is at least two here, so this only trips when the first sample itself is
            // null.
            if (points.FirstOrDefault() == null)
            {
                return;
            }

            // The first sample's grading scheme decides the colour breaks for every segment.
            GradingScheme gradingScheme = points.FirstOrDefault().GradingScheme;

            // With all values equal, every point sits at half height and the min and max labels
            // are skipped.
            bool singlevaluesparkline = points.Min(v => v.Value) == points.Max(v => v.Value);



            double highLightRadius = this.pointRadius + 2;

            tooltips.Clear();
            // Left margin taken by the min and max labels; it stays 0 when they are not drawn.
            int XAxisShiftRight = 0;

            //Draw vertical min, max indicators for full spark lines.
            if (IsSparkFull && !singlevaluesparkline)
            {
                string MinLabelText = Series.MinLabel;
                string MaxLabelText = Series.MaxLabel;

                XAxisShiftRight = 0;

                FormattedText textMaxLabel = new FormattedText(MaxLabelText, System.Globalization.CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Titillium"), 10, (SolidColorBrush)(new BrushConverter().ConvertFrom("#a6a6a6") ?? Brushes.Gray), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                textMaxLabel.TextAlignment = TextAlignment.Center;
                XAxisShiftRight = (int)Math.Round(Math.Max(XAxisShiftRight, textMaxLabel.Width), 0);

                FormattedText textMinLabel = new FormattedText(MinLabelText, System.Globalization.CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Titillium"), 10, (SolidColorBrush)(new BrushConverter().ConvertFrom("#a6a6a6") ?? Brushes.Gray), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                textMinLabel.TextAlignment = TextAlignment.Center;
                // The margin ends up as the wider of the two label widths, rounded to whole units.
                XAxisShiftRight = (int)Math.Round(Math.Max(textMaxLabel.Width, textMinLabel.Width), 0);


                int YAxisMaxY = -3;
                // Both labels are centred on the margin's x, the max one near the top and the min
                // one near the bottom.
                dc.DrawText(textMaxLabel, new Point(XAxisShiftRight, YAxisMaxY));                 
                dc.DrawText(textMinLabel, new Point(XAxisShiftRight, ActualHeight - textMinLabel.Height / 2 - 4));
                Pen dashedLine = new Pen(lightGrayBrush, 1);
                XAxisShiftRight += 2;
                // The guide sits at half the widened margin: labels 30 wide give a margin of 32
                // and a line at x = 16, running from below the max label down to the min label's
                // position.
                Point pt1 = new Point(XAxisShiftRight - XAxisShiftRight/ 2, YAxisMaxY + textMaxLabel.Height / 2 + 10);
                Point pt2 = new Point(XAxisShiftRight - XAxisShiftRight / 2, ActualHeight - textMinLabel.Height / 2 - 4);
                dc.DrawLine(dashedLine, pt1, pt2);
            }  

            //Determine and set the value locations for the plot points.
            double workingWidth = ActualWidth - XAxisShiftRight;
            // Spacing divides the width into one more gap than there are points, so the last point
            // stops short of the right edge: 100 wide with 4 points gives 20, and x = 0, 20, 40,
            // 60 plus the margin.
            double xValue = workingWidth / (points.Length + 1);

            double pointOnY;
            //Figure out where each plot point(dot) should land.
            for (int i = 0; i < points.Length; i++)
            {
                //Draw the first of two points.
                SparklineSample point = points[i];
                double normalizedValue = point.Value;
                double rawValue = point.NonNormalizedValue;
                double pointOnX = xValue * i + XAxisShiftRight;
                // Value is used as a fraction of the height measured from the bottom: 0.25 on a
                // 40-high control lands at y = 30.
                pointOnY = (singlevaluesparkline ? .5 : 1 - normalizedValue) * ActualHeight;
                var currentLocation = new Point(pointOnX, pointOnY);

                var currentBrush = point.GradeBrush == Brushes.White ? grayBrush : point.GradeBrush;
                currentBrush.Freeze();
                Pen currentPen = new Pen(currentBrush, 2);
                currentPen.Freeze();

                
                Point currentPoint1 = new Point(pointOnX, pointOnY);
                

                //Select the second point and draw it, if it exists.
                if (i < points.Length - 1)
                {
                    // Each point draws the segment to its successor, so the last point only
                    // contributes its dot and hit strip.
                    SparklineSample nextPoint = points[i + 1];
                    var secondValue = nextPoint.Value;
                    var secondRawValue = nextPoint.NonNormalizedValue;
                    var pointOnX2 = xValue * (i + 1) + XAxisShiftRight;
                    var pointY2 = (singlevaluesparkline ? .5 : 1 - secondValue) * ActualHeight;

                    var nextBrush = nextPoint.GradeBrush == Brushes.White ? grayBrush : nextPoint.GradeBrush;
                    nextBrush.Freeze();
                    Pen nextPen = new Pen(nextBrush, 2);
                    nextPen.Freeze();

                    var currentPoint2 = new Point(pointOnX2, pointY2);

                    //If any of the points miss the grading scheme thresholds then interpolate the point along the slope between the two plot points.
                    if (rawValue == secondRawValue || point.GradeBrush == nextPoint.GradeBrush)
                    {
                        // This single-colour line is used when the raw values match or both ends
                        // share the same brush object; distinct brushes of equal colour take the
                        // threshold path instead.
                        dc.DrawLine(currentPen, currentLocation, currentPoint2);
                    }
                    else
                    {
                        // Returns the thresholds crossed between the two raw values in travel
                        // order, each carrying the colour of the stretch that ends at it.
                        List<interimSegment> segments = getLineSeries(gradingScheme, rawValue, secondRawValue, point.GradeBrush);
                        if(segments.Count == 0)
                        {
                            // No threshold lies between the values, so one line in the first
                            // point's colour is drawn.
                            dc.DrawLine(currentPen, currentLocation, currentPoint2);
                        }
                        else
                        {
                            // Each stretch runs from the running start to its interpolated
                            // threshold, then the start and the raw value advance there. Going
                            // from 10 to 30 past thresholds 15 and 20, the first ratio is 5/20 =
                            // 0.25 and the second is 5/15 of the remainder, which lands at the
                            // halfway point overall.
                            foreach (interimSegment segment in segments)
                            {
                                currentPen = new Pen(new SolidColorBrush(segment.SegmentColor), 2);
                                currentPen.Freeze();

                                double threshold = segment.SegmentValue;
                                var thresholdPoint = interpolateBetweenPoints(currentPoint1, rawValue, currentPoint2, secondRawValue, threshold);
                                dc.DrawLine(currentPen, currentPoint1, thresholdPoint);
                                currentPoint1 = thresholdPoint;
                                rawValue = threshold;
                            }
                            // The stretch past the last threshold takes the next point's grade
                            // brush.
                            currentPen = new Pen(nextPoint.GradeBrush, 2);
                            currentPen.Freeze();

                            dc.DrawLine(currentPen, currentPoint1, currentPoint2);
                        }


                    }

                }

                //If a point is one that is being hovered over, then draw a highlighted circle.
                if (point.Selected)
                {
                    // Selected samples get a dot 2 units larger than the base radius, in their own
                    // colour.
                    dc.DrawEllipse(currentBrush, null, currentLocation, highLightRadius, highLightRadius);
                }

                // A strip 7 units wide, centred on the point and spanning the full height; a
                // duplicate strip keeps the first sample's tooltip.
                var hitRegion = new Rect(new Point(pointOnX - (pointRadius + 2), 0), new Point(pointOnX + (pointRadius + 2), ActualHeight));
                if (!tooltips.ContainsKey(hitRegion))
                {
                    // The hover code splits this on Environment.NewLine, so the label is the first
                    // line and the date the second.
                    tooltips.Add(hitRegion, (point.Label + Environment.NewLine + point.Date.ToShortDateString(), currentLocation, point.GradeBrush));
                }
            }

            //If a point is hovered, highlight it and draw its text next to it. Else, draw nothing.
            DataDateString = "";
            // The mouse handlers reset the text to empty when nothing is hovered, which skips all
            // hover drawing.
            if (highlightTuple.Item1 != null && highlightTuple.Item1 != "")
            {                
                var highlightColor = highlightTuple.Item3 == Brushes.White ? grayBrush : highlightTuple.Item3;
                dc.DrawEllipse(highlightColor, null, highlightTuple.Item2, highLightRadius + 1, highLightRadius + 1);

                #region hover label rendering

                FormattedText ftTextMouseOverPoint = new FormattedText(highlightTuple.Item1, System.Globalization.CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Titillium"), 12, (SolidColorBrush)new BrushConverter().ConvertFrom("#444444")!, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The label, up to the first carriage return, turns black while the date line
                // keeps the dark gray.
                ftTextMouseOverPoint.SetForegroundBrush((SolidColorBrush)new BrushConverter().ConvertFrom("#000000")!, 0, highlightTuple.Item1.IndexOf("\r"));

                // Clamped so the label box stays inside the control vertically, never above 0 and
                // never past the bottom edge.
                double yTextPlacement = Math.Min(highlightTuple.Item2.Y, ActualHeight - ftTextMouseOverPoint.Height);
                if (yTextPlacement < 0)
                {
                    yTextPlacement = 0;
                }

                double XTextPlacement = highlightTuple.Item2.X + 16;
                bool rightAlignedText = false;
                // Points past roughly the middle flip the label to the left: on a 200-wide working
                // area, x = 95 gives 105 > 100, so the text right-aligns and ends 5 left of the
                // point instead of starting 16 to its right.
                if (highlightTuple.Item2.X + 10 > workingWidth / 2)
                {
                    ftTextMouseOverPoint.TextAlignment = TextAlignment.Right;
                    XTextPlacement = highlightTuple.Item2.X - 5;
                    rightAlignedText = true;
                }

                Point textOrigin = new Point(XTextPlacement, yTextPlacement);

                SolidColorBrush transparentWhite = new SolidColorBrush(Colors.White);
                transparentWhite.Opacity = 0.8;
                transparentWhite.Freeze();

                // Rect accepts its corners in any order, so for right-aligned text the backdrop
                // extends leftwards from the origin, where that text is drawn.
                var bgRect = new Rect(textOrigin,
                    rightAlignedText
                    ? new Point(XTextPlacement - ftTextMouseOverPoint.Width, yTextPlacement + ftTextMouseOverPoint.Height)
                    : new Point(XTextPlacement + ftTextMouseOverPoint.Width, yTextPlacement + ftTextMouseOverPoint.Height));
                dc.DrawRectangle(transparentWhite, null, bgRect);
                dc.DrawText(ftTextMouseOverPoint, textOrigin);

                if (highlightTuple.Item1.Split(Environment.NewLine).Length > 1)
                {
                    // The second line, the date, is what a caption reads through DataDateString.
                    DataDateString = highlightTuple.Item1.Split(Environment.NewLine)[1];
                }
                #endregion
            }

            //We dont actually want to render anything. We just want to define the hit region for events.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        }


        /// <summary>
        /// Ratio is how far the threshold lies from the first value toward the second in raw units;
        /// values 10 to 30 with threshold 15 give 0.25 of the way. A threshold at the start uses 1%,
        /// and equal values 1% or 99%, so the segment is not empty.
        /// </summary>
        private Point interpolateBetweenPoints(Point point1, double firstValue, Point point2, double secondValue, double threshold)
        { 
            double ratio;

            bool increasing = firstValue < secondValue;
            if (firstValue == secondValue || threshold == firstValue)
            {
                ratio = increasing || threshold == firstValue ? .01 : .99;
            }
            else
            {
                ratio = Math.Abs(threshold - firstValue) / Math.Abs(secondValue - firstValue);
            }
            
            // Applying one ratio to both axes keeps the result on the straight segment being
            // drawn.
            var thresholdX = point1.X + (point2.X - point1.X) * ratio;
            var thresholdY = point1.Y + (point2.Y - point1.Y) * ratio;

            return new Point(thresholdX, thresholdY);
        }
        
        /// <summary>
        /// A threshold value paired with the colour of the stretch that ends there.
        /// </summary>
        private class interimSegment
        {
            public Color SegmentColor { get; }
            public double SegmentValue { get; }
            public interimSegment(Color color, double value)
            {
                SegmentColor = color;
                SegmentValue = value;
            }
        }

        /// <summary>
        /// Thresholds qualify when they lie strictly between the two values; one on the lower value
        /// counts only if inclusive, and one on the higher value only if not. Rising, segments
        /// follow scheme order with each threshold's own grade colour: 5 to 25 past A = 10 and B =
        /// 20 gives (A's grade, 10), (B's grade, 20). Falling, the list is reversed and each value
        /// takes the grade of the threshold listed after it, the first taking currentColor: 25 to 5
        /// gives (currentColor, 20), (B's grade, 10).
        /// </summary>
        private List<interimSegment> getLineSeries(GradingScheme gradingScheme, double firstValue, double secondValue, Brush currentBrush)
        {
            bool increasing = firstValue < secondValue;
            // The cast throws unless the brush is a SolidColorBrush; the colour is only used on
            // the falling path.
            Color currentColor = ((SolidColorBrush)currentBrush).Color;
            List<interimSegment> dynamicSegments = new List<interimSegment>();

            double start = Math.Min(firstValue, secondValue);
            double end = Math.Max(firstValue, secondValue);
            double? pendingValue = null;

            if (increasing)
            {
                foreach (GradingScheme.Threshold threshold in gradingScheme.Thresholds)
                {
                    if (threshold.Value < end || (threshold.Value == end && !threshold.Inclusive))
                    {
                        if (threshold.Value > start || (threshold.Value == start && threshold.Inclusive))
                        {
                            dynamicSegments.Add(new(getColor(threshold.Grade), threshold.Value));
                        }
                    }
                }
                return dynamicSegments;
            }
            else
            {
                foreach (GradingScheme.Threshold threshold in gradingScheme.Thresholds)
                {
                    if (threshold.Value < end || (threshold.Value == end && !threshold.Inclusive))
                    {
                        if (threshold.Value > start || (threshold.Value == start && threshold.Inclusive))
                        {
                            if(pendingValue != null)
                            {
                                dynamicSegments.Insert(0, new(getColor(threshold.Grade), (double)pendingValue));
                            }
                            pendingValue = threshold.Value;
                        }
                    }
                }
                if(pendingValue != null)
                {
                    dynamicSegments.Insert(0, new(currentColor, (double)pendingValue));
                }

                return dynamicSegments;
            }          
        }

        private Color getColor(Grade grade)
        {
            // None maps to white, and an undefined enum value throws.
            switch (grade)
            {
                case Grade.None:
                    return Colors.White;
                case Grade.Fail:
                    return Colors.Red;
                case Grade.Borderline:
                    return (Color)ColorConverter.ConvertFromString("#FCC42A");
                case Grade.Pass:
                    return Colors.Green;
                case Grade.TooGoodToBeTrue:
                    return Colors.Blue;
                default:
                    throw new InvalidEnumArgumentException(nameof(grade));
            }
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Hit testing succeeds across the whole area only because OnRender ends with a
            // transparent rectangle; a miss leaves the highlight unchanged.
            if (VisualTreeHelper.HitTest(this, e.GetPosition(this)) == null)
            {
                return;
            }
            Point location = ((PointHitTestResult)VisualTreeHelper.HitTest(this, e.GetPosition(this))).PointHit;
            //We want to make it so that if the user hovers anywhere in the vertical gutter on either side of the point, it should show the tooltip.
            //This gives us it's xmin amd xmax, and the Draw functions also gives us the y range for the point,
            //so we can use that to figure out if the user is in this region.
            var highlight = Tooltips.Where(r => r.Key.Contains(location))
                .FirstOrDefault().Value;
            // No strip under the mouse yields a default entry with null text, which clears the
            // highlight.
            if (highlight.Item1 != null)
            {
                try
                {
                    highlightTuple = highlight;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                highlightTuple = ("", new Point(-1, -1), grayBrush);
            }
            // Redraw so OnRender shows or removes the hover label.
            this.InvalidateVisual();
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            // Leaving the control clears the hover, and the next render also empties
            // DataDateString.
            highlightTuple = ("", new Point(-1, -1), grayBrush);

            this.InvalidateVisual();
        }
    }
}
