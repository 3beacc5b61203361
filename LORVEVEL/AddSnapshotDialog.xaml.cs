/*
 * Hosts a dialog window whose snapshot list view can be sorted by clicking its column headers. The
 * header click handler takes the property name from the header's Tag. It picks a direction from
 * the remembered sortingColumn and from the icon the clicked header is showing. It then swaps the
 * header icons to match and replaces the list's sort description with one for that property.
 */
namespace LORVEVEL; 

using LORVEVEL.Core;
using LORVEVEL.Services;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

public partial class AddSnapshotDialog : Window {
   #region Fields

#pragma warning disable IDE1006 // Naming Styles
   /// <summary>
   /// The header the list was last sorted by. It is null until the first sort, and it is compared
   /// by reference to tell a repeated click apart from a switch to another column.
   /// </summary>
   GridViewColumnHeader? sortingColumn;
#pragma warning restore IDE1006 // Naming Styles

   #endregion Fields

   #region Constructors

   public AddSnapshotDialog() => InitializeComponent();

   #endregion Constructors

   #region Methods

   #region ButtonClicks

   /// <summary>
   /// Each sortable header's Content is expected to be a StackPanel whose first child is the sort
   /// icon Image. Headers without a Tag do nothing.
   /// </summary>
   void GridViewColumnHeader_Click(object sender, RoutedEventArgs e) {
      GridViewColumnHeader? column = (GridViewColumnHeader)sender;

      if (column == null) {
         return;
      }

      if (column.Tag == null) {
         return;
      }

      string? sortBy = column.Tag.ToString();

      if (sortBy == null) {
         return;
      }

      try {
         ListSortDirection direction;
         Image? selectedImage;

         if (sortingColumn == null) {
            direction = ListSortDirection.Ascending;
            selectedImage = (Image?)((StackPanel?)column.Content)?.Children[0];
         }
         else {
            selectedImage = (Image?)((StackPanel?)column.Content)?.Children[0];
            // A click on a header other than the last one resets that old header's icon to the
            // neutral sort icon and starts in ascending order.
            if (column == sortingColumn) {
               // The current direction is read back from the icon's source URI. Repeated clicks on
               // one header therefore alternate: ascending, descending, ascending.
               if (selectedImage?.Source.ToString().Contains("ascending") ?? false) {
                  direction = ListSortDirection.Descending;
               }
               else {
                  direction = ListSortDirection.Ascending;
               }
            }
            else {
               ((Image?)((StackPanel?)sortingColumn.Content)?.Children[0])!.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/sort.png"));
               direction = ListSortDirection.Ascending;
            }
         }

         sortingColumn = column;

         if (direction == ListSortDirection.Ascending) {
            selectedImage!.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/sortascending.png"));
         }
         else {
            selectedImage!.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/sortdescending.png"));
         }

         // Clearing first leaves a single sort key, so a new column replaces the old order instead
         // of becoming a secondary sort.
         SnapshotListview.Items.SortDescriptions.Clear();
         SnapshotListview.Items.SortDescriptions.Add(new SortDescription(sortBy, direction));
      }
      catch (Exception) { }
   }
   #endregion ButtonClicks

   #endregion Methods
}
