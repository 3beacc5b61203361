/*
 * Code-behind for the main window that handles view-only work. It sizes list columns to fit the
 * sparkline controls inside them, swaps splitter cursors, and sorts either list view when a column
 * header is clicked. It also records the date label under the mouse and shows or hides detail-list
 * columns to match the selected metric. Sorting state lives in sortingColumn and in the header's
 * icon. Columns can only be restored after DetailListview_Loaded has copied the full set into
 * cachedColumns. Closing is routed through the view model's ClosingCommand before the window may
 * actually close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using System.ComponentModel;

namespace LORVEVEL
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Snapshot of the detail grid's columns taken on load, so removed columns can be
        /// re-inserted later; CopyTo throws if the grid ever has more than 34 columns.
        /// </summary>
        private GridViewColumn[] cachedColumns = new GridViewColumn[34];

        /// <summary>
        /// Label of the sparkline point under the mouse; set by the mouse-move handlers and reset
        /// to empty when the pointer leaves a SparklineControl.
        /// </summary>
        public string DataDateString = "";

        /// <summary>
        /// Set on the first close request so ClosingCommand runs once and later close requests are
        /// let through.
        /// </summary>
        private bool isClosing = false;
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A NaN Width means auto-sized, so it is pinned to ActualWidth to get a usable number. The
        /// column gets 15 extra, with a floor of 155: width 100 gives 155, width 200 gives 215.
        /// </summary>
        private void SparklineControlData_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SparklineControl sparkline = (SparklineControl)sender;

            if (double.IsNaN(sparkline.Width))
                sparkline.Width = sparkline.ActualWidth;

            SparklineColumn.Width = sparkline.Width > 140 ? sparkline.Width + 15 : 155;
        }

        /// <summary>
        /// Sets the same SparklineColumn as the handler above, but with 30 extra and a floor of
        /// 260: width 200 gives 260, width 250 gives 280.
        /// </summary>
        private void DetailSparklineControlData_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SparklineControl sparkline = (SparklineControl)sender;

            if (double.IsNaN(sparkline.Width))
                sparkline.Width = sparkline.ActualWidth;

            SparklineColumn.Width = sparkline.Width > 230 ? sparkline.Width + 30 : 260;
        }

        /// <summary>
        /// Mouse.OverrideCursor applies application-wide, and it is skipped while the window shows
        /// the Wait cursor so the busy indicator is not replaced.
        /// </summary>
        private void GridSplitter_H_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.Cursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.SizeNS;
        }

        private void GridSplitter_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.Cursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Arrow;
        }
        private void GridSplitter_V_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.Cursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.SizeWE;
        }

        /// <summary>
        /// Sorts one of the two list views by the header's Tag, toggling direction on repeated
        /// clicks of the same header.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            if (headerClicked?.Column == null)
                return;
            if ((((Binding)headerClicked.Column.DisplayMemberBinding)?.Path.Path) == null)
            {
                object _ = headerClicked.Column.Header;
            }

            var columnClicked = (GridViewColumnHeader)sender;

            if (columnClicked == null)
                return;
            if (columnClicked.Tag == null)
                return;

            string tag = columnClicked.Tag.ToString();
            if (tag == null)
                return;

            try
            {
                // Tag is expected as "ListName,PropertyPath". With fewer than two parts, indexing
                // throws, the catch swallows it, and the click does nothing.
                string[] parameters = tag.Split(',');
                string listName = parameters[0];
                string propertyPath = parameters[1];

                ListSortDirection direction;
                Image sortIcon;
                if (sortingColumn == null)
                {
                    direction = ListSortDirection.Ascending;
                    sortIcon = (Image)((StackPanel)columnClicked.Content).Children[0];
                }
                else
                {
                    sortIcon = (Image)((StackPanel)columnClicked.Content).Children[0];
                    // Direction is read back from the icon's URI, so the image is the only record
                    // of the current order. When a different header is clicked, the old header's
                    // icon is reset to the neutral sort.png.
                    if (columnClicked == sortingColumn)
                    {
                        if (sortIcon.Source.ToString().Contains("ascending"))
                        {
                            direction = ListSortDirection.Descending;
                        }

                        else
                        {
                            direction = ListSortDirection.Ascending;
                        }
                    }
                    else
                    {
                        ((Image)((StackPanel)sortingColumn.Content).Children[0]).Source = new BitmapImage(new Uri("pack://application:,,,/Icons/sort.png"));
                        direction = ListSortDirection.Ascending;
                    }
                }
                // Remembered so the next click can tell a toggle from a switch to another column.
                sortingColumn = columnClicked;

                if (direction == ListSortDirection.Ascending)
                {
                    sortIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/sortascending.png"));
                }
                else
                {
                    sortIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/sortdescending.png"));
                }

                // Any list name other than "DetailListview" sorts ResultsListview. Clearing first
                // keeps a single sort key.
                if (listName == "DetailListview")
                {
                    DetailListview.Items.SortDescriptions.Clear();
                    DetailListview.Items.SortDescriptions.Add(new SortDescription(propertyPath, direction));
                }
                else
                {
                    ResultsListview.Items.SortDescriptions.Clear();
                    ResultsListview.Items.SortDescriptions.Add(new SortDescription(propertyPath, direction));
                }
            }
            catch (Exception ex)
            {
            }
        }

        private GridViewColumnHeader sortingColumn;

        /// <summary>
        /// Every key press is forwarded; when DetailMetricVM is null, nothing is executed.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            ((MainViewModel)DataContext).DetailMetricVM?.EscapeCloseDetailCommand.Execute(e);
        }

        private void SparklineControlData_MouseLeave(object sender, MouseEventArgs e)
        {
            DataDateString = "";
        }

        /// <summary>
        /// The first request sets isClosing, runs ClosingCommand and cancels the close. A later
        /// request returns before e.Cancel is set, so the window closes then.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (isClosing)
                {
                    return;
                }
                isClosing = true;
                // dynamic lets any DataContext with a ClosingCommand work; a missing member or a
                // failing command is caught, and the close is still cancelled.
                dynamic viewModel = this.DataContext;
                viewModel.ClosingCommand.Execute(null);
            }
            catch
            {
            }
            e.Cancel = true;
        }

        /// <summary>
        /// A null label leaves the previous DataDateString in place.
        /// </summary>
        private void SparklineControl_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                var frameworkElement = sender as FrameworkElement;
                if (frameworkElement == null)
                {
                    return;
                }
                var mouseSelectedDataLabel = ((SparklineControl)frameworkElement).DataDateString;
                if (mouseSelectedDataLabel == null)
                {
                    return;
                }
                DataDateString = mouseSelectedDataLabel;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same as the handler above, but for HistorySparklineControl.
        /// </summary>
        private void HistorySparklineControl_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                var frameworkElement = sender as FrameworkElement;
                if (frameworkElement == null)
                {
                    return;
                }
                var mouseSelectedDataLabel = ((HistorySparklineControl)frameworkElement).DataDateString;
                if (mouseSelectedDataLabel == null)
                {
                    return;
                }
                DataDateString = mouseSelectedDataLabel;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// PART_HeaderGripper is the resize thumb in the header template; a template without it
        /// keeps its default cursor.
        /// </summary>
        private void GridViewColumnHeader_Loaded(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader columnHeader = (GridViewColumnHeader)sender;
            Thumb resizeThumb = columnHeader.Template.FindName("PART_HeaderGripper", columnHeader) as Thumb;
            if (resizeThumb != null)
            {
                resizeThumb.Cursor = Cursors.Cross;
            }
        }

        /// <summary>
        /// Only TextBlocks whose Tag contains "CODE:" open the detail dialog, with the control's
        /// Name split from camel case as the field label.
        /// </summary>
        private void TextBlock_Click(object sender, RoutedEventArgs e)
        {
            TextBlock controlTextBlock = (TextBlock)sender;
            string tag = controlTextBlock.Tag.ToString();

            if (tag == null || !tag.Contains("CODE:"))
                return;

            string fieldName = controlTextBlock.Name != null ? Helper.SplitCamelCaseString(controlTextBlock.Name) : "";
            DetailListDialogViewModel dvm = new DetailListDialogViewModel();
            dvm.ShowDialog(tag, fieldName, this);
        }

        /// <summary>
        /// Runs each time the list becomes visible, not when it hides. It adds or removes each
        /// Core.Column so the grid matches the current metric's Columns.
        /// </summary>
        private void DetailListview_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
                return;

            var listView = sender as ListView;
            if (listView == null)
                return;

            var gridView = listView.View as GridView;
            if (gridView == null)
                return;
            if (DataContext == null)
                return;

            var cols = ((MainViewModel)DataContext).DetailMetricVM.Row.Series.Metric.Columns;

            foreach (var col in Enum.GetValues(typeof(Core.Column)))
            {
                ShowColumn(gridView, (Core.Column)col, cols.Contains((Core.Column)col));
            }
        }

        /// <summary>
        /// Columns are matched by their header element's Name against the enum value's name.
        /// </summary>
        private void ShowColumn(GridView gridView, Core.Column c, bool isVisible)
        {
            var column = gridView.Columns.Where(gvc => ((FrameworkElement)gvc.Header).Name == c.ToString()).FirstOrDefault();

            if (isVisible)
            {
                if (column == null)
                {
                    // The array is longer than the grid, so its last slots stay empty.
                    GridViewColumn gvc = cachedColumns.Where(cc => cc != null && ((FrameworkElement)cc.Header).Name == c.ToString()).FirstOrDefault();
                    if (gvc == null)
                        return;

                    // New columns go before the last one, so the last column stays at the end:
                    // with 5 columns, the restored one lands at index 4.
                    int index = gridView.Columns.Count - 1;
                    gridView.Columns.Insert(index, gvc);
                }
            }
            else
            {
                if (column != null)
                    gridView.Columns.Remove(column);
            }
        }

        private void DetailListview_Loaded(object sender, RoutedEventArgs e)
        {
            var listView = sender as ListView;
            if (listView == null)
                return;

            var gridView = listView.View as GridView;
            if (gridView == null)
                return;

            // Taken at load, before any column is removed, so the cache holds the full set.
            gridView.Columns.CopyTo(cachedColumns, 0);
        }

        /// <summary>
        /// Sizes DetailMatchColumn with 15 extra and a floor of 155, the same rule as
        /// SparklineControlData_SizeChanged.
        /// </summary>
        private void HistorySparklineControlData_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            HistorySparklineControl sparkline = (HistorySparklineControl)sender;

            if (double.IsNaN(sparkline.Width))
                sparkline.Width = sparkline.ActualWidth;

            DetailMatchColumn.Width = sparkline.Width > 140 ? sparkline.Width + 15 : 155;
        }
    }
}
