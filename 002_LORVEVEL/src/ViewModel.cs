using System;
using System.Linq;
using System.Runtime.CompilerServices; // Required for caller member name.
using System.ComponentModel; // For PropertyChangedEventArgs, PropertyChangedEventHandler, and INotifyPropertyChanged.

namespace LORVEVEL
{
    /// <summary>
    /// Defines a "MVVM style" implementation of INotifyPropertyChanged that
    /// allows property setters to trigger PropertyChanged events.
    /// The normal place to do this is in the property setter, but because
    /// all of our setter code will be identical (set then trigger the event),
    /// why bother copying the same code twice when we can just funnel it all
    /// through one method that also has access to the needed data.
    /// Note: This pattern requires that we use the optional CallerMemberName
    /// feature which was added to C#5 and Visual Studio 2012. If we are stuck
    /// on an older version of .NET, then this pattern won't work.
    /// </summary>
    public class ViewModel:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        // Notice that this method works on a field, not a property directly.
        // This is useful for cases where a Setter actually needs to do more than just set the value.
        protected void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Assigns and raises PropertyChanged on every call, even when the new value equals the
            // old one.
            field = value;
            // propertyName comes from CallerMemberName when called inside a setter; an explicit
            // argument overrides it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// SignalDerivedPropertyChanged raises the PropertyChange event for a property whose value is derived
        /// from other state, so that bindings to such dynamically computed property getters are refreshed.
        /// </summary>
        protected void SignalDerivedPropertyChanged(string propertyName)
        {
            // The name is not checked against real properties, so a misspelt name refreshes
            // nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


    }

    #region *** logic to support binding to Commands ***
    /// <summary>
    /// executeMethod must be non-null, because Execute calls it without a check. canexecuteMethod
    /// may be null.
    /// </summary>
    public class RelayCommand : System.Windows.Input.ICommand
    {
        private Action<object> _executeMethod;
        private Func<object, bool> _canexecuteMethod;

        /// <summary>
        /// 
        /// Construct a RelayCommand as we would any other instance,
        /// but we also provide an Action and Func to invoke whenever 
        /// the command is executed
        /// 
        /// </summary>
        public RelayCommand(Action<object> executeMethod, Func<object, bool> canexecuteMethod)
        {
            _executeMethod = executeMethod;
            _canexecuteMethod = canexecuteMethod;
        }

        /// <summary>
        /// 
        /// Determine whether the command is allowed to execut
        /// 
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // A null predicate means the command is never executable, so bound controls stay
            // disabled.
            return _canexecuteMethod != null && _canexecuteMethod(parameter);
        }

