// Stand-in for the maker's licensing and logging libraries (Framework): the GUI's licence check.
// The maker's licence server can't be reached, so no licence is ever valid.
using KeyLibrary;

namespace Framework;

public class AppManager(Products product, string version, string productName, string licenseUrl)
{
    /// <summary>
    /// Always false: the stand-in has no licence server and refuses every licence, whatever the
    /// arguments, key, settings, date or environment.
    /// </summary>
    public bool CheckLicense(object? owner, bool silent, bool interactive)
    {
        Serilog.Log.Warning("no valid license for {product} {version} ({productName}); licenses: {licenseUrl}",
            product, version, productName, licenseUrl);
        return false;
    }
}
