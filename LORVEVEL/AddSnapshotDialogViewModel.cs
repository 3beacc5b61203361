/*
 * Runs a modal dialog where the user ticks snapshots and, when the name is editable, names a new
 * project. ShowDialog wraps each snapshot in a SelectionViewModel row and wires each row's
 * SelectionChanged to refresh DuplicatesSelected, SelectedSnapshotsValid and CanAccept. It then
 * shows the window and reads the rows after it closes. The verify command checks the ticked
 * snapshots through the DataProcurer and closes the dialog only when no error text comes back;
 * otherwise it writes the problems onto the rows and the dialog stays open.
 */
using LORVEVEL.Core;
using LORVEVEL.Services;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ILogger = Serilog.ILogger;
using Mouse = System.Windows.Input.Mouse;

namespace LORVEVEL
{
    internal class AddSnapshotDialogViewModel : ViewModel
    {
		private string busyMessage = "";

		private bool isNotBusy = true;

		private bool isAllChecked = true;

        private string projectName = "";

		private List<SelectionViewModel<Snapshot>> snapshots = new List<SelectionViewModel<Snapshot>>();

		private List<string> projectNames = new List<string>();

        private bool isBusy;

        private string dateFormatString = "g";

        private double addSnapshotWindowOpacity = 1;

		private bool isProjectNameEditable;

		private readonly DataProcurer procurer;

		private bool deleteConfirm;

		private Visibility cancelVisibility;

		/// <summary>
		/// The window is created along with the view model and shown by ShowDialog. WPF cannot
		/// reopen a closed window, so each instance serves one ShowDialog call.
		/// </summary>
		private AddSnapshotDialog dialog = new AddSnapshotDialog();

		public ICommand VerifySelectedSnapshotsCommand { get; set; }
		public ICommand CancelClickedCommand { get; set; }
		public ICommand DeleteProjectClickedCommand { get; set; }
		public ICommand CheckAllClickedCommand { get; set; }

        /// <summary>
        /// An optionalTitle that is not empty replaces the title chosen from showProject. All four
        /// commands can always run, because CanExecute returns true.
        /// </summary>
        public AddSnapshotDialogViewModel(bool showProject, DataProcurer procurer, string dateFormatString, string optionalTitle = "")
        {
			this.dateFormatString = dateFormatString;
			ProjectNameVisibility = showProject ? Visibility.Visible : Visibility.Collapsed;
			DialogTitle = showProject ? "New Project..." : "Select Snapshots...";
			if (optionalTitle.Length > 0)
				DialogTitle = optionalTitle;
			this.procurer = procurer;
			VerifySelectedSnapshotsCommand = new RelayCommand(_ => VerifySelectedSnapshots(), CanExecute);
			CancelClickedCommand = new RelayCommand(_ => CancelClicked(), CanExecute);
            CheckAllClickedCommand = new RelayCommand(_ => CheckAllClicked(), CanExecute);
			DeleteProjectClickedCommand = new RelayCommand(_ => DeleteProjectClicked(), CanExecute);
        }

		private bool CanExecute(object parameter)
		{
			return true;
		}
		public string DateFormatString
		{
			get { return dateFormatString; }
			set { SetField(ref dateFormatString, value); }
		}

		/// <summary>
		/// This is async void, so the command returns before validation finishes. setWaiting keeps
		/// the window dimmed and the cursor busy until then.
		/// </summary>
		private async void VerifySelectedSnapshots()
		{
			setWaiting(true, "Verifying selected snapshots...");
			var selectedSnapshots = Snapshots.Where(s => s.IsSelected).Select(s => s.Item).ToImmutableList();
			if (selectedSnapshots.Count == 0)
			{
				setWaiting(false);
				return;
			}
			var validation = await procurer.ValidateSnapshots(selectedSnapshots);
			if (validation.Errors.Any(e => e.Error.Length > 0))
			{
				var errors = validation.Errors;
				// Index i counts only ticked rows, so errors[i] pairs with the i-th snapshot
				// passed to ValidateSnapshots. Example: ticked rows A, B and C, with errors[1] of
				// Severity.Error and text x, leave B with Problem x, unticked and IsError true. A
				// warning would set Problem but keep the row ticked.
				foreach (var (i, item) in snapshots.Where(s => s.IsSelected).Select((value, i) => (i, value)))
				{
					if (errors != null && errors[i].Error.Length > 0)
					{
						item.Problem = errors[i].Error;
						item.IsSelected = errors[i].SeverityType != Severity.Error;
						item.IsError = errors[i].SeverityType == Severity.Error;
					}
				}
				setWaiting(false);
			}
			else
			{
				setWaiting(false);
				// Setting DialogResult on a modal window closes it, so ShowDialog resumes and
				// collects the ticked rows.
				dialog.DialogResult = true;
			}
		}

