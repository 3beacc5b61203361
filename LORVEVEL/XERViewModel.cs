/*
 * A bindable view model for an XER, holding its path and its snapshots in an observable
 * collection. Each setter goes through the base ViewModel's SetField.
 */
namespace LORVEVEL;

using LORVEVEL.Core;
using System.Collections.ObjectModel;

public class XERViewModel : ViewModel {
   public XERViewModel(XER xer) {
      path = xer.Path;
      // The ObservableCollection is filled with a copy of the snapshot sequence, so adding or
      // removing items here leaves xer.Snapshots unchanged.
      snapshots = new ObservableCollection<Snapshot>(xer.Snapshots);
   }

   private string path;
   public string Path {
      get => path;
      set => SetField(ref path, value);
   }

   private ObservableCollection<Snapshot> snapshots;
   public ObservableCollection<Snapshot> Snapshots {
      get => snapshots;
      set => SetField(ref snapshots, value);
   }
}
