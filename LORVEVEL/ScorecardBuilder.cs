/*
 * Static helpers that turn evaluated metric data into scorecard rows and export items.
 * CreateScorecardRow reads one sample of a series at the selected snapshot index and derives
 * several things from it: grade colours, a sort rank, a normalised sparkline over all samples, a
 * grading-scheme strip and explanatory bullet lines. IsRowShown filters rows by the chosen
 * categories and hidden metric ids. CreateOutputItems applies that filter and turns the remaining
 * rows into output items. When details are requested, it also builds and awaits a
 * MetricDetailViewModel per row and appends one detail item for each. No state is kept between
 * calls.
 */
using LORVEVEL.Core;
using LORVEVEL.Services;
using System.Linq;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Immutable;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Media = System.Windows.Media;
using Serilog;
using System.Drawing;
using Draw = System.Drawing;

namespace LORVEVEL
{
    public static class ScorecardBuilder
    {
        #region scorecard row stuff

        /// <summary>
        /// Fill colour for a grade. Borderline uses a custom hex colour and falls back to Yellow. Any
        /// other enum value throws.
        /// </summary>
        public static Media.Brush GetGradeBrush(Grade grade)
        {
            switch (grade)
            {
                case Grade.None: return Media.Brushes.White;
                case Grade.Fail: return Media.Brushes.Red;
                case Grade.Borderline: return (Media.Brush)new Media.BrushConverter().ConvertFromString("#fcc42a") ?? Media.Brushes.Yellow;
                case Grade.Pass: return Media.Brushes.Green;
                case Grade.TooGoodToBeTrue: return Media.Brushes.Blue;
                default: throw new InvalidEnumArgumentException(nameof(grade));
            }
        }
        /// <summary>
        /// Matches GetGradeBrush except for Grade.None, whose outline is Gray rather than White.
        /// </summary>
        public static Media.Brush GetGradeOutlineBrush(Grade grade)
        {
            switch (grade)
            {
                case Grade.None: return Media.Brushes.Gray;
                case Grade.Fail: return Media.Brushes.Red;
                case Grade.Borderline: return (Media.Brush)new Media.BrushConverter().ConvertFromString("#fcc42a") ?? Media.Brushes.Yellow;
                case Grade.Pass: return Media.Brushes.Green;
                case Grade.TooGoodToBeTrue: return Media.Brushes.Blue;
                default: throw new InvalidEnumArgumentException(nameof(grade));
            }
        }
        /// <summary>
        /// Returns null when the series is null, has no samples, or has no sample at snapshotIndex.
        /// </summary>
        public static ScorecardRowViewModel? CreateScorecardRow(EvaluatedMetricSeries series, int snapshotIndex, ImmutableList<Snapshot> snapshots, bool doShowTips, string dateFormatString)
        {
            if (series == null) return null;
            if (series.Samples.Length == 0) return null;

            EvaluatedMetricSeries.Sample? selectedSample = null;
            try
            {
                // An out-of-range index throws here and the catch turns it into a null row.
                selectedSample = series.Samples[snapshotIndex];
            }
            catch (Exception)
            {
                return null;
            }

            string selectedScore = selectedSample.Calculation.DisplayString;
            double selectedNumericValue = selectedSample.Calculation.NumericValue;
            (double rangeMin, double rangeMax) = selectedSample.Calculation.NumericValueRange;

            Media.Brush gradeBrush = GetGradeBrush(selectedSample.Grade);
            // Ascending sort puts TooGoodToBeTrue first and Pass second, then ungraded rows ahead
            // of Borderline, then Fail and anything else last.
            int gradeSortOrder = selectedSample.Grade == Grade.TooGoodToBeTrue ? 0 :
                                selectedSample.Grade == Grade.Pass ? 1 :
                                selectedSample.Grade == Grade.None ? 2 :
                                selectedSample.Grade == Grade.Borderline ? 3 :
                                4;
            Media.Brush gradeOutlineBrush = GetGradeOutlineBrush(selectedSample.Grade);
            ImmutableArray<Categories> categories = series.Metric.Categories;

            // Min and max span every sample in the series, not only those up to the selected
            // snapshot.
            double minNumericValue = series.Samples.Min(s => s.Calculation.NumericValue);
            double maxNumericValue = series.Samples.Max(s => s.Calculation.NumericValue);

            // Uses the display string of the first sample holding the extreme value, then shortens
            // it; a display string of "1500" becomes "~1.5k".
            string minNumericValueString = roundAndFormatString(series.Samples.Where(s => s.Calculation.NumericValue == minNumericValue).Select(mn => mn.Calculation.DisplayString).FirstOrDefault());
            string maxNumericValueString = roundAndFormatString(series.Samples.Where(s => s.Calculation.NumericValue == maxNumericValue).Select(mx => mx.Calculation.DisplayString).FirstOrDefault());

            // When all samples are equal, a divisor of 1 avoids division by zero and every
            // normalised value becomes 0.
            double denominator = maxNumericValue - minNumericValue == 0 ? 1 : maxNumericValue - minNumericValue;

            List<GradingSchemeElement> gradingSchemeElements = getGradingSchemeElementsFromGradingScheme(series.GradingScheme, selectedSample.Calculation, rangeMin, rangeMax);



            // Each sample is paired with the snapshot at the same index, so snapshots needs at
            // least as many entries as the series has samples. With values 2, 4 and 6, the
            // normalised heights are 0, 0.5 and 1.
            SparklineSample[] sparklineSamples = series.Samples.Select((s, idx) => new SparklineSample(
                   snapshots[idx].DataDate,
                   s.Calculation.DisplayString,
                   (s.Calculation.NumericValue - minNumericValue) / denominator,
                   s.Calculation.NumericValue,
                   GetGradeBrush(s.Grade),
                   idx == snapshotIndex,
                   series.GradingScheme)
                   ).ToArray();

            List<string> bullets = new List<string>();
            var selectedScoreCount = "";
            // Matches the runtime type name exactly; any other calculation type leaves the count
            // empty, and no count bullet is added.
            switch (selectedSample.Calculation.GetType().Name)
            {
                case "ActivityPercentageCalculation": 
                {
                    selectedScoreCount = ((ActivityPercentageCalculation)selectedSample.Calculation).MatchedIds.Length.ToString();
                    break;
                }
                case "ActivityDoubleCalculation": 
                {
                    selectedScoreCount = ((ActivityDoubleCalculation)selectedSample.Calculation).MatchedIds.Length.ToString();
                    break;
                }
                case "ActivityCountCalculation": 
                {
                    selectedScoreCount = ((ActivityCountCalculation)selectedSample.Calculation).MatchedIds.Length.ToString();
                    break;
                }
            }
            if(selectedScoreCount.Length > 0) bullets.Add("Current snapshot count: " + selectedScoreCount);
            
            // The trend compares only with the immediately preceding sample: higher is positive,
            // lower is negative and equal is flat. The first snapshot gets no trend bullet.
            if (snapshotIndex > 0)
            {
                if (series.Samples[snapshotIndex - 1].Calculation.NumericValue < selectedNumericValue) bullets.Add("The trend for " + series.Metric.Name + " in this project is " + "positive.");
                else bullets.Add("The trend for " + series.Metric.Name + " in this project is " + (series.Samples[snapshotIndex - 1].Calculation.NumericValue > selectedNumericValue ? "negative." : "flat."));
            }

            // Matched by exact metric name; a PlannedStart equal to DateTime.MinValue is shown as
            // " - " instead of a date.
            if(series.Metric.Name == "Suspicious Project Planned Start")
            {
                string value = (snapshots[snapshotIndex].ProjectInfo.PlannedStart != DateTime.MinValue) ? snapshots[snapshotIndex].ProjectInfo.PlannedStart.ToString(dateFormatString) : " - ";
                bullets.Add("Project Planned Start Date: " + value);
            }

            return new ScorecardRowViewModel(
                series.Metric.Name, selectedScore, gradeSortOrder, gradeBrush, gradeOutlineBrush, categories,
                new SparklineSeries(
                    sparklineSamples.ToImmutableArray(),
                    maxNumericValueString,
                    minNumericValueString),
                gradingSchemeElements.ToImmutableArray(), bullets.ToImmutableArray(),
                selectedSample.Calculation, series.Metric.Id,
                series, doShowTips, selectedScoreCount);
        }

