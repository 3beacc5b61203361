using Microsoft.Win32;

namespace LORVEVEL.Core;

public class FrameworkStub
{
    public FrameworkStub()
    {

    }

    /// <summary>
    /// Thin factory over the FrameworkProject constructor. It does not validate its arguments.
    /// </summary>
    public static FrameworkProject CreateFrameworkProject
    (DateTime selectedDate,
    string name,
    List<(string id, string name)> snapshotItems)
    {
        return new FrameworkProject(selectedDate, name, snapshotItems);
    }

    /// <summary>
    /// Looks for the product key under HKLM\SOFTWARE\Belrovel Software, then under WOW6432Node. It
    /// returns the key's Path value, or (false, "") when neither location has it with a Path. It
    /// reads the Windows registry, so it works only on Windows.
    /// </summary>
    public static (bool installed, string path) IsProductInstalled(KeyLibrary.Products product)
    {
        bool is_installed = false;
        string path = "";
        string ns = "Belrovel Software";
        string product_name = "";
        string delay_analyzer_name = "Belrovel Delay Analyzer";
        string project_analyzer_name_p6 = "Belrovel Project Analyzer for P6";
        string project_analyzer_name = "Belrovel Project Analyzer";
        // OpenSubKey opens read-only and returns null if the key cannot be opened, which leaves
        // the result as not installed.
        RegistryKey registry_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE");
        switch (product)
        {
            case KeyLibrary.Products.PRODUCT_SCHEMA_CHECKER:
                product_name = project_analyzer_name;
                break;
            case KeyLibrary.Products.PRODUCT_DELAY_ANALYZER:
                product_name = delay_analyzer_name;
                break;
            case KeyLibrary.Products.PRODUCT_SCHEMA_CHECKER_P6:
                product_name = project_analyzer_name_p6;
                break;
        }
        if (registry_key != null)
        {
            string[] subkeynames = registry_key.GetSubKeyNames();
            if (subkeynames.Length != 0)
            {
                //in case of Belrovel installation is stored in different locations
                if (subkeynames.Contains(ns))
                {
                    if ((registry_key.OpenSubKey(ns).GetSubKeyNames().Length != 0) &&
                        (registry_key.OpenSubKey(ns).GetSubKeyNames().Contains(product_name)))
                    {
                        path = registry_key.OpenSubKey(ns).OpenSubKey(product_name).GetValue("Path")?.ToString() ?? "";
                        is_installed = path != "";
                    }
                }
                // Reached only when the first location had no key with a Path, so a hit there wins
                // over the 32-bit view.
                if (!is_installed)
                {
                    // In a 64-bit process, 32-bit installs are written under WOW6432Node, so this
                    // second lookup finds them.
                    if (subkeynames.Contains("WOW6432Node"))
                        if ((registry_key.OpenSubKey("WOW6432Node").GetSubKeyNames().Length != 0) &&
                            (registry_key.OpenSubKey("WOW6432Node").GetSubKeyNames().Contains(ns)))
                            if ((registry_key.OpenSubKey("WOW6432Node").OpenSubKey(ns).GetSubKeyNames().Length != 0) &&
                                (registry_key.OpenSubKey("WOW6432Node").OpenSubKey(ns).GetSubKeyNames().Contains(product_name)))
                            {
                                path = registry_key.OpenSubKey("WOW6432Node").OpenSubKey(ns).OpenSubKey(product_name).GetValue("Path")?.ToString() ?? "";
                                is_installed = path != "";
                            }
                }
            }
        }
        return (is_installed, path);
    }
}
