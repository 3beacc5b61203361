using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Framework;
using LORVEVEL.Core;
using LORVEVEL.Services;

namespace LORVEVEL
{
    /// <summary>
    /// View model of MainWindow: the saved projects, the scorecard of the selected project's
    /// selected snapshot, and the detail pane of one metric.
    /// </summary>
    public class MainViewModel : ViewModel
    {
        private readonly DataProcurer dataProcurer;
        private readonly GradingSchemeService gradingSchemeService;
        private readonly PersistenceService persistenceService;
        private readonly string productName;
        private readonly string version;
        private readonly AppManager appManager;

        private string selectedProjectName = "";
        private MetricDetailViewModel? detailMetricVM;
        private bool isDetailOpen;
        private Visibility overviewVisibility = Visibility.Visible;

        /// <summary>
        /// Counts scoring runs, so the result of a run overtaken by a later one is dropped.
        /// </summary>
        private int scoringRun;

        public MainViewModel(DataProcurer dataProcurer, GradingSchemeService gradingSchemeService, PersistenceService persistenceService, string productName, string version, AppManager appManager)
        {
            this.dataProcurer = dataProcurer;
            this.gradingSchemeService = gradingSchemeService;
            this.persistenceService = persistenceService;
            this.productName = productName;
            this.version = version;
            this.appManager = appManager;

            ClosingCommand = new RelayCommand(_ => ExecuteClosing(), CanExecute);
            OpenDetailCommand = new RelayCommand(p => _ = OpenDetail(p as ScorecardRowViewModel), CanExecute);
            NewProjectCommand = new RelayCommand(_ => _ = NewProject(), CanExecute);
            ManageProjectCommand = new RelayCommand(_ => ManageProject(), CanExecute);
            PreferencesCommand = new RelayCommand(_ => Preferences(), CanExecute);
            ExportExcelCommand = new RelayCommand(_ => _ = ExportExcel(), CanExecute);
            UserGuideCommand = new RelayCommand(_ => UserGuide(), CanExecute);

            load();
        }

        public string Title => productName + " " + version;

        public ObservableCollection<ProjectViewModel> Projects { get; } = new ObservableCollection<ProjectViewModel>();

        /// <summary>
        /// The project named by SelectedProjectName, so a project taken out of Projects and added
        /// again is selected again.
        /// </summary>
        public ProjectViewModel? SelectedProject
        {
            get => Projects.FirstOrDefault(p => p.Name == selectedProjectName);
            set
            {
                // A picker whose list is cleared writes null; the name is kept.
                if (value == null) return;
                SelectedProjectName = value.Name;
            }
        }

        public string SelectedProjectName
        {
            get => selectedProjectName;
            set
            {
                SetField(ref selectedProjectName, value);
                SelectedSnapshotPropertyChanged();
            }
        }

        /// <summary>
        /// The selected project's selected snapshot. A picker whose list changes writes null,
        /// which is ignored.
        /// </summary>
        public Snapshot? SelectedSnapshot
        {
            get => SelectedProject?.SelectedSnapshot;
            set
            {
                var projectVM = SelectedProject;
                if (projectVM == null || value == null) return;
                projectVM.SelectedSnapshot = value;
            }
        }

        public MetricDetailViewModel? DetailMetricVM
        {
            get => detailMetricVM;
            set => SetField(ref detailMetricVM, value);
        }

        public bool IsDetailOpen
        {
            get => isDetailOpen;
            set => SetField(ref isDetailOpen, value);
        }

        public Visibility OverviewVisibility
        {
            get => overviewVisibility;
            set => SetField(ref overviewVisibility, value);
        }

        #region Commands
        // Each command is an ICommand property set in the constructor.

        public ICommand ClosingCommand { get; }

        /// <summary>
        /// Opens the detail pane for the scorecard row given as the parameter.
        /// </summary>
        public ICommand OpenDetailCommand { get; }

        public ICommand NewProjectCommand { get; }
        public ICommand ManageProjectCommand { get; }
        public ICommand PreferencesCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand UserGuideCommand { get; }

        private bool CanExecute(object parameter)
        {
            return true;
        }

        private string DateFormatString => persistenceService.ReadSetting(new PersistenceService.AP6Setting("DateFormat")) ?? "g";

