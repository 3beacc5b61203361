/*
 * Lists metric categories; Description attributes give longer display names for DCMA and DECM.
 */
using System.ComponentModel;

namespace LORVEVEL.Core
{
    public enum Categories
    {
        [Description("DCMA 14 Point")]
        DCMA,
        [Description("DCMA DECM")]
        DECM,
        DOE,
        GAO,
        Belrovel,
        Unknown
    }
}
