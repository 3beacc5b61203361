using LORVEVEL.Core;
using System;
using System.Collections.Immutable;
using System.Windows.Media;

namespace LORVEVEL
{
    /// <summary>
    /// Points for a small trend chart, plus the labels drawn at its top and bottom.
    /// </summary>
    public class SparklineSeries
    {
        public ImmutableArray<SparklineSample> Samples { get; }
        public string MaxLabel { get; }
        public string MinLabel { get; }

        public SparklineSeries(ImmutableArray<SparklineSample> samples, String maxLabel, String minLabel)
        {
            this.Samples = samples;
            this.MaxLabel = maxLabel;
            this.MinLabel = minLabel;
        }
    }

    public class SparklineSample
    {
        public DateTime Date { get;}

        public string Label { get; }

        /// <summary>
        /// Value is the figure after scaling for plotting; NonNormalizedValue keeps the raw figure
        /// for labels and tooltips.
        /// </summary>
        public Double Value { get; }

        public Double NonNormalizedValue { get; }

        public Brush GradeBrush { get; }

        /// <summary>
        /// Marks the sample for the snapshot that is currently selected, so the chart can set it
        /// apart.
        /// </summary>
        public bool Selected { get; }

        public GradingScheme GradingScheme { get; }

        public SparklineSample(DateTime date, string label, double value, double nonNormalizedValue, Brush gradeBrush, bool selected, GradingScheme gradingScheme)
        {
            this.Date = date;
            this.Label = label;
            this.Value = value;
            this.NonNormalizedValue = nonNormalizedValue;
            this.GradeBrush = gradeBrush;
            this.Selected = selected;
            this.GradingScheme = gradingScheme;
        }
    }
}