        /// <summary>
        /// A row is shown only if it shares at least one category with the selection and its Guid
        /// is not hidden.
        /// </summary>
        public static bool IsRowShown(ScorecardRowViewModel row, ImmutableList<Core.Categories> selectedCategories, ImmutableArray<Guid> hiddenMetrics)
        {
            return selectedCategories.Any(category => row.Categories.Any(rowCat => rowCat == category)) && !hiddenMetrics.Contains(row.Guid);
        }

        /// <summary>
        /// Summary items for all filtered rows come first, followed by detail items in the same row
        /// order. Each detail view model is initialised and awaited one at a time.
        /// </summary>
        public static async Task<List<OutputService.OutputItem>> CreateOutputItems(IEnumerable<ScorecardRowViewModel> rows, Project project, Snapshot selectedSnapshot, ImmutableList<Core.Categories> selectedCategories, ImmutableArray<Guid> hiddenMetrics, bool doDetail, bool doCoach, MainViewModel mvm, Services.DataProcurer procurer, Services.GradingSchemeService gradingSchemeService, Services.PersistenceService persistenceService, bool throwOnDetailError = false)
        {
            var filteredRows = rows.Where(r => IsRowShown(r, selectedCategories, hiddenMetrics)).ToList();

            // The WPF grade brush is converted to a System.Drawing brush through its string form.
            List<OutputService.OutputItem> outputItems = filteredRows.Select(r => new OutputService.OutputItem(false, doDetail, new System.Drawing.SolidBrush((Draw.Color)new Draw.ColorConverter().ConvertFromString(new Media.BrushConverter().ConvertToString(r.GradeBrush))), r.Name, r.Score, r.Series, String.Join(",", r.Categories), r.Series.Metric.Columns, ImmutableArray<OutputService.OutputDetailRow>.Empty, "")).ToList();

            if (doDetail)
            {
                foreach (ScorecardRowViewModel r in filteredRows)
                {
                    MetricDetailViewModel mdvm = new MetricDetailViewModel(selectedSnapshot, project.Snapshots, r, mvm, procurer, gradingSchemeService, persistenceService, project);

                    // throwOnDetailError is passed straight to Init, which decides whether a
                    // detail failure propagates out of this method.
                    await mdvm.Init(procurer, throwOnDetailError);

                    outputItems.Add(createDetailOutput(mdvm, doCoach));
                }
            }

            return outputItems;
        }

