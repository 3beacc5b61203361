/*
 * Shows a TextBlock's tooltip only when its text is cut off. With trimming on, opening is
 * cancelled unless the text's measured width exceeds the block's actual width; with trimming off,
 * the tooltip always opens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LORVEVEL
{
    public class ToolTipTextBlock : TextBlock
    {
        protected override void OnToolTipOpening(ToolTipEventArgs e)
        {
            if (this.TextTrimming != TextTrimming.None)
                e.Handled = !IsTextTrimmed();
        }

        private bool IsTextTrimmed()
        {
            Typeface typeface = new Typeface(this.FontFamily, this.FontStyle, this.FontWeight, this.FontStretch);
            FormattedText formattedText = new FormattedText(this.Text, System.Globalization.CultureInfo.GetCultureInfo("en-us"), this.FlowDirection, typeface, this.FontSize, this.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            return formattedText.Width > this.ActualWidth;
        }
    }
}
