/*
 * Backs the detail pane for one scorecard metric: it picks the metric's help page, lists the
 * activities the metric matched in one snapshot, and lets the user edit or reset the metric's
 * grading thresholds. Init must run after construction to fill Rows. It takes the matched ids from
 * the row's calculation, and GetActivityDetails then loads the schedule on a worker thread and
 * builds one row per matched activity; it fetches baseline or previous schedules only when the
 * metric's columns ask for them. The threshold commands move EditMode between view, edit and
 * cancel and write through GradingSchemeService, then ask MainViewModel to recompute. The close
 * commands return MainViewModel to its overview.
 */
using Framework;
using Microsoft.FSharp.Core;
using Primavera;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Immutable;
using System.Collections;
using System.Threading.Tasks;
using LORVEVEL.Core;
using LORVEVEL.Services;
using System.IO;
using static LORVEVEL.Services.PersistenceService;
using Metrics = LORVEVEL.Metrics;

namespace LORVEVEL
{
    public class MetricDetailViewModel : ViewModel
    {
        /// <summary>
        /// Kept from construction; Init receives its own DataProcurer, and that one is used to load
        /// the rows.
        /// </summary>
        private readonly DataProcurer procurer;
        /// <summary>
        /// Holds the stored grading scheme for each metric Guid; this class reads, replaces and
        /// deletes the scheme for Row.Guid.
        /// </summary>
        private readonly GradingSchemeService gradingSchemeService;
        /// <summary>
        /// Full path of the HTML help page bound to the view; it is the NotYetWritten page when the
        /// metric has no page of its own.
        /// </summary>
        private string coachContent;
        /// <summary>
        /// Static and shared by every instance; it maps a metric id string to the base name of its
        /// HTML help file. Several ids share one name, e.g. the FF, FS, SF and SS out-of-sequence
        /// ids all map to "OutOfSequence", so they open the same page. GetCoachContent looks
        /// entries up by Row.Guid.ToString().
        /// </summary>
        private static IDictionary<string, string> coachDict = new Dictionary<string, string>
        {
            { Metrics.MetricIds.Logic.ToString(), "Logic" },
            { Metrics.MetricIds.Lags.ToString(), "Lags" },
            { Metrics.MetricIds.Leads.ToString(), "Leads" },
            { Metrics.MetricIds.FSRelations.ToString(), "FSRelations" },
            { Metrics.MetricIds.HardConstraints.ToString(), "HardConstraints" },
            { Metrics.MetricIds.HighFloat.ToString(), "HighFloat" },
            { Metrics.MetricIds.NegativeFloat.ToString(), "NegativeFloat" },
            { Metrics.MetricIds.HighDuration.ToString(), "HighDuration" },
            { Metrics.MetricIds.InvalidActualDates.ToString(), "InvalidActualDates" },
            { Metrics.MetricIds.Resources.ToString(), "Resources" },
            { Metrics.MetricIds.MissedActivities.ToString(), "MissedActivities" },
            { Metrics.MetricIds.CriticalPathTest.ToString(), "CriticalPathTest" },
            { Metrics.MetricIds.CriticalPathLengthIndex.ToString(), "CriticalPathLengthIndex" },
            { Metrics.MetricIds.BEI.ToString(), "BaselineExecutionIndex" },
            {Metrics.MetricIds.DanglingLogic06A204b.ToString(), "DanglingLogic06A204b" },
            {Metrics.MetricIds.Lags06A205a.ToString(), "Lags06A205a" },
            {Metrics.MetricIds.HardConstraints06A209a.ToString(), "HardConstraints06A209a" },
            {Metrics.MetricIds.LOEActivitiesWithSuccessors06A210a.ToString(), "LOEActivitiesWithSuccessors06A210a" },
            {Metrics.MetricIds.FFOutOfSequenceActivities06A212a.ToString(), "OutOfSequenceActivities06A212a" },
            {Metrics.MetricIds.FSOutOfSequenceActivities06A212a.ToString(), "OutOfSequenceActivities06A212a" },
            {Metrics.MetricIds.SFOutOfSequenceActivities06A212a.ToString(), "OutOfSequenceActivities06A212a" },
            {Metrics.MetricIds.SSOutOfSequenceActivities06A212a.ToString(), "OutOfSequenceActivities06A212a" },
            {Metrics.MetricIds.MissingBaselineDates06A501a.ToString(), "MissingBaselineDates06A501a" },
            {Metrics.MetricIds.ModifiedActualStarts06A504a.ToString(), "ModifiedActualStarts06A504a" },
            {Metrics.MetricIds.ModifiedActualFinishes06A504b.ToString(), "ModifiedActualFinishes06A504b" },
            {Metrics.MetricIds.InvalidActualDates06A506a.ToString(), "InvalidActualDates06A506a"},
            {Metrics.MetricIds.ForecastDatesRidingStatusDate06A506c.ToString(), "ForecastDatesRidingStatusDate06A506c"},
            {Metrics.MetricIds.ConstrainedByDate.ToString(), "ConstrainedDates" },
            {Metrics.MetricIds.TotalActivityCount.ToString(), "ActivityCount"},
            {Metrics.MetricIds.CompleteActivityCount.ToString(), "CompleteActivityCount" },
            {Metrics.MetricIds.DurationGreaterThan20.ToString(), "DurationTooLong" },
            {Metrics.MetricIds.DurationLessThan5.ToString(), "DurationTooShort" },
            {Metrics.MetricIds.EffortActivityCount.ToString(), "EffortTasks" },
            {Metrics.MetricIds.FinishOnOrBeforeConstraints.ToString(), "FinishOnOrBeforeConstraints" },
            {Metrics.MetricIds.InProgressActivityCount.ToString(), "InProgressActivityCount" },
            {Metrics.MetricIds.MilestoneActivities.ToString(), "MilestonesCriteria"},
            {Metrics.MetricIds.MissingPredecessors.ToString(), "MissingPredecessors"},
            {Metrics.MetricIds.MissingSuccessors.ToString(), "MissingSuccessors"},
            {Metrics.MetricIds.NoFinishToStartPred.ToString(), "MissingFSPredecessors"},
            {Metrics.MetricIds.NonLOEActivityCount.ToString(), "NonLOEActivityCount"},
            {Metrics.MetricIds.PredecessorsCompleteNotStarted.ToString(), "PredsCompleteTaskNotStarted"},
            {Metrics.MetricIds.StartOnOrBeforeConstraints.ToString(), "StartOnOrBeforeConstraints"},
            {Metrics.MetricIds.WBSActivityCount.ToString(), "WBSActivityCount"},
            {Metrics.MetricIds.IncompleteCriticalActivities.ToString(), "IncompleteCriticalActivities" },
            {Metrics.MetricIds.ShouldStartActivities.ToString(), "ShouldStart" },
            {Metrics.MetricIds.NotStartedActivityCount.ToString(), "NotStartedActivityCount" },
            {Metrics.MetricIds.TotalRelationshipCount.ToString(), "TotalRelationshipCount" },
            {Metrics.MetricIds.ErroneousRelationshipTypes.ToString(), "ErroneousRelationshipTypes" },
            {Metrics.MetricIds.ModifiedPredecessors.ToString(), "ModifiedPredecessors" },
            {Metrics.MetricIds.ModifiedSuccessors.ToString(), "ModifiedSuccessors" },
            {Metrics.MetricIds.ModifiedOriginalDuration.ToString(), "ModifiedOriginalDuration" },
            {Metrics.MetricIds.ModifiedRemainingDuration.ToString(), "ModifiedRemainingDuration" },
            {Metrics.MetricIds.SuspiciousActualStarts.ToString(), "SuspiciousActualStarts" },
            {Metrics.MetricIds.SuspiciousActualFinishes.ToString(), "SuspiciousActualFinishes" },
            {Metrics.MetricIds.LOEActivityCount.ToString(), "LOEActivityCount" },
            {Metrics.MetricIds.DuplicateNames.ToString(), "DuplicateNames" },
            {Metrics.MetricIds.FractionalDurations.ToString(), "FractionalDurations" },
            {Metrics.MetricIds.SuspiciousProjectPlannedStart.ToString(), "SuspiciousProjectPlannedStart" },
            {Metrics.MetricIds.FFOutOfSequence.ToString(), "OutOfSequence" },
            {Metrics.MetricIds.FSOutOfSequence.ToString(), "OutOfSequence" },
            {Metrics.MetricIds.SFOutOfSequence.ToString(), "OutOfSequence" },
            {Metrics.MetricIds.SSOutOfSequence.ToString(), "OutOfSequence" },
            {Metrics.MetricIds.HighFloatBelrovel.ToString(), "HighFloatBelrovel" },
            {Metrics.MetricIds.HighDurationBelrovel.ToString(), "HighDurationBelrovel" },
        };
        /// <summary>
        /// The scorecard row this detail shows; it supplies the metric Guid, its grading elements,
        /// the calculation holding the matched ids, and the series whose metric lists the columns
        /// to fill.
        /// </summary>
        public ScorecardRowViewModel Row { get; }

