/*
 * Immutable holder for a project's identity, its selected categories, its data date and its
 * snapshot list. Every value is fixed by the constructor and exposed through get-only properties.
 */
using System.Collections.Immutable;

namespace LORVEVEL.Core;

public class UnverifiedProject
{
    public string Name { get; }
    public ImmutableList<Categories> SelectedCategories { get; }
    public DateTime SelectedDataDate { get; }
    public ImmutableList<UnverifiedSnapshot> Snapshots { get; }
    public int Id { get; }

    public UnverifiedProject(
        int id, 
        string name, 
        ImmutableList<Categories> selectedCategories, 
        DateTime selectedDataDate, 
        ImmutableList<UnverifiedSnapshot> snapshots)
    {
        // Arguments are stored as passed, with no null or empty checks.
        this.Id = id;
        this.Name = name;
        this.SelectedCategories = selectedCategories;
        this.SelectedDataDate = selectedDataDate;
        this.Snapshots = snapshots;
    }
}
