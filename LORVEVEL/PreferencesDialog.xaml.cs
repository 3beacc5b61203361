/*
 * Code-behind for a preferences dialog with a sortable metric list view and text boxes that filter
 * out non-numeric characters. The header click handler takes the property name from the header's
 * Tag. It chooses a direction from the remembered sortingColumn and the clicked header's current
 * icon, updates the icons, and replaces the list's sort description. PreviewTextInput handlers
 * pass each typed fragment to IsTextAllowed, which checks it against one shared regex. The button
 * confirms by setting DialogResult to true before closing.
 */
namespace LORVEVEL;

using LORVEVEL.Core;
using LORVEVEL.Services;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

public partial class PreferencesDialog : Window {
   #region Fields

   /// <summary>
   /// Matches any run of characters other than digits, '.' and '-'. A match means the input
   /// contains a disallowed character.
   /// </summary>
   static readonly Regex regex = new("[^0-9.-]+");
#pragma warning disable IDE1006 // Naming Styles
   /// <summary>
   /// The header the metric list was last sorted by. It is null before the first sort and is
   /// compared by reference with the clicked header.
   /// </summary>
   GridViewColumnHeader? sortingColumn;
#pragma warning restore IDE1006 // Naming Styles

   #endregion Fields

   #region Constructors

   public PreferencesDialog() => InitializeComponent();

   #endregion Constructors

   #region Methods

   #region ButtonClicks
   private void Button_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
      Close();
   }

   /// <summary>
   /// Each sortable header's Content is expected to be a StackPanel whose first child is the sort
   /// icon Image. Headers with no Tag are ignored.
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
            // Switching to another header resets the previous header's icon to the neutral one and
            // starts in ascending order.
            selectedImage = (Image?)((StackPanel?)column.Content)?.Children[0];
            if (column == sortingColumn) {
               // The direction is read back from the icon's source URI, so repeated clicks on one
               // header alternate between ascending and descending.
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

         // Clearing first keeps a single sort key, so a new column replaces the previous order.
         MetricListView.Items.SortDescriptions.Clear();
         MetricListView.Items.SortDescriptions.Add(new SortDescription(sortBy, direction));
      }
      catch (Exception) { }
   }

   /// <summary>
   /// Only characters are checked, not the shape of the number. For example, "12.5" and "-3" pass,
   /// while "1a" fails on the 'a'.
   /// </summary>
   private static bool IsTextAllowed(string text) => !regex.IsMatch(text);

   /// <summary>
   /// Marking the event handled stops a rejected fragment from reaching the text box.
   /// </summary>
   private void intInput_PreviewTextInput(object sender, TextCompositionEventArgs e) => e.Handled = !IsTextAllowed(e.Text);
   #endregion ButtonClicks

   #endregion Methods
}