        /// <summary>
        /// The snapshot being detailed: its ProjectInfo selects the schedule to load, its DataDate
        /// marks the current sparkline point, and its ProjectId titles the error boxes.
        /// </summary>
        private readonly Snapshot snapshot;
        /// <summary>
        /// Paired by position with Row.Series.Samples: MetricSampleToSparklineSample reads
        /// snapshots[idx] for the idx-th sample, so this list needs at least as many entries as
        /// there are samples, in the same order.
        /// </summary>
        private readonly ImmutableList<Snapshot> snapshots;
        /// <summary>
        /// The project read where Mvm is null (the export path passes no MainViewModel).
        /// </summary>
        private readonly Project? project;

        /// <summary>
        /// Holds an EditModeEnum value (view, edit or cancel), typed as Enum so the view can bind
        /// to it.
        /// </summary>
        private Enum editMode;
        /// <summary>
        /// The setter raises change notification through SetField, which the view uses to switch
        /// between showing and editing thresholds.
        /// </summary>
        public Enum EditMode
        {
            get { return editMode; }
            set { SetField(ref editMode, value); }
        }

        /// <summary>
        /// Source of the DateFormat and DurationFormat settings read each time rows are built.
        /// </summary>
        private readonly PersistenceService persistenceService;

        /// <summary>
        /// Empty until Init finishes; the Rows setter replaces the whole array at once.
        /// </summary>
        private ImmutableArray<ActivityRowViewModel> rows;

        /// <summary>
        /// Set once in the constructor; no other code here changes it.
        /// </summary>
        private bool isThresholdModified;

        /// <summary>
        /// Starts empty; EditThreshold fills it and OKThreshold parses it.
        /// </summary>
        private string thresholdValues = "";

        /// <summary>
        /// Computed once in the constructor, so it does not follow later threshold edits or resets.
        /// </summary>
        public bool IsThresholdEditable { get; }

        /// <summary>
        /// Used to restore the overview on close and to re-raise the snapshot change after a
        /// threshold edit.
        /// </summary>
        public MainViewModel Mvm { get; }

        /// <summary>The date format the rows were built with; the date columns show it too.</summary>
        public string DateFormatString { get; private set; } = "g";
        /// <summary>
        /// Both sparkline commands do something only while Shift is held; the single- and
        /// double-click handlers behave the same.
        /// </summary>
        public ICommand DetailSparklineDoubleClickedCommand { get; set; }
        public ICommand DetailSparklineSingleClickedCommand { get; set; }

        public ICommand CloseDetailCommand { get; set; }

        public ICommand EditThresholdCommand { get; set; }

        public ICommand ResetThresholdCommand { get; set; }

        public ICommand CancelThresholdCommand { get; set; }

        public ICommand OKThresholdCommand { get; set; }

        /// <summary>
        /// Expects the KeyEventArgs of the key press as its command parameter.
        /// </summary>
        public ICommand EscapeCloseDetailCommand { get; set; }

        /// <summary>
        /// Expects a List&lt;double&gt; of new threshold values as its command parameter; any other
        /// parameter is ignored.
        /// </summary>
        public ICommand ThresholdsEditedCommand { get; set; }

        /// <summary>
        /// project is optional and is read only when mvm is null; rows stay empty until Init is
        /// awaited.
        /// </summary>
        public MetricDetailViewModel(
            Snapshot snapshot,
            ImmutableList<Snapshot> snapshots,
            ScorecardRowViewModel metricRow,
            MainViewModel mvm,
            DataProcurer procurer,
            GradingSchemeService gradingSchemeService,
            PersistenceService persistenceService,
            Project? project = null)
        {
            this.procurer = procurer;
            this.project = project;
            this.gradingSchemeService = gradingSchemeService;
            this.persistenceService = persistenceService;

            this.Row = metricRow;
            // True only when the service reports a changed scheme for this metric and the row has
            // at least one grading element; with zero elements it stays false even if the scheme
            // is marked as changed.
            IsThresholdModified = gradingSchemeService.IsGradingSchemeModified(Row.Guid) && metricRow.GradingSchemeElements.Length > 0;
            // A row with one element and no stored change cannot be edited; a row with two or more
            // elements, or any modified row, can be.
            IsThresholdEditable = IsThresholdModified || metricRow.GradingSchemeElements.Length > 1;
            // Writes the field directly, so no change notification is raised while the object is
            // still being built.
            editMode = EditModeEnum.view;
            // GetCoachContent returns "" when the metric has no entry or its file is missing, and
            // that case is caught below.
            coachContent = GetCoachContent(Row.Guid.ToString());
            if(coachContent.Equals(""))
            {
                // The fallback path is built from the process's current directory, the same root
                // GetCoachContent uses, and is not checked for existence.
                coachContent = Directory.GetCurrentDirectory() + "\\education\\p6\\NotYetWritten.html";
            }

            this.snapshot = snapshot;
            this.snapshots = snapshots;
            // Rows starts empty, so the view shows no activities until Init completes.
            rows = ImmutableArray<ActivityRowViewModel>.Empty;

            // Every command uses CanExecute, which returns true, so the commands are always
            // enabled.
            DetailSparklineDoubleClickedCommand = new RelayCommand(_ => ExecuteDetailSparkDoubleClicked(), CanExecute);
            DetailSparklineSingleClickedCommand = new RelayCommand(_ => ExecuteDetailSparkSingleClicked(), CanExecute);
            this.Mvm = mvm;
            CloseDetailCommand = new RelayCommand(_ => ExecuteDetailClose(), CanExecute);
            EditThresholdCommand = new RelayCommand(_ => EditThreshold(), CanExecute);
            ResetThresholdCommand = new RelayCommand(_ => ResetThreshold(), CanExecute);
            CancelThresholdCommand = new RelayCommand(_ => CancelThreshold(), CanExecute);
            OKThresholdCommand = new RelayCommand(_ => OKThreshold(), CanExecute);
            EscapeCloseDetailCommand = new RelayCommand(p => ExecuteEscapeDetailClose(p), CanExecute);
            ThresholdsEditedCommand = new RelayCommand(p => ExecuteThresholdsEdited(p), CanExecute);
        }

