/*
 * Code-behind for a detail list window. Its button closes the window without setting DialogResult,
 * so ShowDialog returns false.
 */
namespace LORVEVEL;

using LORVEVEL.Core;
using System.Windows;

/// <summary>
/// Interaction logic for DetailListDialog.xaml
/// </summary>
public partial class DetailListDialog : Window {
   #region Constructors

   public DetailListDialog() => InitializeComponent();

   #endregion Constructors

   #region Methods

   private void Button_Click(object sender, RoutedEventArgs e) => Close();

   #endregion Methods
}
