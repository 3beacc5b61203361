/*
 * Dialog showing a given file in an embedded browser, closed by its button.
 */
using System;
using System.Windows;

namespace LORVEVEL {
    /// <summary>
    /// Lógica interna para UserGuideDialog.xaml
    /// </summary>
    public partial class UserGuideDialog : Window {
        public UserGuideDialog(string theFile)
        {
            InitializeComponent();
            // theFile must be an absolute path or URI; a relative one makes the Uri constructor
            // throw.
            WebBrowserContent.Source = new Uri(theFile);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
