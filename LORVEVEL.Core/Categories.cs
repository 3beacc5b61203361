using System.ComponentModel;

namespace LORVEVEL.Core
{
    public enum Categories
    {
        /// <summary>
        /// Only DCMA and DECM carry Description text. The other members have none.
        /// </summary>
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
