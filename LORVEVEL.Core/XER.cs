/*
 * Pairs a path with an immutable list of snapshots.
 */
using System.Collections.Immutable;

namespace LORVEVEL.Core
{
    public class XER
    {

        public XER(string path, ImmutableList<Snapshot> snapshots)
        {
            Path = path;
            Snapshots = snapshots;
        }
        public string Path { get; }
        public ImmutableList<Snapshot> Snapshots { get; }
    }
}
