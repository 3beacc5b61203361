// Stand-in for the maker's licensing and logging libraries (Framework): the per-user folder,
// the machine id kept in it, and the usage-data setting.
namespace Framework;

/// <summary>The per-user folder of a product and its log folder.</summary>
public sealed class BelrovelFolders
{
    public string Root { get; }
    public string Logs => Path.Combine(Root, "Logs");

    private BelrovelFolders(string root) => Root = root;

    public static BelrovelFolders ForCurrentUser(string appName) =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Belrovel", appName));

    public void EnsureCreated() => Directory.CreateDirectory(Logs);
}

public static class MachineIdentity
{
    /// <summary>The id kept in the per-user folder; a new one is made and kept when there is none.</summary>
    public static Guid LoadOrCreate(BelrovelFolders folders)
    {
        var path = Path.Combine(folders.Root, "machine-id");

        if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var id)) {
            return id;
        }

        id = Guid.NewGuid();
        File.WriteAllText(path, id.ToString());
        return id;
    }
}

/// <summary>Whether usage data may be sent. The stand-in has nowhere to send it, so it never is.</summary>
public sealed class UsageDataSettings
{
    public static UsageDataSettings Load(BelrovelFolders folders) => new();
}
