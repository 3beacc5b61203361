/*
 * Holds the editable state of one project: its name, five category check flags, its snapshot list,
 * the selected snapshot and the rows shown. The Project property turns these fields into a new
 * immutable Project and back again. The getter gathers the checked categories and the current
 * snapshots. The setter spreads an incoming Project over the individual properties so that each
 * raises its own change notification. SelectedSnapshotChanged and SnapshotsChanged let listeners
 * react after those two properties are assigned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using System.ComponentModel;
using LORVEVEL.Core;
using System;

namespace LORVEVEL
{
    public class ProjectViewModel : ViewModel
    {
        //scorecard state
        private bool isBelrovelChecked = false;
        private bool isDCMAChecked = false;
        private bool isDECMChecked = false;
        private bool isGAOChecked = false;
        private bool isDOEChecked = false;
        private ImmutableList<Snapshot> snapshots;
        private Snapshot selectedSnapshot;
        private ICollectionView displayedRows;

        public Project Project
        {
            get
            {
                // Categories are collected in a fixed order (Belrovel, DCMA, DECM, GAO, DOE),
                // whatever order the source project used; GetSelectedCategories builds the same
                // list.
                List<Categories> selectedTypes = new List<Categories>();
                if (IsBelrovelChecked) selectedTypes.Add(Categories.Belrovel);
                if (IsDCMAChecked) selectedTypes.Add(Categories.DCMA);
                if (IsDECMChecked) selectedTypes.Add(Categories.DECM);
                if (IsGAOChecked) selectedTypes.Add(Categories.GAO);
                if (IsDOEChecked) selectedTypes.Add(Categories.DOE);
                // The id is always the one captured in the constructor, because the setter below
                // never copies Id from the assigned project.
                return new Project(Name, selectedTypes.ToImmutableList(), Snapshots.ToImmutableList(), databaseProjectId);
            }
            set
            {
                // Only the name, the category flags and the snapshots are taken from the assigned
                // project; its Id is ignored.
                Project project = value;
                Name = project.Name;
                IsBelrovelChecked = project.SelectedCategories.Contains(Categories.Belrovel);
                IsDCMAChecked = project.SelectedCategories.Contains(Categories.DCMA);
                IsDECMChecked = project.SelectedCategories.Contains(Categories.DECM);
                IsGAOChecked = project.SelectedCategories.Contains(Categories.GAO);
                IsDOEChecked = project.SelectedCategories.Contains(Categories.DOE);
                Snapshots = project.Snapshots; //trigger set so the side effects rtigger properly
            }
        } //properties are ok, immutability is what I'm after

        private string name = "";
        private int databaseProjectId;

        /// <summary>
        /// Raised after every assignment to SelectedSnapshot, even when the value did not change,
        /// since the invoke does not depend on SetField's outcome.
        /// </summary>
        public event Action? SelectedSnapshotChanged;
        /// <summary>
        /// Raised after every assignment to Snapshots, including the one made from the Project
        /// setter.
        /// </summary>
        public event Action? SnapshotsChanged;

        public ProjectViewModel(Project project)
        {
            // Captured here because this is the only place the id is read from a Project.
            databaseProjectId = project.Id;
            // Gives the list a non-null empty starting value; the Project assignment below
            // replaces it, and no handler can be subscribed yet at that point.
            snapshots = ImmutableList<Snapshot>.Empty;
            Project = project;
        }


        #region Pass-through properties
        public string Name
        {
            get => name;
            set => SetField(ref name, value);
        }


        public Snapshot SelectedSnapshot
        {
            get => selectedSnapshot;
            set
            {
                SetField(ref selectedSnapshot, value);
                // Fired after SetField, so handlers already see the new value.
                SelectedSnapshotChanged?.Invoke();
            }
        }

        public bool IsBelrovelChecked
        {
            get => isBelrovelChecked;
            set => SetField(ref isBelrovelChecked, value);
        }

        public bool IsDCMAChecked
        {
            get => isDCMAChecked;
            set => SetField(ref isDCMAChecked, value);
        }
        public bool IsDECMChecked
        {
            get => isDECMChecked;
            set => SetField(ref isDECMChecked, value);
        }

        public bool IsGAOChecked
        {
            get => isGAOChecked;
            set => SetField(ref isGAOChecked, value);
        }
        public bool IsDOEChecked
        {
            get => isDOEChecked;
            set => SetField(ref isDOEChecked, value);
        }

        public ImmutableList<Snapshot> Snapshots
        {
            get => snapshots;
            set
            {
                SetField(ref snapshots, value);
                // Fired after SetField, so handlers reading Snapshots get the new list.
                SnapshotsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns an empty list when no flag is checked, which makes IsRowShown in
        /// ScorecardBuilder hide every row.
        /// </summary>
        public ImmutableList<Categories> GetSelectedCategories()
        {
            List<Categories> selectedTypes = new List<Categories>();
            if (IsBelrovelChecked) selectedTypes.Add(Categories.Belrovel);
            if (IsDCMAChecked) selectedTypes.Add(Categories.DCMA);
            if (IsDECMChecked) selectedTypes.Add(Categories.DECM);
            if (IsGAOChecked) selectedTypes.Add(Categories.GAO);
            if (IsDOEChecked) selectedTypes.Add(Categories.DOE);

            return selectedTypes.ToImmutableList();
        }

        /// <summary>
        /// This class only stores and announces the view; it never fills or filters it.
        /// </summary>
        public ICollectionView DisplayedRows
        {
            get => displayedRows;
            set => SetField(ref displayedRows, value);
        }
        #endregion
    }
}