        /// <summary>
        /// Builds a detail item from an initialised view model; coach content is included only when
        /// doCoach is true, otherwise it is an empty string.
        /// </summary>
        private static OutputService.OutputItem createDetailOutput(MetricDetailViewModel vm, bool doCoach)
        {
            return new OutputService.OutputItem(true, false, new Draw.SolidBrush((Draw.Color)new System.Drawing.ColorConverter().ConvertFromString(new System.Windows.Media.BrushConverter().ConvertToString(vm.Row.GradeBrush))),
                                                vm.Row.Name,
                                                vm.Row.Score,
                                                vm.Row.Series,
                                                String.Join(",", vm.Row.Categories),
                                                vm.Row.Series.Metric.Columns,
                                                vm.Rows.Select(r => r.ToExcelDetailRows()).ToImmutableArray(),
                                                doCoach ? vm.CoachContent : "");
        }

        /// <summary>
        /// If the scheme's highest grade is None, the result is a single text-only "No Grade"
        /// element. Otherwise there is one element per threshold, plus an optional trailing dash.
        /// </summary>
        private static List<GradingSchemeElement> getGradingSchemeElementsFromGradingScheme(GradingScheme gradingScheme, Calculation selectedCalculation, double rangeMin, double rangeMax)
        {
            var thresholds = gradingScheme.Thresholds;
            List<GradingSchemeElement> result = new List<GradingSchemeElement>();
            if (gradingScheme.HighestGrade == Grade.None)
            {
                result.Add(new GradingSchemeElement(
                hasDash: false,
                dashForegroundBrush: Media.Brushes.Gray,
                dashOutlineBrush: Media.Brushes.Gray,
                hasText: true,
                text: "No Grade",
                textForegroundBrush: Media.Brushes.Gray,
                textOutlineBrush: Media.Brushes.Black));
            }
            else
            {
                for (var idx = 0; idx < thresholds.Length; idx++)
                {
                    var th = thresholds[idx];
                    // Trims a two-decimal percent suffix, so "25.00%" is shown as "25%".
                    string textValue = selectedCalculation.FormatNumericValue(th.Value).Replace(".00%", "%");

                    // An inclusive threshold labels with its own grade. A non-inclusive one uses
                    // the next threshold's grade, or HighestGrade for the last. For example, with
                    // [10 Fail non-inclusive, 20 Borderline inclusive], the label at 10 is
                    // coloured Borderline.
                    Grade labelGrade = th.Inclusive ? th.Grade : idx == thresholds.Length - 1 ? gradingScheme.HighestGrade : thresholds[idx + 1].Grade;

                    // The dash is drawn only when the threshold lies above the selected
                    // calculation's range minimum.
                    result.Add(new GradingSchemeElement(
                        th.Value > rangeMin,
                        GetGradeBrush(th.Grade),
                        GetGradeOutlineBrush(th.Grade),
                        true,
                        textValue,
                        GetGradeBrush(labelGrade),
                        GetGradeOutlineBrush(labelGrade)
                    ));
                }

                // A trailing dash with no text, in HighestGrade colours, is added when there are
                // no thresholds, when the last one is non-inclusive, or when it lies below
                // rangeMax.
                if (thresholds.Length == 0 || !thresholds.Last().Inclusive || thresholds.Last().Value < rangeMax)
                {
                    result.Add(new GradingSchemeElement(
                        true,
                        GetGradeBrush(gradingScheme.HighestGrade),
                        GetGradeOutlineBrush(gradingScheme.HighestGrade),
                        false,
                        "",
                        Media.Brushes.Gray,
                        Media.Brushes.Gray
                    ));
                }
            }
            return result;
        }