        /// <summary>
        /// 
        /// Signal the framework to requery any binding to the commmand.
        /// By referring to our command manager.
        /// 
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Handlers are forwarded to CommandManager.RequerySuggested, which WPF raises on input
            // and focus changes, so CanExecute is re-queried without this class raising anything.
            add => System.Windows.Input.CommandManager.RequerySuggested += value;
            remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// 
        /// Execute the encapsulated method.
        /// 
        /// </summary>
        public void Execute(object parameter)
        {
            // No CanExecute check is made here; WPF command sources check before calling.
            _executeMethod(parameter);
        }
    }
    #endregion

    #region *** Show html content in wpf document ***
    /// <summary>
    /// For information on the pattern uses in the class, please see:
    /// http://stackoverflow.com/questions/3211788/display-an-html-page-in-wpf-window
    /// </summary>
    public static class WebBrowserUtility
    {
        /// <summary>
        /// Attached string path so a report file can be bound onto a WindowsFormsHost. The callback
        /// runs only when the value actually changes, so setting the same path again does not
        /// navigate again.
        /// </summary>
        public static readonly System.Windows.DependencyProperty BindableSourceProperty =
           System.Windows.DependencyProperty.RegisterAttached(
             "BindableSource", typeof(string),
             typeof(WebBrowserUtility), new System.Windows.PropertyMetadata(null, BindableSourcePropertyChanged));

        /// <summary>
        /// Get/Set accessor names must match the registered name "BindableSource" for XAML to use
        /// the attached property.
        /// </summary>
        public static string GetBindableSource(System.Windows.DependencyObject obj)
        {
            return (string)obj.GetValue(BindableSourceProperty);
        }

        public static void SetBindableSource(System.Windows.DependencyObject obj, string value)
        {
            obj.SetValue(BindableSourceProperty, value);
        }

        public static void BindableSourcePropertyChanged(
            System.Windows.DependencyObject o, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // The property must be set on a WindowsFormsHost whose Child is a Windows Forms
            // WebBrowser. Any other element makes the cast throw.
            var host = (System.Windows.Forms.Integration.WindowsFormsHost)o;
            if (host == null) return;

            var browser = (System.Windows.Forms.WebBrowser)host.Child;
            var url = e.NewValue as string;
            // A null or empty path leaves the browser on its current page.
            if (url != null && url.Length > 0)
            {
                // When the report file is missing, the file name after the last backslash is
                // swapped for NotYetWritten.html in the same folder. For example C:\r\Detail.html
                // becomes C:\r\NotYetWritten.html. With no backslash, LastIndexOf gives -1, the
                // start index is 0, and the whole path is replaced.
                if (!System.IO.File.Exists(url))
                {
                    var lastIndexOf = url.LastIndexOf("\\") + 1;
                    var filename = url.Substring(lastIndexOf, url.Length - lastIndexOf);
                    url = url.Replace(filename, "NotYetWritten.html");
                }
                url = $"file://{url}";
                browser.Navigate(new Uri(url));
            }
        }
    }
    #endregion

    #region *** utility methods ***
    public class Helper
    {
        /// <summary>
        /// Inserts a space before every capital and trims the leading one. "AbcDef" becomes "Abc
        /// Def", and consecutive capitals split singly: "ABCDef" becomes "A B C Def".
        /// </summary>
        public static string SplitCamelCaseString(string input)
        {
            return System.Text.RegularExpressions.Regex.Replace(input,
                                         "([A-Z])", " $1",
                                         System.Text.RegularExpressions.RegexOptions.Compiled).Trim();
        }
    }
    #endregion

    #region *** this basically encodes logic to allow tooltips on Textblocks where the text is cut off and cannot be displayed.

    public class ToolTipTextBlock : System.Windows.Controls.TextBlock
    {
        protected override void OnToolTipOpening(System.Windows.Controls.ToolTipEventArgs e)
        {
            //Here e.Handle = false allows tooltip to be displayed!
            //Here e.Handle = true prevents tooltip from being displayed!

            if (TextTrimming != System.Windows.TextTrimming.None)
            {
                // Handled = true suppresses the tooltip. With trimming enabled, the tooltip shows
                // only when the text does not fit; with TextTrimming.None it always shows.
                e.Handled = !IsTextTrimmed();
            }
        }

        private bool IsTextTrimmed()
        {
            // Measures the text as one unwrapped line with the block's own font, so wrapped text
            // longer than the width also counts as trimmed.
            var typeface = new System.Windows.Media.Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            // Culture is fixed to en-us for measuring, whatever the UI culture is.
            var formattedText = new System.Windows.Media.FormattedText(
                                                Text,
                                                System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                                                FlowDirection,
                                                typeface,
                                                FontSize,
                                                Foreground,
                                                System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Before layout ActualWidth is 0, so any non-empty text counts as trimmed.
            return formattedText.Width > ActualWidth;
        }
    }
    #endregion

    #region *** this allows for parsing text and URLs ***

    public static class TextBlockExtension
    {
        /// <summary>
        /// The default is string.Empty, so the callback first runs when a different value is set.
        /// </summary>
        public static readonly System.Windows.DependencyProperty FormattedTextProperty =
                            System.Windows.DependencyProperty.RegisterAttached("FormattedText",
                                                             typeof(string),
                                                             typeof(TextBlockExtension),
                                                             new System.Windows.PropertyMetadata(string.Empty, (sender, e) =>
                                                             {
                                                                 string text = e.NewValue as string;
                                                                 if (sender is System.Windows.Controls.TextBlock textBlock)
                                                                 {
                                                                     // Inlines are rebuilt from scratch on each change
                                                                     // rather than appended to.
                                                                     textBlock.Inlines.Clear();

                                                                     // "." stops at a newline, so a link runs from
                                                                     // "link:" to the end of its line, and the "link:"
                                                                     // marker itself is dropped.
                                                                     System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"link:(.*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                                                     // Split keeps captured groups, so even indices are
                                                                     // plain text and odd indices are link text. "a
                                                                     // link:x\nb link:y" gives ["a ", "x", "\nb ", "y",
                                                                     // ""].
                                                                     string[] parts = regex.Split(text);
                                                                     for (int i = 0; i < parts.Length; i++)
                                                                     {
                                                                         if (i % 2 == 0)
                                                                         {
                                                                             textBlock.Inlines.Add(new System.Windows.Documents.Run { Text = parts[i] });
                                                                         }
                                                                         else
                                                                         {
                                                                             // The hyperlink gets only display text; no
                                                                             // NavigateUri is set here.
                                                                             System.Windows.Documents.Hyperlink h = new System.Windows.Documents.Hyperlink();
                                                                             h.Inlines.Add(new System.Windows.Documents.Run { Text = parts[i] });
                                                                             textBlock.Inlines.Add(h);
                                                                         }
                                                                     }

                                                                 }
                                                             }));

        public static string GetFormattedText(System.Windows.DependencyObject obj)
        {
            return (string)obj.GetValue(FormattedTextProperty);
        }

        public static void SetFormattedText(System.Windows.DependencyObject obj, string value)
        {
            obj.SetValue(FormattedTextProperty, value);
        }
    }

    #endregion

    #region *** ViewModel for Rows of Detail Output ***
    /// <summary>Binding source for one row of the Detail output grid.</summary>
    public class ActivityRowViewModel : ViewModel
    {
        /// <summary>
        /// All properties are get-only and set once in the constructor, so a row never raises
        /// PropertyChanged and the grid shows values as constructed.
        /// </summary>
        public string ActivityName {get; }
        public string ActivityId {get; } 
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
        /// <summary>
        /// Sparkline must be non-null for ToExcelDetailRows, which dereferences it.
        /// </summary>
        public SparklineSeries Sparkline { get; }
        public System.Collections.Immutable.ImmutableArray<string> BulletItems { get; }

        public ActivityRowViewModel(string activityName
                                    , string activityId
                                    , Primavera.ActivityType activityType
                                    , DateTime actualStart
                                    , DateTime actualFinish
                                    , string predecessors
                                    , string successors
                                    , string activityConstraint
                                    , string originalDuration
                                    , DateTime plannedFinish
                                    , string remainingDuration
                                    , string wBS
                                    , DateTime calculatedFieldsStart
                                    , DateTime calculatedFieldsFinish
                                    , string calculatedFieldsTotalFloat
                                    , DateTime baselinePlannedFinish
                                    , DateTime baselinePlannedStart
                                    , string predecessorActivityType
                                    , string predecessorActualFinish
                                    , string successorActualFinish
                                    , string successorActualStart
                                    , string successorCalculatedFieldsStart
                                    , string successorCalculatedFieldsFinish
                                    , string successorActivityType
                                    , DateTime previousActualStart
                                    , DateTime previousActualFinish
                                    , DateTime previousCalculatedFieldsStart
                                    , string previousRemainingDuration
                                    , string previousOriginalDuration
                                    , string previousPredecessors
                                    , string previousSuccessors
                                    , SparklineSeries sparkline
                                    , System.Collections.Immutable.ImmutableArray<string> bulletItems
                                    )
        {
            this.ActivityId = activityId;
            this.ActivityName = activityName;
            // The enum member name is shown with spaces at its capitals, e.g. a member named
            // "AbcDef" is stored as "Abc Def".
            string activityTypeString = Helper.SplitCamelCaseString(activityType.ToString());
            this.ActivityType = activityTypeString;
            this.ActualFinish = actualFinish;
            this.ActualStart = actualStart;
            this.Successors = successors;
            this.Predecessors = predecessors;
            this.ActivityConstraint = activityConstraint;
            this.OriginalDuration = originalDuration;
            this.PlannedFinish = plannedFinish;
            this.RemainingDuration = remainingDuration;
            this.WBS = wBS;
            this.CalculatedFieldsStart = calculatedFieldsStart;
            this.CalculatedFieldsFinish = calculatedFieldsFinish;
            this.CalculatedFieldsTotalFloat = calculatedFieldsTotalFloat;
            this.BaselinePlannedFinish = baselinePlannedFinish;
            this.BaselinePlannedStart = baselinePlannedStart;
            this.PredecessorActivityType = predecessorActivityType;
            this.PredecessorActualFinish = predecessorActualFinish;
            this.SuccessorActualFinish = successorActualFinish;
            this.SuccessorActualStart = successorActualStart;
            this.SuccessorCalculatedFieldsStart = successorCalculatedFieldsStart;
            this.SuccessorCalculatedFieldsFinish = successorCalculatedFieldsFinish;
            this.SuccessorActivityType = successorActivityType;
            this.PreviousActualStart = previousActualStart;
            this.PreviousActualFinish = previousActualFinish;
            this.PreviousCalculatedFieldsStart = previousCalculatedFieldsStart;
            this.PreviousRemainingDuration = previousRemainingDuration;
            this.PreviousOriginalDuration = previousOriginalDuration;
            this.PreviousPredecessors = previousPredecessors;
            this.PreviousSuccessors = previousSuccessors;
            this.Sparkline = sparkline;
            this.BulletItems = bulletItems;
        }

        /// <summary>Output-shape projection used by every file writer.</summary>
        public LORVEVEL.Services.OutputService.OutputDetailRow ToExcelDetailRows()
        {
            // Arguments are positional and most share the types string or DateTime, so a swapped
            // pair compiles silently. This order must match OutputDetailRow's constructor. Each
            // sparkline sample becomes (Color, Selected, Value) in the same order. GradeBrush must
            // be a SolidColorBrush or the cast throws, and alpha is dropped, so #80FF0000 becomes
            // opaque (255, 255, 0, 0).
            return new LORVEVEL.Services.OutputService.OutputDetailRow(this.ActivityName
                                                                  , this.ActivityId
                                                                  , this.ActivityType
                                                                  , this.ActualStart
                                                                  , this.ActualFinish
                                                                  , this.Predecessors
                                                                  , this.Successors
                                                                  , this.ActivityConstraint
                                                                  , this.OriginalDuration
                                                                  , this.PlannedFinish
                                                                  , this.RemainingDuration
                                                                  , this.WBS
                                                                  , this.CalculatedFieldsStart
                                                                  , this.CalculatedFieldsFinish
                                                                  , this.CalculatedFieldsTotalFloat
                                                                  , this.BaselinePlannedFinish
                                                                  , this.BaselinePlannedStart
                                                                  , this.PredecessorActivityType
                                                                  , this.PredecessorActualFinish
                                                                  , this.SuccessorActualFinish
                                                                  , this.SuccessorActualStart
                                                                  , this.SuccessorCalculatedFieldsStart
                                                                  , this.SuccessorCalculatedFieldsFinish
                                                                  , this.SuccessorActivityType
                                                                  , this.PreviousActualStart
                                                                  , this.PreviousActualFinish
                                                                  , this.PreviousCalculatedFieldsStart
                                                                  , this.PreviousRemainingDuration
                                                                  , this.PreviousOriginalDuration
                                                                  , this.PreviousPredecessors
                                                                  , this.PreviousSuccessors
                                                                  , this.Sparkline.Samples
                                                                     .Select(s => (System.Drawing.Color.FromArgb(
                                                                            ((System.Windows.Media.SolidColorBrush)s.GradeBrush).Color.R,
                                                                            ((System.Windows.Media.SolidColorBrush)s.GradeBrush).Color.G,
                                                                            ((System.Windows.Media.SolidColorBrush)s.GradeBrush).Color.B),
                                                                        s.Selected, s.Value))
                                                                     .ToList());
        }
    }
    #endregion
}
