/*
 * Shows the Excel dialog modally over the main window, with DoDetail and DoCoach reset to true on
 * each call. Returns its DialogResult, with null read as false.
 */
using System.Collections.Generic;
using System.Windows;

namespace LORVEVEL
{
    internal class ExcelDialogViewModel : ViewModel
    {
        public bool DoDetail { get; set; }

        public bool DoCoach { get; set; }

        public bool ShowDialog()
        {
            DoDetail = true;
            DoCoach = true;
            ExcelDialog dialog = new ExcelDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog.DataContext = this;
            dialog.ShowDialog();
            return dialog.DialogResult.GetValueOrDefault();
        }
    }
}
