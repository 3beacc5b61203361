using System.Collections.Immutable;

namespace LORVEVEL.Core;

/// <summary>
/// Immutable: any change returns a new Project, and snapshots are kept sorted by data date.
/// </summary>
public class Project
{
    public string Name { get; }
    public ImmutableList<Categories> SelectedCategories { get; }
    public ImmutableList<Snapshot> Snapshots { get; }
    public int Id { get; }

    public Project(
        string name,
        ImmutableList<Categories> selectedCategories,
        ImmutableList<Snapshot> snapshots,
        int id)
    {
        Name = name;
        SelectedCategories = selectedCategories;
        Snapshots = snapshots;
        Id = id;
    }
    
    public Project AddSnapshots(IEnumerable<Snapshot> snapshots)
    {
        var l = snapshots.ToList();

        // This only checks incoming dates against existing ones; duplicates within the new batch
        // itself are not rejected.
        if (l.Any(s => Snapshots.Any(s2 => s.DataDate == s2.DataDate)))
            throw new ArgumentException("duplicate data dates", nameof(snapshots));
        
        l.AddRange(Snapshots);
        
        // The sort is needed because new snapshots may arrive in any order.
        l.Sort((s1, s2) => s1.DataDate.CompareTo(s2.DataDate));

        return new Project(Name, SelectedCategories, l.ToImmutableList(), Id);
    }

    /// <summary>
    /// Dates that match no snapshot are ignored.
    /// </summary>
    public Project RemoveSnapshots(IEnumerable<DateTime> dataDates)
    {
        var temp = dataDates.ToList();
        
        var itemsRemoved = Snapshots.Where(s => temp.Any(s2 => s2 == s.DataDate));

        return new Project(Name, SelectedCategories, Snapshots.RemoveRange(itemsRemoved), Id);
    }

    public int GetProjectId()
    {
        return this.Id;
    }
}
