/*
 * Immutable display row produced by ScorecardBuilder.CreateScorecardRow. It carries the metric
 * name, score, colours, sparkline, grading strip, bullet lines and source series, all fixed at
 * construction. Two values are derived from the constructor arguments: a count tooltip and a
 * category sort key.
 */
using LORVEVEL.Core;
using System.Windows.Media;
using System.Collections.Immutable;
using System;
using System.Linq;

namespace LORVEVEL
{
    public class ScorecardRowViewModel(string name, string score, int sortableScore, Brush gradeBrush, Brush gradeOutlineBrush, ImmutableArray<Core.Categories> categories, SparklineSeries sparkline, ImmutableArray<GradingSchemeElement> gradingSchemeElements, ImmutableArray<string> bulletItems, Calculation scorecardCalculation, Guid guid, EvaluatedMetricSeries series, bool doShowTips, string countString) : ViewModel
    {
        public string Name { get; } = name;
        public string Score { get; } = score;
        public int SortableScore { get; } = sortableScore;
        public Brush GradeBrush { get; } = gradeBrush;
        public Brush GradeOutlineBrush { get; } = gradeOutlineBrush;
        public SparklineSeries Sparkline { get; } = sparkline;
        public ImmutableArray<Core.Categories> Categories { get; } = categories;
        public ImmutableArray<GradingSchemeElement> GradingSchemeElements { get; } = gradingSchemeElements;
        public ImmutableArray<string> BulletItems { get; } = bulletItems;
        public Calculation ScorecardCalculation { get; } = scorecardCalculation;
        public Guid Guid { get; } = guid;
        public EvaluatedMetricSeries Series { get; } = series;
        public bool DoShowTips { get; } = doShowTips;
        /// <summary>
        /// Null for an empty or "0" count; "1" gives "1 matching activity" and "5" gives "5
        /// matching activities".
        /// </summary>
        public string? CountTooltip { get; } = countString.Length > 0 && countString.Equals("0") == false ? countString + " matching " + (countString.Equals("1") ? "activity" : "activities") : null;
        /// <summary>
        /// Uses the first category's enum value; First throws when categories is empty.
        /// </summary>
        public int SortableCategories { get; } = (int)categories.First();
    }
}