		private void CancelClicked()
		{
			dialog.DialogResult = false;
		}

		private void CheckAllClicked()
		{
			// ToList makes the lazy Select run. Rows marked IsError keep their state, so the
			// check-all command cannot re-tick a snapshot that failed validation.
			snapshots.Select(s => { if (!s.IsError) s.IsSelected = IsAllChecked; return s; }).ToList();
		}

        public Visibility CancelVisibility { get { return cancelVisibility; } }

		/// <summary>
		/// On yes, DialogResult true closes the dialog and deleteConfirm comes back as the last
		/// element of ShowDialog's tuple. Any exception here closes the dialog and is replaced by
		/// an Exception with the message Delete Project error.
		/// </summary>
		private void DeleteProjectClicked()
		{
			try
			{
				var confirmDialog = new YesNoDialogViewModel();
				bool confirm = confirmDialog.ShowDialog("Do you want to delete the project \"" + ProjectName + "\"?" +  "\nThe project and all snapshots will be removed from LORVEVEL, but nothing will be deleted from your filesystem.", "Delete Project", this.dialog, 300, 200);
				if (confirm)
				{
					deleteConfirm = true;
					this.dialog.DialogResult = true;
					this.dialog.Close();
				}
			}	
			catch (Exception)
			{
				this.dialog.Close();
				throw new Exception("Delete Project error");
			}
		}



        /// <summary>
        /// This is true when every row failed validation. It is also true for an empty list, but
        /// ShowDialog returns before showing the window when there are no rows.
        /// </summary>
        public bool DeleteProjectVisible { get { return snapshots.All(s => s.IsError); } }

        public string ProjectName
        {
            get { return projectName; }
            set 
			{ 
				SetField(ref projectName, value);
				// CanAccept, ProjectNameValid and ProjectNameDuplicate all read ProjectName, so
				// each one is signalled after a change.
				SignalDerivedPropertyChanged("CanAccept");
				SignalDerivedPropertyChanged("ProjectNameValid");
				SignalDerivedPropertyChanged("ProjectNameDuplicate");
			}
        }

        public bool EnableProjectName { get { return isProjectNameEditable; } }

        public Visibility ProjectNameVisibility { get; }

        public string DialogTitle { get; }

        public List<SelectionViewModel<Snapshot>> Snapshots { get { return snapshots; } }

        /// <summary>
        /// Example: with an editable name, names containing Site A, and ProjectName set to Site A,
        /// NameIsUnique is false and the dialog cannot be accepted. When the name is not editable,
        /// ShowDialog replaces names with an empty list, so only the snapshot rules apply.
        /// </summary>
        public bool CanAccept 
		{ 
			get 
			{
                bool ok = Snapshots.Any(s => s.IsSelected) && !DuplicatesSelected;
				bool nameOk = isProjectNameEditable ? (ProjectName != "") : true;
				return (ok && nameOk && NameIsUnique);
			}
		}

        /// <summary>
        /// Two ticked rows with the same DataDate make this true, which blocks CanAccept and shows
        /// SelectedSnapshotsValid.
        /// </summary>
        public bool DuplicatesSelected { get { return Snapshots.Where(s => s.IsSelected).GroupBy(s => s.Item.DataDate).Any(g => g.Count() > 1); } }

        public bool NameIsUnique { get { return !projectNames.Contains(ProjectName); } }

        public Visibility ProjectNameValid { get { return (ProjectName == "") ? Visibility.Visible : Visibility.Collapsed; } }

        public Visibility ProjectNameDuplicate { get { return projectNames.Contains(ProjectName) ? Visibility.Visible : Visibility.Collapsed; } }

