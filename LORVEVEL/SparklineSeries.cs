/*
 * Immutable data holders for drawing a sparkline. Each sample carries a date, a label, a value and
 * a non-normalized value, a grade brush, a selected flag and a grading scheme. A series bundles an
 * ImmutableArray of samples with its maximum and minimum labels.
 */
namespace LORVEVEL;

using LORVEVEL.Core;
using System;
using System.Collections.Immutable;
using System.Windows.Media;

public class SparklineSample(
   DateTime date,
   string label,
   double value,
   double nonNormalizedValue,
   Brush gradeBrush,
   bool selected,
   GradingScheme gradingScheme) {
   public DateTime Date { get; } = date;
   public string Label { get; } = label;
   public double Value { get; } = value;
   public double NonNormalizedValue { get; } = nonNormalizedValue;
   public Brush GradeBrush { get; } = gradeBrush;
   public bool Selected { get; } = selected;
   public GradingScheme GradingScheme { get; } = gradingScheme;
}

/// <summary>
/// All members are get-only and are set once from the primary constructor parameters.
/// </summary>
public class SparklineSeries(
   ImmutableArray<SparklineSample> samples,
   string maxLabel,
   string minLabel) {
   public ImmutableArray<SparklineSample> Samples { get; } = samples;
   public string MaxLabel { get; } = maxLabel;
   public string MinLabel { get; } = minLabel;
}
