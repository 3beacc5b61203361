namespace LORVEVEL.Core;

public class FrameworkProject(DateTime selectedDate, string name, List<(string id, string name)> snapshotItems)
{
    public DateTime SelectedDate = selectedDate;
    public string Name = name;
    public List<(string id, string name)> SnapshotItems = snapshotItems;

    /// <summary>
    /// Two projects are equal when their runtime types, Name and snapshot-item counts match and
    /// every item of each list appears in the other. Item order and SelectedDate are ignored.
    /// </summary>
    public override bool Equals(object? obj)
     {
        //Check for null and compare run-time types.
        if ((obj == null) || this.GetType() != obj.GetType())
        {
            return false;
        }
        FrameworkProject project = (FrameworkProject)obj;

        //return false if snapshots count are not equal
        if(project.SnapshotItems.Count != this.SnapshotItems.Count)
        {
            return false;
        }

        //compare if the tuples items are equal
        if(project.SnapshotItems.Any(itm => this.SnapshotItems.Contains(itm) == false)
            || this.SnapshotItems.Any(itm => project.SnapshotItems.Contains(itm) == false))
        {
            return false;
        }

        //check if Name id the same
        if(project.Name != this.Name)
        {
            return false;
        }

        return true;
     }
}
