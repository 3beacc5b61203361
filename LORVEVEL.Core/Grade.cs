/*
 * Outcomes a GradingScheme assigns to a score, from None through TooGoodToBeTrue.
 */
namespace LORVEVEL.Core;

public enum Grade
{
    None,
    Fail,
    Borderline,
    Pass,
    TooGoodToBeTrue
}
