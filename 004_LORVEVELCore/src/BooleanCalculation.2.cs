namespace LORVEVEL.Core;

/// <summary>
/// Maps true to 1 and false to 0, so a boolean can be graded like any numeric score.
/// </summary>
public class BooleanCalculation : Calculation
{
    public bool Result { get; }
    public override string DisplayString => 
        Result ? "Yes" : "No";

    public override double NumericValue => 
        Result ? 1 : 0;

    public override (string min, string max) DisplayStringRange => 
        ("No", "Yes");
    
    public override (double min, double max) NumericValueRange => 
        (0, 1);
    
    public override long ElapsedTime { get; }
    /// <summary>
    /// Only exactly 0 or 1 maps back to a word; any other value shows "?".
    /// </summary>
    public override string FormatNumericValue(double value)
    {
        if (value == 0)
            return "No";
        else if (value == 1)
            return "Yes";
        else return "?";
    }

    public BooleanCalculation(bool result, long elapsedTime)
    {
        Result = result;
        ElapsedTime = elapsedTime;
    }
}
