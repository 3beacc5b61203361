namespace LORVEVEL.Core;

/// <summary>
/// The order of the members matters if grades are compared or cast to numbers.
/// </summary>
public enum Grade
{
    None,
    Fail,
    Borderline,
    Pass,
    TooGoodToBeTrue
}
