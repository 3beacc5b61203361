using System.ComponentModel;

namespace LORVEVEL.Core;

/// <summary>
/// A Description attribute supplies the display text where it differs from the name.
/// </summary>
public enum Categories
{
    [Description("DCMA 14 Point")] DCMA,
    [Description("DCMA DECM")] DECM,
    DOE,
    GAO,
    Belrovel
}
