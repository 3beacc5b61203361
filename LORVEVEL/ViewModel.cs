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
                                                                             System.Windows.Documents.Hyperlink hyperlink = new System.Windows.Documents.Hyperlink();
                                                                             hyperlink.Inlines.Add(new System.Windows.Documents.Run { Text = parts[i] });
                                                                             textBlock.Inlines.Add(hyperlink);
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

}