        /// <summary>
        /// Returns true for any parameter, so no command here is ever disabled.
        /// </summary>
        private bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Builds &lt;current directory&gt;\education\p6\&lt;name&gt;.html from the mapped name and
        /// returns it only if that file exists. For example, an id mapped to "Lags" gives
        /// ...\education\p6\Lags.html. An unknown id or a missing file returns "".
        /// </summary>
        private string GetCoachContent(string id)
        {
            if(coachDict.ContainsKey(id))
            {
                string eduName = coachDict[id];
                string eduPath = Directory.GetCurrentDirectory() + "\\education\\p6\\" + eduName + ".html";
                if (File.Exists(eduPath))
                {
                    return eduPath;
                }
            }
            return "";
        }

        /// <summary>
        /// Bound by the view to show the help page; setting it raises change notification.
        /// </summary>
        public string CoachContent
        {
            get { return coachContent; }
            set { SetField(ref coachContent, value); }
        }

        /// <summary>
        /// Fills Rows from the given procurer. With rethrow false, a failure shows a message box;
        /// with rethrow true, the exception reaches the caller.
        /// </summary>
        public Task Init(DataProcurer dataProcurer, bool rethrow = false)
        {
            return setRows(dataProcurer, rethrow);
        }


        /// <summary>
        /// Takes the matched activity ids from the row's calculation. Only the three activity
        /// calculation kinds carry ids; any other kind gives an empty array, which yields no rows.
        /// </summary>
        private async Task setRows(DataProcurer dataProcurer, bool rethrow)
        {
            try
            {
                ImmutableArray<Int32> ids;
                switch (Row.ScorecardCalculation)
                {

                    case ActivityCountCalculation countCalculation:
                        ids = countCalculation.MatchedIds;
                        break;
                    case ActivityDoubleCalculation doubleCalculation:
                        ids = doubleCalculation.MatchedIds;
                        break;
                    case ActivityPercentageCalculation percentageCalculation:
                        ids = percentageCalculation.MatchedIds;
                        break;
                    default:
                        ids = ImmutableArray<Int32>.Empty;
                        break;


                }

                // Setting Rows after the await replaces the whole array and notifies the view in
                // one step.
                Rows = await GetActivityDetails(ids, snapshot, dataProcurer);
            }
            catch (Exception ex)
            {
                // The log message names the metric, so a failure can be traced to the metric whose
                // rows failed to load.
                Log.Error(ex, "setRows error - " + Row.Series.Metric.Name);
                // Command-line mode opens no window: the caller handles the error.
                if (rethrow) throw;
                // Rows keeps its previous value (empty after construction) when loading fails.
                MessageBox.Show(
                "Unable to get matching rows for this metric.",
                "Error - " + snapshot.ProjectId,
                MessageBoxButton.OK
                );
            }
        }

        /// <summary>
        /// Only the constructor sets this value; the private setter still raises change
        /// notification.
        /// </summary>
        public bool IsThresholdModified
        {
            get { return isThresholdModified; }
            private set { SetField(ref isThresholdModified, value); }
        }

        /// <summary>
        /// The private setter means only setRows replaces the rows shown in the grid.
        /// </summary>
        public ImmutableArray<ActivityRowViewModel> Rows
        {
            get { return rows; }
            private set { SetField(ref rows, value); }
        }

        /// <summary>
        /// Escape or Left closes the detail the same way ExecuteDetailClose does. If the parameter
        /// is not KeyEventArgs, the cast throws; that exception, like one from a null Mvm, is
        /// caught and ignored, so the key press does nothing.
        /// </summary>
        private void ExecuteEscapeDetailClose(object args)
        {
            try
            {
                var keyEventArgs = (KeyEventArgs)args;

                if (keyEventArgs.Key == Key.Escape || keyEventArgs.Key == Key.Left)
                {
                    Mvm.OverviewVisibility = Visibility.Visible;
                    Mvm.IsDetailOpen = false;
                    Mvm.DetailMetricVM = null;
                }
            }
            catch (Exception)
            {
                //No need to do anything
            }
        }


        /// <summary>
        /// Replaces the values of the stored thresholds by position, keeping each threshold's
        /// inclusiveness and grade. For example, stored thresholds (10, inclusive, grade G1) and
        /// (20, exclusive, grade G2) with values [5, 15] become (5, inclusive, G1) and (15,
        /// exclusive, G2).
        /// </summary>
        private void ExecuteThresholdsEdited(object args)
        {
            try
            {
                // Any parameter that is not a List<double> is ignored, so a wrong binding changes
                // nothing.
                if (!(args is List<double> values))
                {
                    return;
                }

                var metricGuid = Row.Guid;
                // With no stored scheme there is nothing to edit, and the values are dropped
                // without a message.
                var existingGradingScheme = gradingSchemeService.GetGradingScheme(metricGuid);
                if (existingGradingScheme is null)
                {
                    return;
                }

                var oldThresholds = existingGradingScheme.Thresholds;
                var newThresholds = new List<GradingScheme.Threshold>();
                // The loop runs over the old thresholds, so extra values are ignored; a list with
                // fewer values throws out of range and ends in the catch below.
                for (var i = 0; i < oldThresholds.Length; i++)
                {
                    var oldThreshold = oldThresholds[i];
                    newThresholds.Add(new GradingScheme.Threshold(values[i], oldThreshold.Inclusive, oldThreshold.Grade));
                }

                // HighestGrade carries over from the old scheme; only the threshold values change.
                var newGradingScheme = new GradingScheme(
                    ImmutableArray.ToImmutableArray(newThresholds),
                    existingGradingScheme.HighestGrade
                );

                // Stores the new scheme under the metric Guid, replacing the old one, before the
                // scorecard is recomputed below.
                gradingSchemeService.SetGradingScheme(metricGuid, newGradingScheme);
                // Counts threshold edits in the log.
                Log.Logger.IncrementCounter("Edit threshold");
                // The snapshot change is re-raised, so the scorecard is recomputed with the new
                // scheme.
                Mvm.SelectedSnapshotPropertyChanged();
            }
            catch (Exception ex)
            {
                // The error box is shown even in command-line mode, since this path has no rethrow
                // option.
                Log.Error(ex, "ExecuteThresholdsEdited error");
                MessageBox.Show(
                "Unable to edit the threshold for this metric.",
                "Error - " + snapshot.ProjectId,
                MessageBoxButton.OK
                );
            }
        }

