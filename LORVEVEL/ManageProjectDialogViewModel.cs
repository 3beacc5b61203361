/*
 * View model for the modal dialog that edits an existing project, plus a static helper that builds
 * a new project from XER files. The constructor records the other projects' names, subscribes to
 * the project's change events and wires three commands. Each project change re-signals the name
 * checks and the accept state and marks the dialog modified. AddSnapshot and DeleteSnapshot
 * replace ProjectVM.Project with a new Project and repair the selected snapshot, while
 * DeleteProject confirms and closes. ShowDialog opens the owned window once and returns a tuple;
 * on cancel it restores the snapshots' rebaselined flags.
 */
using LORVEVEL.Core;
using LORVEVEL.Services;
using Framework;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LORVEVEL
{
    internal class ManageProjectDialogViewModel : ViewModel
    {
        /// <summary>
        /// Reads snapshots from the files the user picks in AddSnapshot and is passed on to the
        /// add-snapshot dialog.
        /// </summary>
        private readonly DataProcurer procurer;

        /// <summary>
        /// Static, so every instance shares one list, and each constructor overwrites it. It holds
        /// the names a project may not take and feeds the duplicate checks and the add dialogs.
        /// </summary>
        private static List<string> projectNames = new List<string>();

        private readonly ProjectViewModel project;
        /// <summary>
        /// Bound to the dialog's list selection. DeleteSnapshot does nothing while it is null. It
        /// is separate from ProjectVM.SelectedSnapshot.
        /// </summary>
        private Snapshot? selectedSnapshot;

        /// <summary>
        /// Set only by DeleteProject after the user confirms, and returned as confirmDelete from
        /// ShowDialog.
        /// </summary>
        private bool deleteConfirm;
        /// <summary>
        /// Set by any project property change, and by ShowDialog when rebaselined flags differ at
        /// accept.
        /// </summary>
        private bool modified;

        private bool isNotBusy = true;

        private double mainWindowOpacity;

        /// <summary>
        /// Standard "g" pattern (short date and time) until the constructor replaces it; handed to
        /// the child dialogs.
        /// </summary>
        private string dateFormatString = "g";

        public ManageProjectDialogViewModel(ProjectViewModel project, DataProcurer procurer, List<string> existingNames, string dateFormatString)
        {
            this.dateFormatString = dateFormatString;
            mainWindowOpacity = 1;
            isNotBusy = true;
            this.project = project;
            this.project.PropertyChanged += ProjectPropertyChanged;

            this.procurer = procurer;

            // The current name is left out so that keeping it is not a duplicate: existing
            // ["A","B"] with project "A" gives ["B"].
            projectNames = existingNames.Where(n => n != project.Name).ToList();

            // CanExecute returns true, so all three commands stay enabled whatever the state.
            addSnapshotCommand = new RelayCommand(async (_) => { await AddSnapshot(); },
                                                    CanExecute);
            deleteProjectCommand = new RelayCommand((_) => { DeleteProject(); },
                                                    CanExecute);
            deleteSnapshotCommand = new RelayCommand((_) => { DeleteSnapshot(); },
                                                    CanExecute);
        }

        public string DateFormatString { get { return dateFormatString; } }
        public bool isCancelled = false;
        public ProjectViewModel ProjectVM { get { return project; } }
        public Snapshot? SelectedSnapshot { get { return selectedSnapshot; } set { SetField(ref selectedSnapshot, value); } }

        public bool IsNotBusy { get { return isNotBusy; } set { SetField(ref isNotBusy, value); } }

        public double MainWindowOpacity { get { return mainWindowOpacity; } set { SetField(ref this.mainWindowOpacity, value); } }

        public bool CanAccept
        {
            get
            {
                var apostrophe = new System.Text.RegularExpressions.Regex(@"[']");
                // All four must hold: a non-empty name, at least one snapshot, a name not taken by
                // another project, and no apostrophe. For example, "O'Neil" with two snapshots is
                // still refused.
                return ProjectVM.Name != "" && ProjectVM.Snapshots.Count > 0 && !projectNames.Contains(ProjectVM.Name) && !apostrophe.IsMatch(ProjectVM.Name);
            }
        }

        /// <summary>
        /// Hidden keeps the message's layout space, so the form does not shift when it appears.
        /// </summary>
        public Visibility ProjectNameDuplicate
        {
            get { return projectNames.Contains(ProjectVM.Name) ? Visibility.Visible : Visibility.Hidden; }
        }

        public Visibility ProjectNameBlank
        {
            get { return ProjectVM.Name == "" ? Visibility.Visible : Visibility.Hidden; }
        }

        public Visibility ProjectNameApostrophe
        {
            get
            {
                var apostrophe = new System.Text.RegularExpressions.Regex(@"[']");
                return apostrophe.IsMatch(ProjectVM.Name) ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Only the name is checked here; unlike CanAccept, snapshots, duplicates and apostrophes
        /// are ignored.
        /// </summary>
        public bool CanAdd { get { return ProjectVM.Name != ""; } }

        /// <summary>
        /// Runs for every change event the project raises, whatever the property name, so each such
        /// event also marks the dialog modified.
        /// </summary>
        private void ProjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            SignalDerivedPropertyChanged(nameof(CanAccept));
            SignalDerivedPropertyChanged(nameof(ProjectNameDuplicate));
            SignalDerivedPropertyChanged(nameof(ProjectNameBlank));
            SignalDerivedPropertyChanged(nameof(ProjectNameApostrophe));
            SignalDerivedPropertyChanged(nameof(CanAdd));
            modified = true;
        }

        public ICommand addSnapshotCommand { get; set; }
        public ICommand deleteProjectCommand { get; set; }
        public ICommand deleteSnapshotCommand { get; set; }

        bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Reads every chosen file, lets the add-snapshot dialog review the result, then resolves
        /// data-date clashes with existing snapshots before rebuilding the project.
        /// </summary>
        public async Task AddSnapshot()
        {
            Mouse.OverrideCursor = Cursors.Arrow;
            var dlg = new OpenFileDialog
            {
                RestoreDirectory = true,
                Title = "Choose XER",
                Filter = "xer files (*.xer)|*.xer|All files (*.*)|*.*",
                Multiselect = true
            };

            var rc = dlg.ShowDialog(Application.Current.MainWindow);
            if (rc != true)
                return;
            var filenames = dlg.FileNames;
            List<Snapshot> addedSnapshots = new List<Snapshot>();
            foreach (var filename in filenames)
            {
                try
                {
                    var snapshots = await procurer.ProcureSnapshots(filename);
                    // An empty result counts as a failure, so it reaches the same error path as a
                    // read exception.
                    if (snapshots.Length < 1)
                        throw new Exception("No snapshots found.");

                    addedSnapshots.AddRange(snapshots);
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error encountered reading the snapshot: " + e.Message, $"Error - {filename}", MessageBoxButton.OK);
                    // A failure in any file abandons the whole batch, including snapshots already
                    // read from earlier files.
                    return;
                }
            }
            Mouse.OverrideCursor = Cursors.Arrow;
            var (canceled, _, addedSnaps, _, deleteProject) = new AddSnapshotDialogViewModel(false, procurer, dateFormatString).ShowDialog(false, addedSnapshots, ProjectVM.Name, projectNames);
            if (canceled) return;

            if (deleteProject) return;
            if (addedSnaps == null) return;

            // Matching is by DataDate only. Existing Jan 1 and Feb 1 with added Feb 1 and Mar 1
            // gives redundant [Feb 1] and non-redundant [Mar 1].
            var redundant = GetRedundantSnapshots(addedSnaps);
            // Except also drops repeats within the added list itself.
            var nonRedundant = addedSnaps.Except(redundant);
            List<DateTime> replacedDates = new List<DateTime>();

            List<Snapshot> finalAddedSnapshots = new List<Snapshot>(nonRedundant);

            if (redundant.Count > 0)
            {
                var duplicatesDialog = new DuplicateSnapshotsViewModel(this.DateFormatString);
                (bool duplicatesCanceled, List<Snapshot> finishedAddedSnapshots) = duplicatesDialog.ShowDialog(redundant);

                if (duplicatesCanceled) return;

                // Snapshots the user keeps in the duplicates dialog replace the existing ones with
                // the same dates. Redundant ones not returned are dropped, so the existing
                // snapshot stays.
                replacedDates.AddRange(finishedAddedSnapshots.Select(s => s.DataDate));
                finalAddedSnapshots.AddRange(finishedAddedSnapshots);
            }

            // Removing by date before adding keeps the incoming snapshots with those dates out of
            // the removal.
            Project newProject = ProjectVM.Project.RemoveSnapshots(replacedDates)
                                                    .AddSnapshots(finalAddedSnapshots);

            // The selected date is saved before the project is swapped; DateTime.MinValue stands
            // for no selection.
            DateTime selectedDataDate = ProjectVM.SelectedSnapshot != null ? ProjectVM.SelectedSnapshot!.DataDate : DateTime.MinValue;
            ProjectVM.Project = newProject;

            // If swapping the project cleared the selection, the snapshot with the saved date is
            // reselected, which may be its replacement.
            if (ProjectVM.SelectedSnapshot == null && ProjectVM.Snapshots.Any(s => s.DataDate == selectedDataDate))
                ProjectVM.SelectedSnapshot = ProjectVM.Snapshots.Where(s => s.DataDate == selectedDataDate).FirstOrDefault();

            if (ProjectVM.SelectedSnapshot != null)
            {
                // A selection that is not among the new snapshots moves to the first added one,
                // when there is one.
                if (!finalAddedSnapshots.Contains(ProjectVM.SelectedSnapshot) && finalAddedSnapshots.FirstOrDefault() != null)
                    ProjectVM.SelectedSnapshot = finalAddedSnapshots.FirstOrDefault();
            }
            else
                ProjectVM.SelectedSnapshot = (finalAddedSnapshots.Where(s => finalAddedSnapshots.Max(f => f.DataDate) == s.DataDate).FirstOrDefault() ?? finalAddedSnapshots.LastOrDefault());

            Log.Logger.IncrementCounter("Manage Project - snapshots added");
            // Adding may take the count from zero to above zero, which changes CanAccept.
            SignalDerivedPropertyChanged(nameof(CanAccept));
        }

        private List<Snapshot> GetRedundantSnapshots(List<Snapshot> snapshots)
        {
            return snapshots.Where(s1 => ProjectVM.Snapshots.Any(s2 => s1.DataDate == s2.DataDate)).ToList();
        }

        public (bool canceled, bool confirmDelete, string name, List<Snapshot> Snapshots, bool modified) ShowDialog(ProjectViewModel project)
        {
            // Flag values are copied because the dialog changes Rebaselined on the same snapshot
            // objects the caller holds.
            var initialSnapshots = project.Snapshots.Select(s => s.Rebaselined).ToImmutableList();
            // Keeps the original snapshot objects so that a cancel can restore them after adds or
            // deletes swapped the project.
            var snapshotsBefore = project.Snapshots;

            // Owned by the main window, so the dialog stays on top of it while modal.
            dialog.Owner = Application.Current.MainWindow;
            dialog.DataContext = this;
            dialog.ShowDialog();

            // Closing or cancelling yields canceled=true together with empty defaults, and the
            // caller must not use the other fields in that case. The snapshots are shared with the
            // caller's project, so their rebaselined flags are put back.
            if (!dialog.DialogResult.GetValueOrDefault())
            {
                foreach (var (snapshot, rebaselined) in snapshotsBefore.Zip(initialSnapshots))
                    snapshot.Rebaselined = rebaselined;
                return (true, false, "", new List<Snapshot>(), false);
            }

            List<Snapshot> snaps = project.Snapshots.ToList();

            // The comparison is positional. Flags [false,true] before and [false,false] after
            // count as modified, and so does any change in snapshot count.
            if (!initialSnapshots.SequenceEqual(project.Snapshots.Select(s => s.Rebaselined).ToImmutableList()))
            {
                this.modified = true;
                Log.Logger.IncrementCounter("Manage Project - re-baselined");
            }

            // The name comes from the text box, not from ProjectVM.Name.
            return (false, this.deleteConfirm, dialog.txtProjectName.Text, snaps, this.modified);
        }

        /// <summary>
        /// Returns null when the user cancels, picks no files, hits a read error, or backs out of
        /// the add dialog; otherwise it returns a project with date-sorted snapshots and the
        /// default categories.
        /// </summary>
        public static async Task<Project?> CreateProject(DataProcurer procurer, List<string> existingNames, string dateFormat)
        {
            Mouse.OverrideCursor = Cursors.Arrow;
            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                RestoreDirectory = true,
                Title = "Select the XER file(s) to analyze...",
                Filter = "xer files (*.xer)|*.xer|All files (*.*)|*.*",
            };

            var rc = dlg.ShowDialog(Application.Current.MainWindow);
            if (rc != true)
                return null;
            // Guards a dialog that reports success with no files chosen.
            if (dlg.FileNames.Length == 0)
                return null;

            var filenames = dlg.FileNames;
            List<Snapshot> addedSnapshots = new List<Snapshot>();
            foreach (var filename in filenames)
            {
                try
                {
                    var snapshots = await procurer.ProcureSnapshots(filename);
                    addedSnapshots.AddRange(snapshots);
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error encountered creating the new project: " + e.Message, "Error", MessageBoxButton.OK);
                    // swallow intentionally
                    return null;
                }
            }

            // Proposes the most common first word of the snapshots' long names. "Alpha Phase 1",
            // "Alpha Phase 2" and "Beta X" give "Alpha". Ties go to the word seen first, since
            // GroupBy keeps first-seen order and OrderByDescending is stable. No snapshots gives
            // null.
            var projectName = addedSnapshots.Select(s => s.LongName.Split(" ").FirstOrDefault()).GroupBy(n => n).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
            projectName?.Replace("'", "''");
            var (canceled, chosenName, addedSnaps, _, deleteProject) = new AddSnapshotDialogViewModel(true, procurer, dateFormat).ShowDialog(true, addedSnapshots, projectName, existingNames);
            if (canceled) return null;
            if (deleteProject) return null;
            if (addedSnaps == null) return null;

            // Sorted by DataDate, oldest first, before the project is built.
            addedSnaps.Sort((s1, s2) => s1.DataDate.CompareTo(s2.DataDate));
            Project newProject = new Project(chosenName, InitializeSelectedCategories(), addedSnaps.ToImmutableList(), 0);
            Log.Logger.IncrementCounter("Project created");
            return newProject;
        }

        /// <summary>
        /// Every new project starts with these five categories selected.
        /// </summary>
        private static ImmutableList<Categories> InitializeSelectedCategories()
        {
            return ImmutableList.Create(new Categories[] { Categories.DCMA, Categories.DECM, Categories.DOE, Categories.GAO, Categories.Belrovel });
        }

        /// <summary>
        /// SelectedSnapshot only gates the call and names the single-item prompt; the list view's
        /// full multi-selection is what gets deleted.
        /// </summary>
        private void DeleteSnapshot()
        {
            if (SelectedSnapshot == null) return;
            try
            {
                var selectedSnapshots = dialog.SnapshotListview.SelectedItems.Cast<Snapshot>().ToList();
                List<DateTime> dateCollection = new List<DateTime>();

                string message = "";
                string header = "";
                if (selectedSnapshots.Count > 1)
                {
                    message = "Do you want to delete the " + selectedSnapshots.Count + " selected snapshots?\nThe snapshots will be removed from LORVEVEL, but nothing will be deleted from your filesystem.";
                    header = "Delete Snapshots";
                }
                else
                {
                    message = "Do you want to delete the snapshot \"" + SelectedSnapshot.ProjectId + "\"?\nThe snapshot will be removed from LORVEVEL, but nothing will be deleted from your filesystem.";
                    header = "Delete Snapshot";
                }

                bool yesNo = new YesNoDialogViewModel().ShowDialog(message, header, dialog, 300, 180);

                if (yesNo)
                {
                    dateCollection = selectedSnapshots.Select(s => s.DataDate).ToList();
                    Project newProject = ProjectVM.Project.RemoveSnapshots(dateCollection);
                    ProjectVM.Project = newProject;
                    // If the selected snapshot was removed, the first remaining one is selected,
                    // or null when none are left.
                    if (!ProjectVM.Project.Snapshots.Contains(ProjectVM.SelectedSnapshot))
                        ProjectVM.SelectedSnapshot = ProjectVM.Project.Snapshots.FirstOrDefault();

                    // Deleting the last snapshot turns CanAccept false.
                    SignalDerivedPropertyChanged(nameof(CanAccept));
                    Log.Logger.IncrementCounter("Manage Project - snapshot deleted");
                }
            }
            catch (Exception e)
            {
                // The dialog closes first; the original exception is logged and a generic one
                // propagates.
                dialog.Close();
                Log.Error(e, "DeleteSnapshot error");
                throw new Exception("Delete Snapshot error");
            }
        }

        private void DeleteProject()
        {
            try
            {
                bool yesNo = new YesNoDialogViewModel().ShowDialog("Do you want to delete the project \"" + ProjectVM.Name + "\"?\nThe project and all snapshots will be removed from LORVEVEL, but nothing will be deleted from your filesystem.", "Delete Project", dialog, 300, 200);

                if (yesNo)
                {
                    deleteConfirm = true;
                    // A true result sends ShowDialog down its accept path, which returns
                    // confirmDelete as true.
                    dialog.DialogResult = true;
                    dialog.Close();
                    Log.Logger.IncrementCounter("Manage Project - project deleted");
                }
            }
            catch (Exception e)
            {
                dialog.Close();
                Log.Error(e, "DeleteProject error");
                throw new Exception("Delete Project error");
            }
        }

        public Action? CloseAction { get; set; }
        /// <summary>
        /// One window per view model. A closed WPF window cannot be shown again, so each instance
        /// supports a single ShowDialog.
        /// </summary>
        private ManageProjectDialog dialog = new ();
    }
}
