using LORVEVEL.Core;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Media;

namespace LORVEVEL
{
    /// <summary>
    /// One scorecard line: display text, grade brushes, trend chart, tooltip text and the data
    /// behind it.
    /// </summary>
    public class ScorecardRowViewModel : ViewModel
    {
        public String Name { get; }
        public String Score { get; }
        public int SortableScore { get; }
        public Brush GradeBrush { get; }
        public Brush GradeOutlineBrush { get; }
        public SparklineSeries Sparkline { get; }
        public ImmutableArray<Categories> Categories { get; }
        public ImmutableArray<GradingSchemeElement> GradingSchemeElements { get; }
        public ImmutableArray<string> BulletItems { get; }
        public Calculation? ScorecardCalculation { get; }
        public Guid Guid { get; }
        public EvaluatedMetricSeries? Series { get; }
        public bool DoShowTips { get; }
        public string? CountTooltip { get; }
        public int SortableCategories { get; }

        public ScorecardRowViewModel(string name, string score, int sortableScore,
                                    Brush gradeBrush, Brush gradeOutlineBrush, ImmutableArray<Categories> categories, SparklineSeries sparkline,
                                    ImmutableArray<GradingSchemeElement> gradingSchemeElements, ImmutableArray<string> bulletItems, 
                                    Calculation? scorecardCalculation, Guid guid, EvaluatedMetricSeries? series, bool doShowTips, string countString)
        {
            this.Name = name;
            this.Score = score;
            this.SortableScore = sortableScore;
            this.GradeBrush = gradeBrush;
            this.GradeOutlineBrush = gradeOutlineBrush;
            this.Categories = categories;
            // Sorting by check set uses only the first category; an empty array makes First()
            // throw, so callers must pass at least one.
            this.SortableCategories = (int)categories.First();
            this.Sparkline = sparkline;

            this.GradingSchemeElements = gradingSchemeElements;
            this.BulletItems = bulletItems;
            this.ScorecardCalculation = scorecardCalculation;
            this.Guid = guid;
            this.Series = series;
            this.DoShowTips = doShowTips;

            // An empty count or "0" gives no tooltip; "1" reads "1 matching activity" and "12"
            // reads "12 matching activities". The check is on the text, so "01" counts as non-zero
            // and plural.
            if (countString.Length > 0 && !countString.Equals("0"))
                this.CountTooltip = countString + " matching " + (countString.Equals("1") ? "activity" : "activities");
            else
                this.CountTooltip = null;
        }

    }
}