        /// <summary>
        /// Returns MainViewModel to the overview; clearing DetailMetricVM drops its reference to
        /// this view model.
        /// </summary>
        private void ExecuteDetailClose()
        {
            Mvm.OverviewVisibility = Visibility.Visible;
            Mvm.IsDetailOpen = false;
            Mvm.DetailMetricVM = null;
        }

        /// <summary>
        /// The thresholds being edited, in the scheme's order, separated by semicolons.
        /// </summary>
        public string ThresholdValues
        {
            get { return thresholdValues; }
            set { SetField(ref thresholdValues, value); }
        }

        /// <summary>
        /// Loads the stored thresholds into the edit text and enters edit mode.
        /// </summary>
        private void EditThreshold()
        {
            // Values are joined with "; ", e.g. thresholds 0.5 and 2 give "0.5; 2". With no stored
            // scheme, the null-conditional falls back to an empty sequence, so the text is "".
            ThresholdValues = String.Join("; ", gradingSchemeService.GetGradingScheme(Row.Guid)?.Thresholds.Select(t => t.Value) ?? Enumerable.Empty<double>());
            EditMode = EditModeEnum.edit;
        }

        /// <summary>
        /// EditMode is left as it is; only the stored scheme and the scorecard change.
        /// </summary>
        private void ResetThreshold()
        {
            // Deleting the stored scheme makes the metric fall back to its default grading. The
            // snapshot change is then re-raised, as after an edit, to recompute the scorecard.
            gradingSchemeService.DeleteGradingScheme(Row.Guid);
            // Counts threshold resets in the log.
            Log.Logger.IncrementCounter("Reset threshold");
            Mvm.SelectedSnapshotPropertyChanged();
        }

        /// <summary>
        /// EditModeEnum.cancel is a separate mode from EditModeEnum.view, so the view can tell a discarded edit
        /// apart from a confirmed one.
        /// </summary>
        private void CancelThreshold()
        {
            EditMode = EditModeEnum.cancel;
        }

        /// <summary>
        /// Leaves edit mode first, then parses the text and applies it.
        /// </summary>
        private void OKThreshold()
        {
            EditMode = EditModeEnum.view;
            // An entry that is not a number is left out, so too short a list reaches the error
            // message of ExecuteThresholdsEdited.
            var values = new List<double>();
            // Splitting "0.5; 2" on ';' gives "0.5" and " 2"; double.TryParse allows leading white
            // space by default and parses with the current culture, so both values are kept.
            foreach (var text in ThresholdValues.Split(';'))
            {
                if (double.TryParse(text, out var value)) values.Add(value);
            }
            ExecuteThresholdsEdited(values);
        }

