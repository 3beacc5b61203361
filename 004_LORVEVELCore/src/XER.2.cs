using System.Collections.Immutable;

namespace LORVEVEL.Core;

/// <summary>
/// A file path together with the snapshots read from it.
/// </summary>
public class XER
{
    public string Path { get; }
    public ImmutableList<Snapshot> Snapshots { get; }

    public XER(string path, ImmutableList<Snapshot> snapshots)
    {
        Path = path;
        Snapshots = snapshots;
    }
}