        /// <summary>
        /// Builds a project from chosen .xer files, saves it, and selects it. The database assigns
        /// the id, so the project is read back by name after the save.
        /// </summary>
        private async Task NewProject()
        {
            try
            {
                var project = await ManageProjectDialogViewModel.CreateProject(dataProcurer, Projects.Select(p => p.Name).ToList(), DateFormatString);
                if (project == null) return;

                // A saved project left out of this session at the start-up review would otherwise
                // share the name.
                persistenceService.DeleteProjectIfFound(project.Name);
                persistenceService.SaveNewProject(project);
                var id = persistenceService.ReadProjectByName(project.Name)?.Id ?? 0;
                var projectVM = new ProjectViewModel(new Project(project.Name, project.SelectedCategories, project.Snapshots, id));
                projectVM.SelectedSnapshot = project.Snapshots.Last();
                add(projectVM);
                SelectedProjectName = project.Name;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "NewProject error");
                MessageBox.Show("Unable to create the project.", "Error", MessageBoxButton.OK);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Opens the selected project in the manage dialog on a copy, so a cancel changes
        /// nothing; then saves the result, or deletes the project, and rescores.
        /// </summary>
        private void ManageProject()
        {
            var projectVM = SelectedProject;
            if (projectVM == null) return;

            try
            {
                var copy = new ProjectViewModel(projectVM.Project);
                copy.SelectedSnapshot = projectVM.SelectedSnapshot;
                var (canceled, confirmDelete, name, snapshots, modified) =
                    new ManageProjectDialogViewModel(copy, dataProcurer, Projects.Select(p => p.Name).ToList(), DateFormatString).ShowDialog(copy);
                Mouse.OverrideCursor = null;
                if (canceled) return;

                if (confirmDelete)
                {
                    persistenceService.DeleteProject(projectVM.Project);
                    Projects.Remove(projectVM);
                    SelectedProjectName = Projects.FirstOrDefault()?.Name ?? "";
                    return;
                }
                if (!modified) return;

                projectVM.Project = new Project(name, projectVM.GetSelectedCategories(), snapshots.OrderBy(s => s.DataDate).ToImmutableList(), projectVM.Project.Id);
                if (copy.SelectedSnapshot != null) projectVM.SelectedSnapshot = copy.SelectedSnapshot;
                persistenceService.SaveProjects(new List<(Project, DateTime)> { (projectVM.Project, projectVM.SelectedSnapshot?.DataDate ?? DateTime.MinValue) });
                // Selecting by the new name rescores.
                SelectedProjectName = name;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                Log.Error(ex, "ManageProject error");
                MessageBox.Show("Unable to change the project.", "Error - " + projectVM.Name, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Date and duration format, hidden metrics and metric settings; saved, then rescored.
        /// </summary>
        private void Preferences()
        {
            try
            {
                var hiddenMetrics = persistenceService.ReadMetricVisibilitySetting();
                var configs = persistenceService.ReadAllConfigurationSettings() ?? new List<PersistenceService.MetricConfigurationSetting>();
                var metrics = dataProcurer.GetMetricDictionary().Values
                    .OrderBy(m => m.Name)
                    .Select(m =>
                    {
                        var settings = configs.Where(c => c.Guid == m.Id.ToString()).ToList();
                        return new MetricVisibilityValue(m.Id, m.Name, !hiddenMetrics.Contains(m.Id), settings.Count > 0, String.Join(", ", settings.Select(c => c.Value)));
                    })
                    .ToList();
                var durationFormat = persistenceService.ReadSetting(new PersistenceService.AP6Setting("DurationFormat")) ?? "h";

                var dialog = new PreferencesDialogViewModel(durationFormat, DateFormatString, metrics, persistenceService);
                if (!dialog.ShowDialog()) return;

                persistenceService.SaveSetting(new PersistenceService.AP6Setting("DateFormat", dialog.SelectedDateFormat.Format));
                persistenceService.SaveSetting(new PersistenceService.AP6Setting("DurationFormat", dialog.SelectedDurationFormat));
                persistenceService.SaveMetricVisibilitySetting(dialog.MetricVisibilityValues.Where(m => !m.IsSelected).Select(m => m.Item.Id).ToImmutableArray());
                if (dialog.WasConfigured)
                {
                    persistenceService.SaveMetricConfigurationSetting(dialog.ConfigList);
                }
                SelectedSnapshotPropertyChanged();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Preferences error");
                MessageBox.Show("Unable to save the preferences.", "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Writes the scorecard of the selected snapshot, with the chosen detail and coach pages,
        /// to a new workbook and says where it is.
        /// </summary>
        private async Task ExportExcel()
        {
            var projectVM = SelectedProject;
            var snapshot = projectVM?.SelectedSnapshot;
            if (projectVM?.DisplayedRows == null || snapshot == null) return;

            var dialog = new ExcelDialogViewModel();
            if (!dialog.ShowDialog()) return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var project = projectVM.Project;
                var rows = projectVM.DisplayedRows.SourceCollection.Cast<ScorecardRowViewModel>();
                var outputItems = await ScorecardBuilder.CreateOutputItems(rows, project, snapshot, projectVM.GetSelectedCategories(), persistenceService.ReadMetricVisibilitySetting(),
                    dialog.DoDetail, dialog.DoCoach, this, dataProcurer, gradingSchemeService, persistenceService);
                var output = new OutputService(productName, OutputService.OutputType.Excel, project, snapshot, outputItems, project.Snapshots.IndexOf(snapshot), DateFormatString);
                output.OutputExcel();
                Mouse.OverrideCursor = null;
                // With no row shown, OutputExcel writes no file.
                MessageBox.Show(System.IO.File.Exists(output.FileName) ? "The workbook was written to " + output.FileName : "There was nothing to export.", "Export to Excel", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                Log.Error(ex, "ExportExcel error");
                MessageBox.Show("Unable to export to Excel: " + ex.Message, "Error - " + projectVM.Name, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// The guide page shipped next to the program.
        /// </summary>
        private void UserGuide()
        {
            var dialog = new UserGuideDialog(System.IO.Path.Combine(AppContext.BaseDirectory, "UserGuide.html"))
            {
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Saves the projects, then closes the window. It runs inside Window_Closing, which
        /// cancels that request; the Close queued here is the second request, which goes through.
        /// </summary>
        private void ExecuteClosing()
        {
            try
            {
                persistenceService.SaveProjects(Projects
                    .Select(p => (p.Project, p.SelectedSnapshot?.DataDate ?? DateTime.MinValue))
                    .ToList());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ClosingCommand error");
                MessageBox.Show("Unable to save the projects.", "Error", MessageBoxButton.OK);
            }

            var window = Application.Current.MainWindow;
            window?.Dispatcher.BeginInvoke(new Action(window.Close));
        }

        private async Task OpenDetail(ScorecardRowViewModel? row)
        {
            var projectVM = SelectedProject;
            if (row == null || projectVM?.SelectedSnapshot == null) return;

            try
            {
                var detail = new MetricDetailViewModel(projectVM.SelectedSnapshot, projectVM.Snapshots, row, this, dataProcurer, gradingSchemeService, persistenceService);
                // Set before the pane shows: MainWindow reads its columns when the pane becomes
                // visible.
                DetailMetricVM = detail;
                OverviewVisibility = Visibility.Collapsed;
                IsDetailOpen = true;
                await detail.Init(dataProcurer);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OpenDetail error");
                MessageBox.Show("Unable to show the detail of this metric.", "Error - " + row.Name, MessageBoxButton.OK);
            }
        }
        #endregion

        /// <summary>
        /// Scores the selected project at its selected snapshot and shows the rows of its
        /// selected categories that are not hidden. An open detail pane follows the new scores.
        /// </summary>
        public async void SelectedSnapshotPropertyChanged()
        {
            var run = ++scoringRun;
            SignalDerivedPropertyChanged(nameof(SelectedProject));
            SignalDerivedPropertyChanged(nameof(SelectedSnapshot));

            var projectVM = SelectedProject;
            if (projectVM == null) return;

            var snapshots = projectVM.Snapshots;
            if (projectVM.SelectedSnapshot == null || !snapshots.Contains(projectVM.SelectedSnapshot))
            {
                // Setting it raises SelectedSnapshotChanged, which scores again.
                if (snapshots.Count > 0) projectVM.SelectedSnapshot = snapshots.Last();
                return;
            }

            try
            {
                var snapshotIndex = snapshots.IndexOf(projectVM.SelectedSnapshot);
                var analysis = await dataProcurer.ProcureMetricSeries(snapshots);
                if (run != scoringRun) return;

                // Errors is null when every metric was calculated; otherwise it holds one entry per
                // metric, empty where that metric had no problem, and no series come back.
                var errors = analysis.Errors?.Where(e => e.Length > 0).Distinct().ToList();
                if (errors != null && errors.Count > 0)
                {
                    MessageBox.Show(string.Join(Environment.NewLine, errors), "Error - " + projectVM.Name, MessageBoxButton.OK);
                }

                var dateFormatString = DateFormatString;
                var rows = analysis.MetricSeries
                    .Select(series => ScorecardBuilder.CreateScorecardRow(series, snapshotIndex, snapshots, doShowTips: true, dateFormatString))
                    .OfType<ScorecardRowViewModel>()
                    .ToList();
                var hiddenMetrics = persistenceService.ReadMetricVisibilitySetting();

                projectVM.DisplayedRows = new ListCollectionView(rows)
                {
                    Filter = r => ScorecardBuilder.IsRowShown((ScorecardRowViewModel)r, projectVM.GetSelectedCategories(), hiddenMetrics)
                };

                if (DetailMetricVM != null)
                {
                    var detailRow = rows.FirstOrDefault(r => r.Guid == DetailMetricVM.Row.Guid);
                    if (detailRow != null)
                    {
                        await OpenDetail(detailRow);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SelectedSnapshotPropertyChanged error");
                MessageBox.Show("Unable to score this project.", "Error - " + projectVM.Name, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Loads the grading schemes, then the saved projects, each snapshot rebuilt from its
        /// file, and selects the first project. A project with snapshots that can't be read or
        /// fail validation is reviewed first: OK keeps the chosen snapshots and saves the project
        /// so, Delete project deletes it, Cancel leaves it out of this session as it was saved.
        /// </summary>
        private async void load()
        {
            try
            {
                await gradingSchemeService.LoadScheme();

                foreach (var saved in persistenceService.ReadSavedProjects())
                {
                    var snapshots = new List<Snapshot>();
                    foreach (var s in saved.Snapshots)
                    {
                        var (info, error) = await dataProcurer.ProcureProjectInfoByXerId(s.Path, s.XerId);
                        if (info == null)
                        {
                            Log.Warning("saved snapshot not loaded: {error}", s.Path + ": " + error);
                            // A row of the review below, without project info; it can't be chosen.
                            var unread = new Snapshot(s.DataDate, s.Path, s.LongName ?? "", s.XerProjectId, s.XerId, null!, s.Rebaselined);
                            unread.SetProblem(error);
                            snapshots.Add(unread);
                            continue;
                        }
                        snapshots.Add(new Snapshot(s.DataDate, s.Path, info.ProjectName, info.ProjectId, s.XerId, new ProjectInfoForLORVEVEL(info), s.Rebaselined));
                    }

                    var ordered = snapshots.OrderBy(s => s.DataDate).ToImmutableList();
                    var readable = ordered.Where(s => s.ProjectInfo != null).ToImmutableList();
                    // As when a snapshot is added: each schedule is parsed and cached once here, so
                    // the metrics, scored in parallel, never parse the same file at the same time.
                    var validation = await dataProcurer.ValidateSnapshots(readable);
                    foreach (var (snapshot, check) in readable.Zip(validation.Errors).Where(p => p.Second.Error.Length > 0))
                    {
                        snapshot.SetProblem(check.Error);
                    }
                    var failed = ordered.Where(s => !string.IsNullOrEmpty(s.Problem)).ToList();
                    if (failed.Count > 0)
                    {
                        var rows = ordered.Select(s => new SelectionViewModel<Snapshot>(!failed.Contains(s), s, failed.Contains(s)) { Problem = s.Problem ?? "" }).ToList();
                        var (canceled, _, chosen, _, deleteProject) = new AddSnapshotDialogViewModel(false, dataProcurer, DateFormatString, "Snapshots of \"" + saved.Name + "\" that could not be loaded")
                            .ShowDialog(false, ordered, saved.Name, null, rows);
                        if (deleteProject)
                        {
                            persistenceService.DeleteProject(new Project(saved.Name, saved.SelectedCategories, ordered, saved.Id));
                            continue;
                        }
                        if (canceled) continue;
                        ordered = chosen.OrderBy(s => s.DataDate).ToImmutableList();
                    }
                    var projectVM = new ProjectViewModel(new Project(saved.Name, saved.SelectedCategories, ordered, saved.Id));
                    projectVM.SelectedSnapshot = ordered.LastOrDefault(s => s.DataDate == saved.SelectedDataDate) ?? ordered.Last();
                    if (failed.Count > 0)
                        persistenceService.SaveProjects(new List<(Project, DateTime)> { (projectVM.Project, projectVM.SelectedSnapshot?.DataDate ?? DateTime.MinValue) });
                    add(projectVM);
                }

                SelectedProjectName = Projects.FirstOrDefault()?.Name ?? "";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "MainViewModel load error");
                MessageBox.Show("Unable to load the saved projects.", "Error", MessageBoxButton.OK);
            }
        }

        private void add(ProjectViewModel projectVM)
        {
            projectVM.SelectedSnapshotChanged += () =>
            {
                if (projectVM == SelectedProject) SelectedSnapshotPropertyChanged();
            };
            projectVM.SnapshotsChanged += () =>
            {
                if (projectVM == SelectedProject) SelectedSnapshotPropertyChanged();
            };
            // A category check box changes which rows show.
            projectVM.PropertyChanged += (_, e) =>
            {
                if (projectVM == SelectedProject && e.PropertyName != null && e.PropertyName.EndsWith("Checked"))
                {
                    projectVM.DisplayedRows?.Refresh();
                }
            };
            Projects.Add(projectVM);
        }
    }
}
