namespace LORVEVEL.Core;

/// <summary>
/// Common shape of a metric result: a display string, the numeric value used for grading, their
/// ranges, and the run time.
/// </summary>
public abstract class Calculation
{
    public abstract string DisplayString { get; }
    public abstract double NumericValue { get; }
    public abstract (string min, string max) DisplayStringRange { get; }
    public abstract (double min, double max) NumericValueRange { get; }
    public abstract string FormatNumericValue(double value);
    public abstract long ElapsedTime { get; }
}