        /// <summary>
        /// Runs on the thread pool through Task.Run and returns one row per matched activity, in
        /// schedule order. Any exception is logged and rethrown, so it reaches setRows.
        /// </summary>
        public async Task<ImmutableArray<ActivityRowViewModel>> GetActivityDetails(ImmutableArray<int> ids, Snapshot snapshot, DataProcurer dataProcurer)
        {
            return await Task.Run(async () =>
            {

                try
                {
                    // With a MainViewModel, the selected project is used; without one (the export
                    // path), the project given to the constructor is used.
                    var selectedProject = Mvm != null ? Mvm.SelectedProject?.Project : project;
                    if (selectedProject == null)
                    {
                        // With no project, no schedules can be fetched, so no rows are returned.
                        return ImmutableArray<ActivityRowViewModel>.Empty;
                    }
                    var info = snapshot.ProjectInfo;
                    // Loads the schedule for the snapshot's project info; its activities,
                    // relationships, calendars and calculated fields fill every row below.
                    var schedule = await dataProcurer.ProcureActivities(info);

                    // Durations are stored in minutes, and the day length in hours turns them into
                    // days. It starts at 8 and takes the default calendar's HoursPerDay. If there
                    // is no default calendar id, no calendar matches (FirstOrDefault gives null),
                    // or anything else throws, 8 is kept.
                    var dayDuration = 8d;
                    try
                    {
                        var calId = schedule.ProjectInfo.DefaultCalendarXerId.Value;
                        var defaultCal = schedule.Calendars.Where(c => c.XerId == calId).FirstOrDefault();
                        dayDuration = defaultCal.ConversionFactors.HoursPerDay;
                    }
                    catch (Exception)
                    {
                    }



                    // The metric's column list decides which extra schedules are fetched and which
                    // row fields are filled; unlisted fields stay empty.
                    var columns = Row.Series.Metric.Columns;
                    Schedule? basicBaseline = null;
                    // The baseline schedule is fetched only when a baseline date column is shown.
                    if (columns.Any(c => c == Core.Column.BaselinePlannedFinish || c == Core.Column.BaselinePlannedStart))
                    {
                        basicBaseline = await dataProcurer.ProcureBaselineSchedule(selectedProject, snapshot);
                    }

                    Schedule? previousSchedule = null;
                    UtilFs.Collections.TypedIndexArray<Relationship[]>? previousPreds = null;
                    UtilFs.Collections.TypedIndexArray<Relationship[]>? previousSuccs = null;
                    // The previous snapshot's schedule is fetched only for the Previous* columns,
                    // and its relationship tables only when previous predecessors or successors
                    // are shown. If no previous schedule is found, every Previous* field stays
                    // empty.
                    if (columns.Any(c => c == Core.Column.PreviousActualFinish || c == Core.Column.PreviousActualStart || c == Core.Column.PreviousCalculatedFieldsStart || c == Core.Column.PreviousRemainingDuration || c == Core.Column.PreviousOriginalDuration || c == Core.Column.PreviousPredecessors || c == Core.Column.PreviousSuccessors))
                    {
                        previousSchedule = await dataProcurer.ProcurePreviousSchedule(selectedProject, snapshot);
                        if (previousSchedule != null)
                        {
                            if (columns.Any(c => c == Core.Column.PreviousPredecessors || c == Core.Column.PreviousSuccessors))
                            {
                                previousPreds = previousSchedule.Predecessors;
                                previousSuccs = previousSchedule.Successors;
                            }
                        }
                    }



                    // These tables are indexed by activity Id, as the row fields below guard with
                    // Id < Length before indexing.
                    var acts = schedule.Activities;
                    var calculatedFields = schedule.ActivityCalculatedFields;
                    // ids.Contains is a linear search, and rows follow the order of
                    // schedule.Activities, not the order of ids.
                    var filtered = schedule.Activities.Where(a => ids.Contains(a.Id));
                    var preds = schedule.Predecessors;
                    var succs = schedule.Successors;
                    // Built over all activities; ToDictionary throws on a repeated Id, which ends
                    // in the catch below.
                    var idxToCode = acts.ToDictionary(a => a.Id, a => a.Code);
                    var list = new List<ActivityRowViewModel>();
                    // DateFormatString is set here from the worker thread so the date columns use
                    // the same format as the text built below; "g" is used when the setting is
                    // absent.
                    var dateString = DateFormatString = persistenceService.ReadSetting(new AP6Setting("DateFormat")) ?? "g";
                    // "d" shows days, "h" hours (the default), and any other value shows raw
                    // minutes; see getDurationString.
                    var durationString = persistenceService.ReadSetting(new AP6Setting("DurationFormat")) ?? "h";
                    foreach (var activity in filtered)
                    {
                        // Baseline and previous activities are matched by Code, so an activity
                        // missing from those schedules gets null and its baseline or previous
                        // fields stay empty.
                        var basicBaselineActivity = basicBaseline != null ? GetActivityByCode(basicBaseline, activity.Code) : null;


                        var previousSnapshotActivity = previousSchedule != null ? GetActivityByCode(previousSchedule, activity.Code) : null;
                        // FirstOrDefault gives 0 when no code matches, but 0 is also a valid id, so
                        // previousSnapshotActivity tells whether the code was found.
                        var previousSnapshotActivityId = previousSchedule != null ? GetIdFromSchedule(previousSchedule, activity.Code) : 0;
                        // Each field is filled only when the metric lists its column; otherwise it
                        // gets DateTime.MinValue or "". Missing F# option dates also become
                        // DateTime.MinValue. Relationship fields join one entry per relationship
                        // with "**||** ". The Id < Length checks keep the indexing inside the
                        // relationship and calculated-field tables. Previous predecessors and
                        // successors are formatted with the Predecessors and Successors columns,
                        // so they read like the current ones.
                        list.Add(new ActivityRowViewModel(
                            activity.Name,
                            activity.Code,
                            activity.ActivityType,
                            columns.Contains(Core.Column.ActualStart) ? activity.ActualStart.IsNone ? DateTime.MinValue : activity.ActualStart.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.ActualFinish) ? activity.ActualFinish.IsNone ? DateTime.MinValue : activity.ActualFinish.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.Predecessors) && activity.Id < preds.Length ? String.Join("**||** ", ReturnPredecessorValues(schedule, preds[activity.Id], Core.Column.Predecessors, durationString, dayDuration)) : "",
                            columns.Contains(Core.Column.Successors) && activity.Id < succs.Length ? String.Join("**||** ", ReturnSuccessorValues(schedule, succs[activity.Id], Core.Column.Successors, durationString, dayDuration)) : "",
                            columns.Contains(Core.Column.ActivityConstraint) ? GetConstraintString(activity, dateString) : "",
                            columns.Contains(Core.Column.OriginalDuration) ? getDurationString(activity.OriginalDuration, durationString, dayDuration) : "",
                            columns.Contains(Core.Column.PlannedFinish) ? activity.PlannedFinish.IsNone ? DateTime.MinValue : activity.PlannedFinish.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.RemainingDuration) ? getDurationString(activity.RemainingDuration, durationString, dayDuration) : "",
                            columns.Contains(Core.Column.WBS) ? GetWBSFullCode(schedule, activity.WbsId) : "",
                            columns.Contains(Core.Column.CalculatedFieldsStart) && activity.Id < calculatedFields.Length ? calculatedFields[activity.Id].Start.IsNone ? DateTime.MinValue : calculatedFields[activity.Id].Start.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.CalculatedFieldsFinish) && activity.Id < calculatedFields.Length ? calculatedFields[activity.Id].Finish.IsNone ? DateTime.MinValue : calculatedFields[activity.Id].Finish.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.CalculatedFieldsTotalFloat) && activity.Id < calculatedFields.Length ? calculatedFields[activity.Id].TotalFloat.IsNone ? "" : getDurationString(calculatedFields[activity.Id].TotalFloat.Value, durationString, dayDuration) : "",
                            columns.Contains(Core.Column.BaselinePlannedFinish) && basicBaselineActivity != null ? basicBaselineActivity.PlannedFinish.IsNone ? DateTime.MinValue : basicBaselineActivity.PlannedFinish.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.BaselinePlannedStart) && basicBaselineActivity != null ? basicBaselineActivity.PlannedStart.IsNone ? DateTime.MinValue : basicBaselineActivity.PlannedStart.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.PredecessorActivityType) && activity.Id < preds.Length ? String.Join("**||** ", ReturnPredecessorValues(schedule, preds[activity.Id], Core.Column.PredecessorActivityType, durationString, dayDuration)) : "",
                            columns.Contains(Core.Column.PredecessorActualFinish) && activity.Id < preds.Length ? String.Join("**||** ", ReturnPredecessorDateValues(schedule, preds[activity.Id], Core.Column.PredecessorActualFinish, dateString)) : "",
                            columns.Contains(Core.Column.SuccessorActualFinish) && activity.Id < succs.Length ? String.Join("**||** ", ReturnSuccessorDateValues(schedule, succs[activity.Id], Core.Column.SuccessorActualFinish, dateString)) : "",
                            columns.Contains(Core.Column.SuccessorActualStart) && activity.Id < succs.Length ? String.Join("**||** ", ReturnSuccessorDateValues(schedule, succs[activity.Id], Core.Column.SuccessorActualStart, dateString)) : "",
                            columns.Contains(Core.Column.SuccessorCalculatedFieldsStart) && activity.Id < succs.Length ? String.Join("**||** ", ReturnSuccessorDateValues(schedule, succs[activity.Id], Core.Column.SuccessorCalculatedFieldsStart, dateString)) : "",
                            columns.Contains(Core.Column.SuccessorCalculatedFieldsFinish) && activity.Id < succs.Length ? String.Join("**||** ", ReturnSuccessorDateValues(schedule, succs[activity.Id], Core.Column.SuccessorCalculatedFieldsFinish, dateString)) : "",
                            columns.Contains(Core.Column.SuccessorActivityType) && activity.Id < succs.Length ? String.Join("**||** ", ReturnSuccessorValues(schedule, succs[activity.Id], Core.Column.SuccessorActivityType, durationString, dayDuration)) : "",

