using System.Collections.Immutable;

namespace LORVEVEL.Core;

/// <summary>
/// Like the count calculation, but the score is a double shown with two decimal places.
/// </summary>
public class ActivityDoubleCalculation : Calculation
{
    /// <summary>
    /// For example, a score of 3.456 displays as "3.46", but FormatNumericValue applies no
    /// rounding.
    /// </summary>
    public override string DisplayString =>
        $"{Score:0.00}";
    
    public override double NumericValue =>
        Score;
    
    public override (string min, string max) DisplayStringRange =>
        (0d.ToString(), "∞");
    
    public override (double min, double max) NumericValueRange =>
        (0, double.PositiveInfinity);

    public override string FormatNumericValue(double value) =>
        value.ToString();

    public override long ElapsedTime { get; }

    private double Score { get; }
    
    public ImmutableArray<int> MatchedIds { get; }
    public ActivityDoubleCalculation(
        double score, 
        ImmutableArray<int> matchedIds, 
        long elapsedTime)
    {
        Score = score;
        MatchedIds = matchedIds;
        ElapsedTime = elapsedTime;
    }
}
