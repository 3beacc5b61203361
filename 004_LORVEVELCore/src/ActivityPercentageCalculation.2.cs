using System.Collections.Immutable;

namespace LORVEVEL.Core;

/// <summary>
/// The score is a fraction in the range 0 to 1; it is displayed as a percentage.
/// </summary>
public class ActivityPercentageCalculation : Calculation
{
    public override string DisplayString =>
        FormatScore(Score);
    
    public override double NumericValue =>
        Score;
    
    public override (string min, string max) DisplayStringRange =>
        (FormatScore(0), FormatScore(1));
    
    public override (double min, double max) NumericValueRange =>
        (0, 1);

    public override long ElapsedTime { get; }
    private double Score { get; }
    
    public ImmutableArray<int> MatchedIds { get; }
    public ActivityPercentageCalculation(
        double score, 
        ImmutableArray<int> matchedIds, 
        long elapsedTime)
    {
        Score = score;
        MatchedIds = matchedIds;
        ElapsedTime = elapsedTime;
    }

    public override string FormatNumericValue(double value) =>
        FormatScore(value);

    /// <summary>
    /// The value is scaled to a percentage and rounded to two places, so 0.12345 becomes "12.35%".
    /// Values outside 0 to 1 are not clamped.
    /// </summary>
    private string FormatScore(double score) =>
        (Math.Round(score * 100, 2)).ToString("0.00") + "%";
}
