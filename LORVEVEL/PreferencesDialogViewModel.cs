/*
 * Holds the state behind the preferences dialog and shows that dialog with itself as the data
 * context. The stored date format is matched against seven standard .NET format strings, and the
 * stored duration format is reduced to a one-letter code. Each metric is wrapped in a selectable
 * row that starts selected when the metric is visible. Configuration settings are read once from
 * the persistence service into configList. ConfigureMetric copies one metric's settings into
 * ConfigurableSettings and raises DoConfigure; OK merges them back into configList and sets
 * WasConfigured, while Cancel only lowers DoConfigure.
 */
using LORVEVEL.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LORVEVEL
{
    class PreferencesDialogViewModel : ViewModel
    {
        private string selectedDurationFormat;
        private DateFormat selectedDateFormat;
        private bool isHours;
        private bool isDays;
        private bool isMinutes;
        private ObservableCollection<DateFormat> dateFormats;
        private bool isAllChecked;
        private bool doConfigure;
        private bool wasConfigured;
        private List<PersistenceService.MetricConfigurationSetting> configurableSettings;
        /// <summary>
        /// Starts as an empty list so that without a persistence service ConfigureMetric reports
        /// nothing to configure instead of failing.
        /// </summary>
        private List<PersistenceService.MetricConfigurationSetting> configList = new List<PersistenceService.MetricConfigurationSetting>();
        /// <summary>
        /// Id of the metric last opened for configuration, used by the OK handler to choose which
        /// entries to replace.
        /// </summary>
        private Guid editedGuid;
        private string editedName;

        public ICommand DurationClickCommand { get; set; }
        public ICommand CheckAllClickedCommand { get; set; }
        public ICommand ConfigureMetricCommand { get; set; }
        public ICommand ToggleVisibilityCommand { get; set; }
        public ICommand ConfigureMetricOKCommand { get; set; }
        public ICommand ConfigureMetricCancelCommand { get; set; }


        private readonly PersistenceService persistenceService;
        private List<SelectionViewModel<MetricVisibilityValue>> metricVisibilityValues = new List<SelectionViewModel<MetricVisibilityValue>>();

        public PreferencesDialogViewModel(string preferenceDurationFormat, string preferenceDateFormat, List<MetricVisibilityValue> metricVisibilityValues, PersistenceService persistenceService)
        {
            // Each label is the construction-time DateTime.Now formatted with that pattern, so the
            // list shows examples in the current culture rather than the pattern letters.
            dateFormats = new ObservableCollection<DateFormat>() { new DateFormat(DateTime.Now.ToString("g"), "g"), new DateFormat(DateTime.Now.ToString("G"), "G"), new DateFormat(DateTime.Now.ToString("d"), "d"), new DateFormat(DateTime.Now.ToString("D"), "D"), new DateFormat(DateTime.Now.ToString("f"), "f"), new DateFormat(DateTime.Now.ToString("F"), "F"), new DateFormat(DateTime.Now.ToString("m"), "m") };

            // A stored format outside these seven, or null, falls back to the first entry: a
            // stored "yyyy-MM-dd" ends up as "g".
            if (dateFormats.Where(f => f.Format == preferenceDateFormat).Count() > 0)
            {
                SelectedDateFormat = dateFormats.Where(f => f.Format == preferenceDateFormat).FirstOrDefault();
            }
            else
            {
                SelectedDateFormat = dateFormats.First();
            }

            SelectedDurationFormat = preferenceDurationFormat;
            // Only "d" and "m" are kept as given; anything else, including null, becomes "h" with
            // IsHours set.
            switch(preferenceDurationFormat)
            {
                case "d":
                    IsDays = true;
                    break;
                case "m":
                    IsMinutes = true;
                    break;
                default:
                    IsHours = true;
                    SelectedDurationFormat = "h";
                    break;
            }

            // The metric list must not be null because Select is called on it directly.
            this.metricVisibilityValues = metricVisibilityValues.Select(m => new SelectionViewModel<MetricVisibilityValue>(m.IsVisible, m, false)).ToList();

            this.persistenceService = persistenceService;
            if (persistenceService != null)
            {
                configList = persistenceService.ReadAllConfigurationSettings();
            }
            

            // Every command shares CanExecute, so none is ever disabled.
            DurationClickCommand = new RelayCommand(p => DurationClick(p), CanExecute);
            CheckAllClickedCommand = new RelayCommand(_ => CheckAllClicked(), CanExecute);
            ConfigureMetricCommand = new RelayCommand(p => ConfigureMetric(p), CanExecute);
            ToggleVisibilityCommand = new RelayCommand(p => ToggleVisibility(p), CanExecute);
            ConfigureMetricOKCommand = new RelayCommand(_ => ConfigureMetricClicked(), CanExecute);
            ConfigureMetricCancelCommand = new RelayCommand(_ => ConfigureMetricCancelClicked(), CanExecute);
        }
        
        private void CheckAllClicked()
        {
            // Flipping the flag first means the rows get the new state: from unchecked, one click
            // selects every row and the next clears them all.
            IsAllChecked = !isAllChecked;
            // ToList forces the side-effecting Select to run; its result is discarded.
            var _ = metricVisibilityValues.Select(s => { s.IsSelected = IsAllChecked; return s; }).ToList();
        }

        private bool CanExecute(object parameter)
        {
            return true;
        }

        public List<SelectionViewModel<MetricVisibilityValue>> MetricVisibilityValues => metricVisibilityValues;
        public List<PersistenceService.MetricConfigurationSetting> ConfigList => configList;

        public ObservableCollection<DateFormat> DateFormats => dateFormats;

        public bool IsAllChecked { get { return isAllChecked; } set { SetField(ref isAllChecked, value); } }
        public bool IsDays { get { return isDays; } set { SetField(ref isDays, value); } }
        public bool IsHours { get { return isHours; } set { SetField(ref isHours, value); } }
        public bool IsMinutes { get { return isMinutes; } set { SetField(ref isMinutes, value); } }

        public bool DoConfigure { get { return doConfigure; } set { SetField(ref doConfigure, value); } }
        public bool WasConfigured { get { return wasConfigured; } set { SetField(ref wasConfigured, value); } }

        public List<PersistenceService.MetricConfigurationSetting> ConfigurableSettings { get { return configurableSettings; } set { SetField(ref configurableSettings, value); } }
        public string EditedName { get { return editedName; } set { SetField(ref editedName, value); } }

        private void DurationClick(object args)
        {
            try
            {
                // Any parameter text other than these three leaves the code unchanged; a
                // non-string parameter makes the cast throw, and the empty catch absorbs it.
                switch ((string)args)
                {
                    case "hours":
                        selectedDurationFormat = "h";
                        break;
                    case "days":
                        selectedDurationFormat = "d";
                        break;
                    case "minutes":
                        selectedDurationFormat = "m";
                        break;
                }
            }
            catch (Exception)
            {

            }
        }

        private void ToggleVisibility(object args)
        {
            // The parameter must be a boxed Guid, or the unboxing cast throws.
            Guid metricId = (Guid)args;
            IEnumerable<SelectionViewModel<MetricVisibilityValue>> matches = metricVisibilityValues.Where(m => m.Item.Id == metricId);

            if (matches.Any())
            {
                // Only the first row with that id is flipped; an unknown id changes nothing.
                matches.FirstOrDefault().IsSelected = !matches.FirstOrDefault().IsSelected;
            }
        }

        private void ConfigureMetric(object args)
        {
            Guid metricId = (Guid)args;
            IEnumerable<SelectionViewModel<MetricVisibilityValue>> matches = metricVisibilityValues.Where(m => m.Item.Id == metricId);

            if (matches.Any())
            {
                // The id is stored before the checks, so it is updated even when the message box
                // is shown and configuration is not opened.
                this.editedGuid = metricId;
                if (configList == null)
                {
                    MessageBox.Show("Nothing to configure for this metric.", "Continue", MessageBoxButton.OK);
                    return;
                }
                // Stored ids are compared with Guid.ToString(), the lowercase hyphenated form, so
                // settings saved in another text form find no match.
                List<PersistenceService.MetricConfigurationSetting> configs = configList.Where(c => c.Guid == metricId.ToString()).ToList();
                if (configs == null || configs.Count == 0)
                {
                    MessageBox.Show("Nothing to configure for this metric.", "Continue", MessageBoxButton.OK);
                    return;
                }
                ConfigurableSettings = configs;
                EditedName = matches.First().Item.Name;
                DoConfigure = true;
            }
        }

        private void ConfigureMetricClicked()
        {
            WasConfigured = true;
            // All entries for the edited metric are dropped and the edited ones appended, so they
            // move to the end: [A1, B1, A2] after editing A becomes [B1, A1, A2].
            configList = configList.Where(x => x.Guid != editedGuid.ToString()).ToList().Concat(ConfigurableSettings).ToList();
            DoConfigure = false;
        }
        private void ConfigureMetricCancelClicked()
        {
            DoConfigure = false;
        }

        /// <summary>
        /// Blocks until the modal dialog closes; a dialog closed without a result counts as false.
        /// </summary>
        public bool ShowDialog()
        {
            var dialog = new PreferencesDialog
            {
                Owner = Application.Current.MainWindow,
                DataContext = this
            };
            dialog.ShowDialog();
            return dialog.DialogResult.GetValueOrDefault();
        }

        public string SelectedDurationFormat { 
            get
            {
                return selectedDurationFormat;
            }
            set
            {
                SetField(ref selectedDurationFormat, value);
            }
        }

        public DateFormat SelectedDateFormat
        {
            get
            {
                return selectedDateFormat;
            }
            set
            {
                SetField(ref selectedDateFormat, value);
            }
        }

        /// <summary>
        /// Pairs a display label with the format string it was produced from.
        /// </summary>
        public class DateFormat
        {
            public string Name { get; }
            public string Format { get; }

            public DateFormat(string name, string format)
            {
                Name = name;
                Format = format;
            }
        }
        
    }
}
