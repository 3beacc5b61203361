/*
 * Immutable project holding selected categories and snapshots. Adding or removing snapshots
 * returns a new Project and leaves this one unchanged.
 */
using System.Collections.Immutable;

namespace LORVEVEL.Core
{
    public class Project
    {
        public Project(string name, ImmutableList<Categories> selectedCategories, ImmutableList<Snapshot> snapshots, int id)
        {
            Name = name;
            SelectedCategories = selectedCategories;
            Snapshots = snapshots;
            Id = id;
        }
        public string Name { get; }
        public ImmutableList<Categories> SelectedCategories { get; }
        public ImmutableList<Snapshot> Snapshots { get; }
        public int Id { get; }

        public Project AddSnapshots(IEnumerable<Snapshot> snapshots)
        {
            var list = snapshots.ToList();
            // Compares each incoming data date with the existing snapshots and throws on any
            // match, leaving this project unchanged.
            if (list.Any(s => Snapshots.Any(s2 => s.DataDate == s2.DataDate))) throw new ArgumentException("duplicate data dates", "snapshots");
            
            list.AddRange(Snapshots);
            // The merged list is re-sorted by data date, so Snapshots stays chronological whatever
            // order the inputs arrive in.
            list.Sort((s1, s2) => s1.DataDate.CompareTo(s2.DataDate));
            return new Project(Name, SelectedCategories, list.ToImmutableList(), Id);
        }

        public Project RemoveSnapshots(IEnumerable<DateTime> dataDates)
        {
            var dates = dataDates.ToList();
            // Dates with no matching snapshot are ignored; an empty date list yields a project
            // with the same snapshots.
            var snapshotsToRemove = Snapshots.Where(
                    s => dates.Any(d => d == s.DataDate)
                );
            return new Project(Name, SelectedCategories, Snapshots.RemoveRange(snapshotsToRemove), Id);
        }

        public int GetProjectId()
        {
            return Id;
        }
    }
}
