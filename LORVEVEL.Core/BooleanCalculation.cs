/*
 * Presents a yes/no outcome as "Yes" or "No" text and as 1 or 0 numerically, alongside the elapsed
 * time of the check.
 */
namespace LORVEVEL.Core;

public class BooleanCalculation(bool result, long elapsedTime) : Calculation
{
    public bool Result { get; } = result;

    public override string DisplayString => Result ? "Yes" : "No";

    public override double NumericValue => Result ? 1 : 0;

    public override (string minimum, string maximum) DisplayStringRange => ("No", "Yes");

    public override (double minimum, double maximum) NumericValueRange => (0, 1);

    public override long ElapsedTime { get; } = elapsedTime;

    public override string FormatNumericValue(double value)
    {
        // Only exactly 0 and 1 map back to a word, so a value such as 0.5 gives "?".
        return value switch
        {
            0 => "No",
            1 => "Yes",
            _ => "?" // Handle unexpected values
        };
    }
}
