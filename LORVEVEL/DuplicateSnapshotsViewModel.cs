/*
 * Shows a modal checklist of snapshots over the main window and returns the ones left ticked.
 * ShowDialog builds a fresh window and fresh rows on each call, all ticked. The check-all command
 * sets every row to IsAllChecked.
 */
using LORVEVEL.Core;
using ILogger = Serilog.ILogger;
using Mouse = System.Windows.Input.Mouse;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LORVEVEL
{
    internal class DuplicateSnapshotsViewModel : ViewModel
    {
        private bool isAllChecked = true;

        private string dateFormatString = "g";

        private List<SelectionViewModel<Snapshot>> snapshots = new List<SelectionViewModel<Snapshot>>();

		public ICommand CheckAllClickedCommand { get; set; }

		public List<SelectionViewModel<Snapshot>> Snapshots { get { return snapshots; } }

        public string DateFormatString { get { return dateFormatString; } }


        public DuplicateSnapshotsViewModel(string dateFormatString)
        {
            this.dateFormatString = dateFormatString;
            CheckAllClickedCommand = new RelayCommand(_ => CheckAllClicked(), CanExecute);
        }

        private void CheckAllClicked()
        {
            // ToList makes the lazy Select run. Rows start with IsError false, and every row is
            // set, with none skipped.
            snapshots.Select(s => { s.IsSelected = IsAllChecked; return s; }).ToList();
        }

        /// <summary>
        /// Returns (true, empty list) unless DialogResult is true, so closing the window counts as
        /// cancelling.
        /// </summary>
        public (bool cancel, List<Snapshot>) ShowDialog(IEnumerable<Snapshot> snapshots)
        {
            this.snapshots = snapshots.Select(s => new SelectionViewModel<Snapshot>(true, s, false)).ToList();
            DuplicateSnapshots dialog = new DuplicateSnapshots();
            dialog.Owner = Application.Current.MainWindow;
            dialog.DataContext = this;
            dialog.ShowDialog();
            if (dialog.DialogResult != true)
                return (true, new List<Snapshot>());
            var chosen = Snapshots.Where(s => s.IsSelected).Select(s => s.Item).ToList();
            return (false, chosen);
        }

        private bool CanExecute(object parameter)
        {
            return true;
        }

        public bool IsAllChecked
        {
            get { return isAllChecked; }
            set { SetField(ref isAllChecked, value); }
        }
    }
}
