/*
 * Draws a one-row sparkline of a SparklineSeries: evenly spaced points on a horizontal line,
 * coloured darker where a sample's Label is "fail", with filled dots for selected samples. Each
 * render rebuilds a map from a narrow hover strip around every point to its label text, position
 * and colour. OnMouseMove looks the pointer up in that map, stores the hit in highlightTuple and
 * re-renders. The next render then draws an enlarged dot with an inline text box and copies the
 * date line into DataDateString. OnMouseLeave clears the highlight. Setting HistorySeries
 * invalidates both measure and render.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LORVEVEL
{
    internal class HistorySparklineControl : FrameworkElement
    {
        /// <summary>
        /// AffectsMeasure makes layout remeasure when the value changes, and the callback also
        /// forces a re-render.
        /// </summary>
        public static readonly DependencyProperty historySeriesProperty =
            DependencyProperty.Register(
                nameof(HistorySeries),
                typeof(SparklineSeries),
                typeof(HistorySparklineControl),
                new FrameworkPropertyMetadata(
                    defaultValue: null,
                    flags: FrameworkPropertyMetadataOptions.AffectsMeasure,
                    propertyChangedCallback: onSeriesChanged));

        /// <summary>
        /// Forwards the static change notification to the instance whose property changed.
        /// </summary>
        private static void onSeriesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
            => (sender as HistorySparklineControl)!.onSeriesChanged();

        public SparklineSeries HistorySeries
        {
            get => (SparklineSeries)GetValue(historySeriesProperty);
            set => SetValue(historySeriesProperty, value);
        }

        public static readonly DependencyProperty isSparkFullProperty =
            DependencyProperty.Register(
                nameof(IsSparkFull),
                typeof(bool),
                typeof(HistorySparklineControl),
                new FrameworkPropertyMetadata(defaultValue: false));

        public bool IsSparkFull
        {
            get => (bool)GetValue(isSparkFullProperty);
            set => SetValue(isSparkFullProperty, value);
        }

        /// <summary>
        /// Created and frozen in the constructor; frozen brushes cannot change and can be shared by
        /// every render without copying.
        /// </summary>
        private readonly Brush grayBrush;
        private readonly Brush lightGrayBrush;
        private readonly Brush whiteBrush;
        private readonly Brush blackBrush;
        private readonly Brush matchBrush;
        private readonly Brush nonmatchBrush;
        private Dictionary<Rect, (string, Point, Brush)> Tooltips { get => tooltips; }

        /// <summary>
        /// Cleared and refilled on every render. Each key is a 7-unit-wide, full-height strip
        /// centred on a point, and each value holds that point's tooltip text, centre and brush for
        /// OnMouseMove to copy into highlightTuple.
        /// </summary>
        private Dictionary<Rect, (string,Point,Brush)> tooltips = new();
        /// <summary>
        /// Width requested per gap between neighbouring samples in MeasureOverride.
        /// </summary>
        private readonly double recommendedWidthPerEdge = 7.0;
        private readonly double pointRadius = 1.5;
        (string, Point, Brush) highlightTuple = ("", new(-1, -1), new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 119, 119, 119)));

        /// <summary>
        /// Reset to "" on each render, then set to the second line of the highlighted tooltip text,
        /// which is the sample's short date.
        /// </summary>
        public string DataDateString = "";

        /// <summary>
        /// Freezing each brush before storing it makes it read-only for every later render.
        /// </summary>
        public HistorySparklineControl()
        {
            var frozenGrayBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 119, 119, 119));
            frozenGrayBrush.Freeze();
            var frozenLightGrayBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 169, 169, 169));
            frozenLightGrayBrush.Freeze();
            var frozenWhiteBrush = new SolidColorBrush(System.Windows.Media.Colors.White);
            frozenWhiteBrush.Freeze();
            var frozenBlackBrush = new SolidColorBrush(System.Windows.Media.Colors.Black);
            frozenBlackBrush.Freeze();
            var frozenNonMatchBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 220, 220));
            frozenNonMatchBrush.Freeze();
            var frozenMatchBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 120, 120));
            frozenMatchBrush.Freeze();

            lightGrayBrush = frozenLightGrayBrush;
            grayBrush = frozenGrayBrush;
            whiteBrush = frozenWhiteBrush;
            blackBrush = frozenBlackBrush;
            matchBrush = frozenMatchBrush;
            nonmatchBrush = frozenNonMatchBrush;
        }

        /// <summary>
        /// InvalidateMeasure recalculates the width from the new sample count, and InvalidateVisual
        /// redraws even when the size stays the same.
        /// </summary>
        private void onSeriesChanged()
        {
            // notify the layout system that the series has changed
            InvalidateMeasure();
            InvalidateVisual();
        }

        /// <summary>
        /// Width is 7 per gap with a floor of 75. For example, 20 samples give 19 × 7 = 133, while
        /// 10 samples give 63, which is raised to 75; a null series or up to 3 samples also gives
        /// 75.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var widthForSparks = HistorySeries != null && HistorySeries.Samples.Length > 1
                ? (HistorySeries.Samples.Length-1) * recommendedWidthPerEdge
                : 0.0;

            if (HistorySeries != null ) {

                if(HistorySeries.Samples.Length <= 3)
                {
                    widthForSparks = 75.0;
                }
            }

            // The height taken is whatever the parent offers, or 20 when the parent gives
            // unlimited height, as in a StackPanel row.
            widthForSparks = widthForSparks < 75.0 ? 75.0 : widthForSparks;

            

            // we use the available width & height given to us by the parent
            return new Size(
                widthForSparks,
                availableSize.Height == Double.PositiveInfinity ? 20.0 : availableSize.Height
            );
        }

        /// <summary>
        /// Nothing is drawn for a null series or for fewer than two samples, matching the
        /// minimum-width case in MeasureOverride.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            if (HistorySeries == null || HistorySeries.Samples.Length <= 1)
            {
                return;
            }

            var sampleValues = HistorySeries.Samples; // historic data shown for study
            // A null first sample stops the render before Tooltips is cleared, so the previous
            // hover strips stay in place.
            if (sampleValues.FirstOrDefault() == null)
            {
                return;
            }
            var highlightRadius = pointRadius + 2;

            // Cleanup our tooltips for hovering
            Tooltips.Clear();

            // Every point sits on the vertical centre line; only x varies.
            var half = ActualHeight * 0.5;

            var correctionForFirstAndLastOnGraph = 12; // Pushes the points right and left of 0, 1 over by the distance from the left
            var lineLength = this.ActualWidth - correctionForFirstAndLastOnGraph;
            // Points are spaced by lineLength / (n + 1) and start 12 from the left. With
            // ActualWidth 133 and 20 samples, lineLength is 121 and spacing is about 5.76, so the
            // last point lands near 12 + 19 × 5.76 ≈ 121.
            var distancePerPointAlongLine = lineLength / (sampleValues.Length + 1);
 
            // Line points are calculated
            for (var edgeIdx = 0; edgeIdx < sampleValues.Length; edgeIdx++)
            {
                var sampleValue = sampleValues[edgeIdx];
                // A sample labelled "fail" gets the darker match brush (gray 120); every other
                // label gets the light non-match brush (gray 220).
                var sampleBrush = sampleValue.Label == "fail" ? matchBrush : nonmatchBrush;
                var edgePoint = (x: distancePerPointAlongLine * edgeIdx + correctionForFirstAndLastOnGraph, y: half);
                var currentPen = new Pen(sampleBrush, 2.0);
                currentPen.Freeze();

                if (edgeIdx < sampleValues.Length - 1)
                {
                    var nextSampleValue = sampleValues[edgeIdx+1];
                    var nextEdgePoint = (x: distancePerPointAlongLine * (edgeIdx + 1) + correctionForFirstAndLastOnGraph, y: half);
                    var halfwayPoint = ((nextEdgePoint.x - edgePoint.x) / 2 + edgePoint.x, half);
                    var nextPen = new Pen(nextSampleValue.Label == "fail" ? matchBrush : nonmatchBrush, 2.0);
                    nextPen.Freeze();
                    // The choice compares GradeBrush instances by reference, but stroke colours
                    // come from Label. Sharing a brush draws one segment in the current colour;
                    // otherwise the segment splits at its midpoint, with each half in its own
                    // sample's colour.
                    if(ReferenceEquals(sampleValue.GradeBrush,nextSampleValue.GradeBrush))
                    {
                        // They are equal - original line
                        dc.DrawLine(currentPen, new(edgePoint.x, edgePoint.y), new(nextEdgePoint.x, nextEdgePoint.y));
                    }
                    else
                    {
                        dc.DrawLine(currentPen, new(edgePoint.x, edgePoint.y), new(halfwayPoint.Item1, halfwayPoint.Item2));
                        dc.DrawLine(nextPen, new(halfwayPoint.Item1, halfwayPoint.Item2), new(nextEdgePoint.x, nextEdgePoint.y));
                    }
                    
                }

                var fillLabel = sampleValue.Label == "fail" ? "match" : "non-match";
                // Selected samples get a filled dot of radius 3.5 in the same colour as their
                // line.
                if(sampleValue.Selected) dc.DrawEllipse(fillLabel == "match" ? matchBrush : nonmatchBrush, null, new Point(edgePoint.x, edgePoint.y), highlightRadius, highlightRadius);
                // The hover strip spans ±3.5 around the point and the full control height, so the
                // pointer's vertical position does not matter.
                var tooltipRect = new Rect(new Point(edgePoint.x - (pointRadius + 2), 0), new Point(edgePoint.x + (pointRadius + 2), ActualHeight));
                
                // When two points round to the same strip, only the first is kept, because Add
                // would throw on a duplicate key.
                if(!Tooltips.ContainsKey(tooltipRect))
                    Tooltips.Add(tooltipRect, ($"{fillLabel}{Environment.NewLine}{sampleValue.Date.ToShortDateString()}", new Point(edgePoint.x,edgePoint.y), sampleBrush));
            }

            

            DataDateString = "";
            if(highlightTuple.Item1 != null && highlightTuple.Item1 != "")
            {
                var highlightBrush = highlightTuple.Item3;
                dc.DrawEllipse(highlightBrush, null, highlightTuple.Item2, highlightRadius + 1, highlightRadius + 1);
                // The font size is pointRadius + 10.5, which is 12; the text defaults to #444444,
                // with culture fixed to en-us for shaping.
                var tf = new FormattedText(highlightTuple.Item1, CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Titillium"), pointRadius + 10.5, (SolidColorBrush)new BrushConverter().ConvertFrom("#444444")!, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // Only the first line, up to the carriage return of the newline, is recoloured
                // black, so the label stands out from the date line.
                tf.SetForegroundBrush((SolidColorBrush)new BrushConverter().ConvertFrom("#000000")!, 0, highlightTuple.Item1.IndexOf("\r"));

                // Text Placement
                var yPos = Math.Min(highlightTuple.Item2.Y, ActualHeight - tf.Height);
                // The text top starts at the point's Y, is capped so the box fits above the bottom
                // edge, and is floored at 0 when the text is taller than the control.
                if (yPos < 0) yPos = 0.0;
                var xPos = highlightTuple.Item2.X + 16;
                var rightAlignedText = false;
                // Points past roughly the middle of the line put the text on their left, ending 5
                // before the point, so it is not cut off at the right edge.
                if (highlightTuple.Item2.X + 10 > lineLength / 2)
                {
                    tf.TextAlignment = TextAlignment.Right;
                    xPos = highlightTuple.Item2.X - 5;
                    rightAlignedText = true;
                }
                

                

                var textBackgroundPos = new Point(xPos, yPos);
                var textBackgroundColor = new SolidColorBrush(System.Windows.Media.Colors.White);
                textBackgroundColor.Opacity = 0.8;
                textBackgroundColor.Freeze();

                // With right alignment and no maximum width, FormattedText draws leftward from its
                // origin, so the background must span xPos - width to xPos.
                var textRect = new Rect(textBackgroundPos,rightAlignedText ? new Point(xPos - tf.Width,yPos + tf.Height) : new Point(xPos + tf.Width, yPos + tf.Height));
                dc.DrawRectangle(textBackgroundColor, null, textRect);

                dc.DrawText(tf, new Point(xPos,yPos));

                // Tooltip text is the label, a newline, then the date, so the second part is the
                // date.
                if (highlightTuple.Item1.Split(Environment.NewLine).Length > 1)
                {
                    DataDateString = highlightTuple.Item1.Split(Environment.NewLine)[1];
                }
            }

            // Looks like there needs to be something around edges for accurate calculations, so we draw a transparent rectangle  
            dc.DrawRectangle(Brushes.Transparent,null, new Rect(0, 0, lineLength, ActualHeight)); 
        }

        /// <summary>
        /// When the hit test finds no drawn content under the pointer, the method returns and the
        /// current highlight stays as it is.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (VisualTreeHelper.HitTest(this,e.GetPosition(this)) == null) {
                return;
            }
            var point = ((PointHitTestResult)VisualTreeHelper.HitTest(this,e.GetPosition(this))).PointHit;
            var matches = Tooltips.Where(r => r.Key.Contains(point));
            if (matches != null)
            {
                // With no strip under the pointer, FirstOrDefault yields a tuple with null text,
                // which OnRender treats as no highlight.
                var highlight = matches.FirstOrDefault().Value;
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
                highlightTuple = ("", new(-1, -1), grayBrush);
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Clearing the text to "" hides the highlight on the next render; the position (-1, -1) is
        /// never drawn.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            highlightTuple = ("",new(-1,-1),grayBrush);
            InvalidateVisual();
        }
    }
}