                            columns.Contains(Core.Column.PreviousActualStart) && previousSnapshotActivity != null ? previousSnapshotActivity.ActualStart.IsNone ? DateTime.MinValue : previousSnapshotActivity.ActualStart.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.PreviousActualFinish) && previousSnapshotActivity != null ? previousSnapshotActivity.ActualFinish.IsNone ? DateTime.MinValue : previousSnapshotActivity.ActualFinish.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.PreviousCalculatedFieldsStart) && previousSnapshotActivity != null && previousSnapshotActivityId < previousSchedule.ActivityCalculatedFields.Length ? previousSchedule.ActivityCalculatedFields[previousSnapshotActivityId].Start.IsNone ? DateTime.MinValue : previousSchedule.ActivityCalculatedFields[previousSnapshotActivityId].Start.Value : DateTime.MinValue,
                            columns.Contains(Core.Column.PreviousRemainingDuration) && previousSnapshotActivity != null ?getDurationString(previousSnapshotActivity.RemainingDuration,durationString,dayDuration) : "",
                            columns.Contains(Core.Column.PreviousOriginalDuration) && previousSnapshotActivity != null ? getDurationString(previousSnapshotActivity.OriginalDuration, durationString, dayDuration) : "",

                            columns.Contains(Core.Column.PreviousPredecessors) && previousSnapshotActivity != null && previousSnapshotActivity.Id < previousPreds.Length ? String.Join("**||** ", ReturnPredecessorValues(previousSchedule, previousPreds[previousSnapshotActivity.Id], Core.Column.Predecessors, durationString, dayDuration)) : "",
                            columns.Contains(Core.Column.PreviousSuccessors) && previousSnapshotActivity != null && previousSnapshotActivity.Id < previousSuccs.Length ? String.Join("**||** ", ReturnSuccessorValues(previousSchedule, previousSuccs[previousSnapshotActivity.Id], Core.Column.Successors, durationString, dayDuration)) : "",

                            GetSparkline(activity.Code),
                            getTooltip(activity, durationString, dateString, dayDuration)));

                    }

                    // The rows are copied into an immutable array, which setRows assigns to Rows
                    // in one step.
                    return ImmutableArray.ToImmutableArray(list);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "GetActivityDetails error - " + Row.Series.Metric.Name);

                    // Rethrowing lets setRows decide between the message box and passing the error
                    // on.
                    throw;
                }
            });
        }

        /// <summary>
        /// The value is in minutes. For example, 960 with "d" and an 8-hour day gives 960/60/8 =
        /// "2d"; with "h" it gives "16h"; with any other format it gives "960m". "0.##" keeps at
        /// most two decimals, so 90 minutes in "h" is "1.5h".
        /// </summary>
        private String getDurationString(Int32 durationValue, String formatString, Double dayDuration)
        {
            switch (formatString)
            {
                case "d":
                    return String.Concat((durationValue / 60d / dayDuration).ToString("0.##"), "d");

                case "h":
                    return String.Concat((durationValue / 60d).ToString("0.##"), "h");
                default:
                    return String.Concat(durationValue.ToString(), "m");
            }

        }

        private String getDateString(Int32 dateValue, String dateString)
        {
            return dateValue.ToString(dateString);
        }

        /// <summary>
        /// Builds the eleven tooltip lines for an activity. WBS shows the raw WbsId rather than the
        /// dotted code, absent dates show as blank, and the constraint is formatted with addTab so
        /// a two-part constraint's second line is indented.
        /// </summary>
        private ImmutableArray<String> getTooltip(Activity a, String durationString, String dateString, Double dayDuration)
        {
            return ImmutableArray.ToImmutableArray(new List<String>
                            {
                                String.Concat("Activity Id: ", a.Code),
                                String.Concat("WBS: ", a.WbsId.ToString()),
                                String.Concat("Original Duration: ", getDurationString(a.OriginalDuration, durationString, dayDuration)),
                                String.Concat("Remaining Duration: ", getDurationString(a.RemainingDuration, durationString, dayDuration)),
                                String.Concat("Planned Start: ", a.PlannedStart.IsValueSome ? a.PlannedStart.Item.ToString(dateString) : ""),
                                String.Concat("Planned Finish: ", a.PlannedFinish.IsValueSome ? a.PlannedFinish.Item.ToString(dateString) : ""),
                                String.Concat("Actual Start: ", a.ActualStart.IsValueSome ? a.ActualStart.Item.ToString(dateString) : ""),
                                String.Concat("Actual Finish: ", a.ActualFinish.IsValueSome ? a.ActualFinish.Item.ToString(dateString) : ""),
                                String.Concat("Constraint: ", GetConstraintString(a, dateString, true)),
                                String.Concat("Activity Type: ", Helper.SplitCamelCaseString(a.ActivityType.ToString())),
                                String.Concat("Physical % Complete: ", a.PhysicalPercentComplete.ToString())
                            });
        }

        /// <summary>
        /// Walks from the node up through its parents, prepending each ShortCode, and joins them
        /// with dots. For example, node C under B under A gives "A.B.C". Nodes are indexed by their
        /// ids, and the loop ends at the first node with no parent.
        /// </summary>
        private string GetWBSFullCode(Schedule schedule, int id)
        {
            var wbsList = schedule.WbsNodes;
            var current = wbsList[id];
            var fullCode = new List<string> { current.ShortCode };

            while (!current.ParentNodeId.IsNone)
            {
                fullCode.Insert(0, wbsList[current.ParentNodeId.Item].ShortCode);
                current = wbsList[current.ParentNodeId.Item];
            }

            return String.Join(".", fullCode);
        }

        /// <summary>
        /// Returns the first activity with this code, or null when none has it.
        /// </summary>
        private Activity GetActivityByCode(Schedule schedule, string code)
        {
            return schedule.Activities.Where(a => a.Code == code).FirstOrDefault();
        }

        /// <summary>
        /// Scans the activities a second time, after GetActivityByCode has already found the
        /// activity for this code.
        /// </summary>
        private int GetIdFromSchedule(Schedule schedule, string code)
        {
            return schedule.Activities.Where(a => a.Code == code).Select(a => a.Id).FirstOrDefault();
        }

        /// <summary>
        /// Turns the activity's constraint into readable text with dates in the given format. The
        /// early and late date kinds can carry a second constraint, which goes on a new line,
        /// tab-indented when addTab is set. For example, an early StartOnOrAfter with a late
        /// FinishOnOrBefore gives "Start On or After &lt;d1&gt;\nFinish On or Before &lt;d2&gt;".
        /// Any other constraint value falls back to "As Late As Possible" or "As Soon As Possible".
        /// </summary>
        private string GetConstraintString(Activity activity, string dateString, bool addTab = false)
        {
            var constraint = activity.ActivityConstraint;

            switch (constraint)
            {
                case ActivityConstraint.StartOn start:
                    return "Start On " + start.Item.ToString(dateString);
                case ActivityConstraint.FinishOn finish:
                    return "Finish On " + finish.Item.ToString(dateString);
                case ActivityConstraint.MandatoryFinish mf:
                    return "Mandatory Finish " + mf.Item.ToString(dateString);
                case ActivityConstraint.MandatoryStart ms:
                    return "Mandatory Start " + ms.Item.ToString(dateString);
                case ActivityConstraint.EarlyDate ed:
                    var edConstraint = ed.Item.Item1;
                    var lateOption = ed.Item.Item2;
                    // The tab only indents the second line; the first constraint line is never
                    // indented.
                    string tab = addTab ? "\t" : "";
                    string edString;
                    switch (edConstraint)
                    {
                        case EarlyDateConstraint.StartOnOrAfter start:
                            edString = "Start On or After " + start.Item.ToString(dateString); break;
                        case EarlyDateConstraint.FinishOnOrAfter finish:
                            edString = "Finish On or After " + finish.Item.ToString(dateString); break;
                        default:
                            edString = ""; break;
                    }

                    // If the secondary constraint matches neither case, lcString is "" and the
                    // result ends with a bare newline.
                    if (lateOption.IsSome)
                    {
                        string lcString;
                        switch (lateOption.Value)
                        {
                            case LateDateConstraint.StartOnOrBefore start:
                                lcString = tab + "Start On or Before " + start.Item.ToString(dateString); break;
                            case LateDateConstraint.FinishOnOrBefore finish:
                                lcString = tab + "Finish On or Before " + finish.Item.ToString(dateString); break;
                            default:
                                lcString = ""; break;
                        }

                        return edString + "\n" + lcString;
                    }
                    return edString;
                case ActivityConstraint.LateDate ld:
                    var ldConstraint = ld.Item.Item1;
                    var earlyOption = ld.Item.Item2;
                    string ldString;
                    switch (ldConstraint)
                    {
                        case LateDateConstraint.StartOnOrBefore start:
                            ldString = "Start On or Before " + start.Item.ToString(dateString); break;
                        case LateDateConstraint.FinishOnOrBefore finish:
                            ldString = "Finish On or Before " + finish.Item.ToString(dateString); break;
                        default:
                            ldString = ""; break;
                    }

                    // This mirrors the EarlyDate branch with the roles reversed: the late
                    // constraint comes first and the early one second.
                    if (earlyOption.IsSome)
                    {
                        string ecString;
                        switch (earlyOption.Value)
                        {
                            case EarlyDateConstraint.StartOnOrAfter start:
                                ecString = (addTab ? "\t" : "") + "Start On or After " + start.Item.ToString(dateString); break;
                            case EarlyDateConstraint.FinishOnOrAfter finish:
                                ecString = (addTab ? "\t" : "") + "Finish On or After " + finish.Item.ToString(dateString); break;
                            default:
                                ecString = ""; break;
                        }

                        return ldString + "\n" + ecString;
                    }
                    return ldString;
                // Reached for every constraint value not matched above; IsAsLateAsPossible then
                // picks between the two scheduling defaults.
                default:
                    if (activity.IsAsLateAsPossible)
                    {
                        return "As Late As Possible";
                    }
                    return "As Soon As Possible";
            }
        }

        /// <summary>
        /// Relationship activity ids are used directly as positions in Activities; an id outside
        /// the array throws and fails the whole load.
        /// </summary>
        private Activity GetActivity(Schedule schedule, int id)
        {
            return schedule.Activities[id];
        }


        /// <summary>
        /// Adds one entry per relationship. For the Predecessors column the entry is the
        /// relationship type plus any lag, and for PredecessorActivityType it is the predecessor's
        /// type; any other column leaves the list empty. A positive lag is marked "(Lag)", a
        /// negative one "(Lead)", and zero adds nothing.
        /// </summary>
        private List<object> ReturnPredecessorValues(Schedule schedule, Relationship[] predecessors, Core.Column column, String durationString, Double dayDuration)
        {
            List<object> list = new List<object>();
            // The relationship count is passed on so SuccessorOrPredecessorString can pick a
            // tagged form when there are several entries.
            var count = predecessors.Length;
            foreach (Relationship pred in predecessors)
            {

                Activity act = GetActivity(schedule, pred.PredActId);
                switch (column)
                {
                    case Core.Column.Predecessors:
                        // Lag is in minutes and is converted like getDurationString. For example,
                        // an FS lag of 120 with "h" gives "FS 2h (Lag)", and a lone predecessor
                        // A100 then shows "A100 - FS 2h (Lag)".
                        var lagString = pred.Lag != 0 ?
                            durationString == "d" ? (pred.Lag / 60d / dayDuration).ToString("0.##") + "d" :
                                durationString == "h" ? (pred.Lag / 60d).ToString("0.##") + "h" :
                                pred.Lag.ToString() + "m" : "";
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, pred.RelType.ToString() +
                            (pred.Lag != 0 ? " " + lagString + (pred.Lag > 0 ? " (Lag)" : " (Lead)") : ""), "", count));
                        break;
                    case Core.Column.PredecessorActivityType:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, Helper.SplitCamelCaseString(act.ActivityType.ToString()), "Activity Type", count));
                        break;
                }


            }

            return list;
        }

        /// <summary>
        /// Only PredecessorActualFinish produces entries; for any other column the guard returns an
        /// empty list. A predecessor with no actual finish shows "N/A".
        /// </summary>
        private List<object> ReturnPredecessorDateValues(Schedule schedule, Relationship[] predecessors, Core.Column column, String dateString)
        {
            List<object> list = new List<object>();
            if (column != Core.Column.PredecessorActualFinish)
            {
                return list;
            }
            var count = predecessors.Length;
            foreach (Relationship pred in predecessors)
            {
                var act = GetActivity(schedule, pred.PredActId);

                switch (column)
                {
                    case Core.Column.PredecessorActualFinish:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, act.ActualFinish.IsNone ? "N/A" : act.ActualFinish.Value.ToString(dateString), "Actual Finish", count));
                        break;
                }
            }

            return list;
        }

        /// <summary>
        /// Handles the Successors and SuccessorActivityType columns like ReturnPredecessorValues.
        /// Its date cases format with the default DateTime.ToString(); GetActivityDetails sends the
        /// successor date columns to ReturnSuccessorDateValues instead, which uses the chosen date
        /// format.
        /// </summary>
        private List<object> ReturnSuccessorValues(Schedule schedule, Relationship[] successors, Core.Column column, String durationString, Double dayDuration)
        {
            List<object> list = new List<object>();
            // Calculated fields are indexed by the successor's activity id, the same index
            // GetActivity uses.
            var calculatedFields = schedule.ActivityCalculatedFields;
            var count = successors.Length;
            foreach (Relationship succ in successors)
            {

                Activity act = GetActivity(schedule, succ.SuccActId);
                switch (column)
                {
                    case Core.Column.Successors:
                        var lagString = succ.Lag != 0 ?
                            durationString == "d" ? (succ.Lag / 60d / dayDuration).ToString("0.##") + "d" :
                                durationString == "h" ? (succ.Lag / 60d).ToString("0.##") + "h" :
                                succ.Lag.ToString() + "m" : "";
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, succ.RelType.ToString() +
                            (succ.Lag != 0 ? " " + lagString + (succ.Lag > 0 ? " (Lag)" : " (Lead)") : ""), "", count));
                        break;
                    case Core.Column.SuccessorActivityType:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, Helper.SplitCamelCaseString(act.ActivityType.ToString()), "Activity Type", count));
                        break;
                    case Core.Column.SuccessorActualFinish:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, act.ActualFinish.IsNone ? "N/A" : act.ActualFinish.Value.ToString(), "Actual Finish", count));
                        break;
                    case Core.Column.SuccessorActualStart:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, act.ActualStart.IsNone ? "N/A" : act.ActualStart.Value.ToString(), "Actual Start", count));
                        break;
                    case Core.Column.SuccessorCalculatedFieldsFinish:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, calculatedFields[succ.SuccActId].Finish.IsNone ? "N/A" : calculatedFields[succ.SuccActId].Finish.Value.ToString(), "Finish", count));
                        break;
                    case Core.Column.SuccessorCalculatedFieldsStart:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, calculatedFields[succ.SuccActId].Start.IsNone ? "N/A" : calculatedFields[succ.SuccActId].Start.Value.ToString(), "Start", count));
                        break;

                }
            }

            return list;
        }

        /// <summary>
        /// Formats successor actual or calculated start and finish dates with the chosen date
        /// format, using "N/A" for a missing date. For any other column the guard returns an empty
        /// list.
        /// </summary>
        private List<object> ReturnSuccessorDateValues(Schedule schedule, Relationship[] successors, Core.Column column, String dateString)
        {
            List<object> list = new List<object>();
            if (column != Core.Column.SuccessorActualFinish && column != Core.Column.SuccessorActualStart && column != Core.Column.SuccessorCalculatedFieldsFinish && column != Core.Column.SuccessorCalculatedFieldsStart)
            {
                return list;
            }
            var calculatedFields = schedule.ActivityCalculatedFields;
            var count = successors.Length;
            foreach (Relationship succ in successors)
            {
                var act = GetActivity(schedule, succ.SuccActId);

                switch (column)
                {
                    case Core.Column.SuccessorActualFinish:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, act.ActualFinish.IsNone ? "N/A" : act.ActualFinish.Value.ToString(dateString), "Actual Finish", count));
                        break;
                    case Core.Column.SuccessorActualStart:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, act.ActualStart.IsNone ? "N/A" : act.ActualStart.Value.ToString(dateString), "Actual Start", count));
                        break;
                    case Core.Column.SuccessorCalculatedFieldsFinish:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, calculatedFields[succ.SuccActId].Finish.IsNone ? "N/A" : calculatedFields[succ.SuccActId].Finish.Value.ToString(dateString), "Finish", count));
                        break;
                    case Core.Column.SuccessorCalculatedFieldsStart:
                        list.Add(SuccessorOrPredecessorString(act.Code, act.Name, calculatedFields[succ.SuccActId].Start.IsNone ? "N/A" : calculatedFields[succ.SuccActId].Start.Value.ToString(dateString), "Start", count));
                        break;

                }
            }

            return list;
        }

        /// <summary>
        /// Several relationships give a tagged string, e.g. count 2, code A1, name Foo, value FS
        /// and no title give "CODE:A1NAME:FooVALUE:FSTITLE:". A single relationship gives "code -
        /// value" when there is no title, and just the value otherwise. The callers pass count as
        /// the relationship count, so it is at least 1 here.
        /// </summary>
        private String SuccessorOrPredecessorString(string code, string name, string value, string columnTitle, int count)
        {
            if (count > 1)
            {
                return "CODE:" + code + "NAME:" + name + "VALUE:" + value + "TITLE:" + columnTitle;
            }

            if (columnTitle.Length == 0)
            {
                return code + " - " + value;
            }

            return value;
        }

        /// <summary>
        /// Builds one point per metric sample, marking whether this activity was matched in that
        /// snapshot. The code is mapped to that sample's own id before being looked up in its
        /// matched ids, because an activity's id is read from each sample's own map.
        /// </summary>
        private SparklineSeries GetSparkline(String code)
        {
            var samples = Row.Series.Samples.Select((s, idx) =>
            {
                ImmutableArray<Int32> ids;
                switch (s.Calculation)
                {

                    case ActivityCountCalculation countCalculation:
                        ids = countCalculation.MatchedIds;
                        break;
                    case ActivityDoubleCalculation doubleCalculation:
                        ids = doubleCalculation.MatchedIds;
                        break;
                    case ActivityPercentageCalculation percentageCalculation:
                        ids = percentageCalculation.MatchedIds;
                        break;
                    default:
                        ids = ImmutableArray<Int32>.Empty;
                        break;
                }
                var containsId = false;
                // A code missing from the sample's map counts as not matched, the same as an id
                // absent from MatchedIds.
                if (s.MappedCodeToId.TryGetValue(code, out var id) && ids.Contains(id))
                {
                    containsId = true;
                }
                return MetricSampleToSparklineSample(s, idx, containsId);
            }).ToImmutableArray();
            // The series gets empty strings for its two text arguments.
            return new SparklineSeries(samples, "", "");
        }

        /// <summary>
        /// A matched point gets value 0 and an unmatched one value 1. Every point uses the same
        /// fixed scheme, with one inclusive Fail threshold at 0.5 between those two values, and a
        /// point is highlighted when its snapshot's DataDate equals the detailed snapshot's.
        /// </summary>
        private SparklineSample MetricSampleToSparklineSample(EvaluatedMetricSeries.Sample metricSample, int idx, Boolean containsId)
        {
            var foundString = "";
            var notFoundString = "";
            var foundColor = Brushes.Gray;
            var notFoundColor = Brushes.Gray;
            // A metric whose highest reachable grade is not None is treated as pass/fail. Being
            // matched in a snapshot is then a failure (red), and not being matched is a pass
            // (green). Otherwise the sample is only informational: grey "found" or "not found".
            if (Row.Series.GradingScheme.HighestGrade != Core.Grade.None)
            {
                foundString = "fail";
                notFoundString = "pass";
                foundColor = Brushes.Red;
                notFoundColor = Brushes.Green;
            }
            else
            {
                foundString = "found";
                notFoundString = "not found";
            }

            var gradingScheme = new GradingScheme(
                ImmutableArray.ToImmutableArray(new List<GradingScheme.Threshold>
                {
                            new GradingScheme.Threshold(0.5, true, Core.Grade.Fail),
                }),
                Core.Grade.Pass
            );

            // idx is the sample's position, so snapshots must line up with Row.Series.Samples.
            return new SparklineSample(snapshots[idx].DataDate,
            containsId ? foundString : notFoundString,
            containsId ? 0f : 1f,
            containsId ? 0f : 1f,
            containsId ? foundColor : notFoundColor,
            snapshots[idx].DataDate == snapshot.DataDate, gradingScheme);
        }


        /// <summary>
        /// With Shift held, selects the snapshot whose DataDate text starts with the main window's
        /// DataDateString. Because it matches by prefix, several snapshots can match, and the last
        /// one in the list is chosen. It reads MainViewModel from the main window's DataContext
        /// rather than Mvm, and stops if no project is selected.
        /// </summary>
        private void ExecuteDetailSparkDoubleClicked()
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                var date = ((MainWindow)Application.Current.MainWindow).DataDateString;
                if (date.Length > 0)
                {
                    var matchingSnapshots = snapshots.Where(s => s.DataDate.ToString().StartsWith(date)).ToList();
                    if (matchingSnapshots.Count > 0)
                    {
                        if (((MainViewModel)((MainWindow)Application.Current.MainWindow).DataContext).SelectedProject == null) return;
                        ((MainViewModel)((MainWindow)Application.Current.MainWindow).DataContext).SelectedProject.SelectedSnapshot = matchingSnapshots.Last();
                    }
                }

            }
        }

        /// <summary>
        /// Same steps as the double-click handler: with Shift held, the last snapshot whose
        /// DataDate text starts with the main window's date becomes the selected snapshot.
        /// </summary>
        private void ExecuteDetailSparkSingleClicked()
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                var date = ((MainWindow)Application.Current.MainWindow).DataDateString;
                if (date.Length > 0)
                {
                    var matchingSnapshots = snapshots.Where(s => s.DataDate.ToString().StartsWith(date)).ToList();
                    if (matchingSnapshots.Count > 0)
                    {
                        if (((MainViewModel)((MainWindow)Application.Current.MainWindow).DataContext).SelectedProject == null) return;
                        ((MainViewModel)((MainWindow)Application.Current.MainWindow).DataContext).SelectedProject.SelectedSnapshot = matchingSnapshots.Last();
                    }
                }

            }

        }



    }



}
