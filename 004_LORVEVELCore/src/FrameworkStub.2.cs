using KeyLibrary;
using Microsoft.Win32;

namespace LORVEVEL.Core;

public class FrameworkStub
{
    public static FrameworkProject CreateFrameworkProject(
        DateTime selectedDate, 
        string name, 
        List<(string path, string longName)> snapshotItems)
    {
        return new FrameworkProject(selectedDate, name, snapshotItems);
    }

    /// <summary>
    /// Looks for the product's Path value under HKLM\SOFTWARE, then under WOW6432Node. Returns
    /// (false, "") when neither location has it.
    /// </summary>
    public static (bool isInstalled, string path) IsProductInstalled(Products product)
    {
        //find the path to the LORVEVEL files
        //Master registry key is HKLM\SOFTWARE\Belrovel Software\product-name\PATH
        var isInstalled = false;
        var installationPath = "";
        string belrovelCompanyString = @"Belrovel Software",
            productName = "",
            SIAProductName = "Belrovel Delay Analyzer",
            SIIP6ProductName = "Belrovel Project Analyzer for P6",
            SIIPXProductName = "Belrovel Project Analyzer";
        var localMachine = Registry.LocalMachine;
        var hklmSOFTWarekey = localMachine.OpenSubKey(@"SOFTWARE");

        // Any other enum value leaves productName empty, so the Contains checks below find no
        // match.
        switch (product)
        {
            case Products.SIDELIVERABLE:
                productName = SIAProductName;
                break;
            case Products.SIIP6:
                productName = SIIP6ProductName;
                break;
            case Products.SIIPX:
                productName = SIIPXProductName;
                break;
        }

        if (hklmSOFTWarekey != null)
        {
            var belrovelsoftwarekey =
                hklmSOFTWarekey.GetSubKeyNames();
            if (belrovelsoftwarekey.Length > 0)
            {
                // GetValue("Path") on a product key that has no Path value yields null, and
                // ToString then throws.
                if (belrovelsoftwarekey.Contains(belrovelCompanyString))
                    if (hklmSOFTWarekey.OpenSubKey(belrovelCompanyString).GetSubKeyNames().Length > 0)
                        if (hklmSOFTWarekey.OpenSubKey(belrovelCompanyString).GetSubKeyNames().Contains(productName))
                        {
                            //check on the key hklm-->SOFTWARE-->BELROVEL SOFTWARE-->product-name-->PATH
                            installationPath = hklmSOFTWarekey
                                .OpenSubKey(belrovelCompanyString)
                                .OpenSubKey(productName)
                                .GetValue("Path").ToString();
                            isInstalled = true;
                        }

                // Checked only when the native key was not found, so the native path takes
                // priority.
                if (!isInstalled)
                    // check hklm-->SOFTWARE-->WOW6432Node-->BELROVEL SOFTWARE-->product-name-->PATH
                    if (belrovelsoftwarekey.Contains("WOW6432Node"))
                        if (hklmSOFTWarekey.OpenSubKey("WOW6432Node").GetSubKeyNames().Length > 0)
                            if (hklmSOFTWarekey.OpenSubKey("WOW6432Node").GetSubKeyNames().Contains(belrovelCompanyString))
                                if (hklmSOFTWarekey.OpenSubKey("WOW6432Node").OpenSubKey(belrovelCompanyString)
                                        .GetSubKeyNames().Length > 0)
                                    if (hklmSOFTWarekey.OpenSubKey("WOW6432Node").OpenSubKey(belrovelCompanyString)
                                        .GetSubKeyNames().Contains(productName))
                                    {
                                        installationPath = hklmSOFTWarekey.OpenSubKey("WOW6432Node")
                                            .OpenSubKey(belrovelCompanyString).OpenSubKey(productName).GetValue("Path")
                                            .ToString();
                                        isInstalled = true;
                                    }
            }
        }

        return (isInstalled, installationPath);
    }
}
