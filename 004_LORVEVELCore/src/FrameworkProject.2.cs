namespace LORVEVEL.Core;

/// <summary>
/// A named project with its date and its list of snapshot paths and long names.
/// </summary>
public class FrameworkProject
{
    public DateTime SelectedDate;
    public string Name = "";
    public List<(string path, string longName)> SnapshotItems = new(); //path and long names for all snapshots

    public FrameworkProject(DateTime selectedDate, string name, List<(string path, string longName)> snapshotItems)
    {
        SelectedDate = selectedDate;
        Name = name;
        SnapshotItems = snapshotItems;
    }

    /// <summary>
    /// SelectedDate is not compared. Snapshot items are compared as sets of equal count, so their
    /// order does not matter. GetHashCode is not overridden to match.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj == null || this.GetType() != obj.GetType())
        {
            return false;
        }

        var p = obj as FrameworkProject;
        if (p.SnapshotItems.Count != SnapshotItems.Count)
        {
            return false;
        }

        if (p.SnapshotItems.Any(itm => !SnapshotItems.Contains(itm)))
        {
            return false;
        }

        if (p.Name != Name)
        {
            return false;
        }

        return true;
    }
}