        public Visibility SelectedSnapshotsValid { get { return DuplicatesSelected ? Visibility.Visible : Visibility.Collapsed; } }

        /// <summary>
        /// When snapshotVMs are given, they are copied with their ticks, error flags and problems,
        /// so a reopened dialog shows the last state; otherwise every snapshot starts ticked with
        /// no error. The method returns (true, "", empty, null, false) when there are no rows or
        /// the dialog is not accepted. On success, each chosen Snapshot gets its row's Problem
        /// written onto it, and the row list is returned so it can be passed back in later.
        /// </summary>
        public (bool canceled, string projectName, List<Snapshot>, List<SelectionViewModel<Snapshot>>, bool) ShowDialog(bool isProjectNameEditable, IEnumerable<Snapshot> snapshots, string? name, List<string>? names, List<SelectionViewModel<Snapshot>>? snapshotVMs = null)
        {
            if (names == null || !isProjectNameEditable)
                names = new List<string>();
            projectNames = names;
            this.isProjectNameEditable = isProjectNameEditable;
			if (snapshotVMs != null)
			{
				this.snapshots = snapshotVMs.Select(s =>
				{
					var row = new SelectionViewModel<Snapshot>(s.IsSelected, s.Item, s.IsError);
					row.SelectionChanged += () => SignalDerivedPropertyChanged("DuplicatesSelected");
					row.SelectionChanged += () => SignalDerivedPropertyChanged("SelectedSnapshotsValid");
					row.SelectionChanged += () => SignalDerivedPropertyChanged("CanAccept");
					row.Problem = s.Problem;
					return row;
				}).ToList();
			}
			else
			{
				this.snapshots = snapshots.Select(s =>
				{
					var row = new SelectionViewModel<Snapshot>(true, s, false);
					row.SelectionChanged += () => SignalDerivedPropertyChanged("DuplicatesSelected");
					row.SelectionChanged += () => SignalDerivedPropertyChanged("SelectedSnapshotsValid");
					row.SelectionChanged += () => SignalDerivedPropertyChanged("CanAccept");
					return row;
				}).ToList();
			}
			if (Snapshots.Count == 0)
				return (true, "", new List<Snapshot>(), null, false);
			if (name != null)
                ProjectName = name;
            dialog.Owner = Application.Current.MainWindow;
            dialog.DataContext = this;
			if (CancelVisibility == Visibility.Collapsed)
			{
				dialog.WindowStyle = WindowStyle.None;
			}
            dialog.ShowDialog();
            if (dialog.DialogResult != true)
                return (true, "", new List<Snapshot>(), null, false);
            var chosen = Snapshots.Where(s => s.IsSelected).Select(s =>
			{
				s.Item.Problem = s.Problem;
				return s.Item;
			}).ToList();
            return (false, isProjectNameEditable ? ProjectName : "", chosen, Snapshots, deleteConfirm);
        }

		/// <summary>
		/// Keeps IsBusy and IsNotBusy opposite. Mouse.OverrideCursor applies to the whole
		/// application, so every path that starts waiting must also call setWaiting(false).
		/// </summary>
		private void setWaiting(bool isWaiting, string message = "")
		{
			BusyMessage = message;
			IsNotBusy = !isWaiting;
			IsBusy = isWaiting;
			// The window dims to 0.3 while busy; the override cursor is cleared afterwards.
			AddSnapshotWindowOpacity = isWaiting ? 0.3 : 1.0;
			Mouse.OverrideCursor = isWaiting ? Cursors.Wait : null;
		}

        public bool IsAllChecked { 
			get { return isAllChecked; } 
			set { SetField(ref isAllChecked, value); } 
		}

		public string BusyMessage
		{
			get { return busyMessage; }
			set { SetField(ref busyMessage, value); }
		}

		public bool IsNotBusy
		{
			get { return isNotBusy; }
			set { SetField(ref isNotBusy, value); }
		}

		public bool IsBusy
		{
			get { return isBusy; }
			set { SetField(ref isBusy, value); }
		}

		public double AddSnapshotWindowOpacity
		{
			get { return addSnapshotWindowOpacity; }
			set { SetField(ref addSnapshotWindowOpacity, value); }
		}
	}
}
