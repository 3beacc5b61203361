/*
 * Common result shape for metrics: display text and numeric value, the bounds of each, a formatter
 * for arbitrary values, and elapsed time.
 */
namespace LORVEVEL.Core;

public abstract class Calculation
{
    public abstract string DisplayString { get; }
    public abstract double NumericValue { get; }
    public abstract (string minimum, string maximum) DisplayStringRange { get; }
    public abstract (double minimum, double maximum) NumericValueRange { get; }
    public abstract string FormatNumericValue(double value);
    public abstract long ElapsedTime { get; }
}