        /// <summary>
        /// Strips the percent sign, shortens the number and adds the sign back; "12.345%" becomes
        /// "12%".
        /// </summary>
        private static string roundAndFormatString(string input)
        {
            if (input.EndsWith("%"))
            {
                return abbreviateNumber(input.Replace("%", "")) + "%";
            }
            else return abbreviateNumber(input);
        }

        /// <summary>
        /// Integers above 999 are shown in thousands with one decimal ("~2k" for 2000); other
        /// integers, including negatives, are unchanged. Decimals below 10 use the "F" format,
        /// larger ones are rounded to whole numbers, and unparsable text is returned as is.
        /// </summary>
        private static string abbreviateNumber(string input)
        {
            if (int.TryParse(input, out var value))
            {
                if (value == 0) return "0";
                if (value > 999)
                {
                    var abbrev = value / 1000d;
                    return "~" + abbrev.ToString("#.#") + "k";
                }
                return value.ToString();
            }

            if (decimal.TryParse(input, out var decimalValue))
            {
                // Zero is handled first so it is shown as "0" rather than in the "F" form.
                if (decimalValue == decimal.Zero) return "0";
                if (decimalValue < 10) return decimalValue.ToString("F");
                else return decimalValue.ToString("#");
            }
            return input;
        }
        #endregion
    }
}
