/*
 * Shows a modal yes/no prompt: ShowDialog stores the message and title, opens a YesNoDialog bound
 * to this instance and owned by the given window, and returns the result.
 */
using System.Windows;


namespace LORVEVEL
{
    class YesNoDialogViewModel : ViewModel
    {
        private string message = "";
        private string title = "";

        public string Message
        {
            get
            {
                return message;
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
        }

        /// <summary>
        /// Message and Title raise no change notification, so they are stored before the dialog
        /// binds to them.
        /// </summary>
        public bool ShowDialog(string message, string title, Window parent, int theWidth = 300, int theHeight = 150)
        {
            this.message = message;
            this.title = title;
            var dialog = new YesNoDialog
            {
                Width = theWidth,
                Height = theHeight,
                Owner = parent,
                DataContext = this
            };
            dialog.ShowDialog();
            return dialog.DialogResult.GetValueOrDefault();
        }    }
}
