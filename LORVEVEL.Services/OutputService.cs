/*
 * Writes a list of metric results to an Excel workbook with ClosedXML: summary items become rows
 * of one protected scorecard sheet, and each detail item gets a protected sheet of its own. The
 * constructor records the project, snapshot, items and date format and, for Excel output only,
 * picks a timestamped .xlsx path; OutputExcel then walks the items in order, creating the
 * scorecard and its header at the first summary item, and saves the workbook. Score-history and
 * threshold charts are drawn with System.Drawing into PNG bitmaps coloured by grade and placed as
 * pictures over cells. Detail sheets add optional coaching text with asterisk markup and a table
 * of matched activities whose extra columns come from the item's Column list. The currentRow field
 * is the next row to write: PrintMainHeader sets it to 7, PrintMain advances it, and
 * DrawMatchedTasks also resets and advances it for the detail table.
 */
using LORVEVEL.Core;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using Primavera;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LORVEVEL.Services {
    /// <summary>
    /// Holds per-export state, namely the row cursor and the scorecard cells to lock, that the
    /// private drawing methods share while OutputExcel builds one workbook.
    /// </summary>
    public class OutputService {
        /// <summary>
        /// Only Excel makes the constructor prepare a file path; Copy leaves FileName unset.
        /// </summary>
        public enum OutputType {
            Excel,
            Copy
        }

        /// <summary>
        /// Immutable description of one report entry. IsDetail chooses between a scorecard row and
        /// a sheet of its own; DoLink adds a hyperlink from the scorecard name to a sheet named
        /// after the item.
        /// </summary>
        public class OutputItem {
            public bool IsDetail { get; }
            public bool DoLink { get; }
            /// <summary>
            /// A White score colour marks an entry with no grade: PrintMain and PrintDetail then
            /// skip the dot and the threshold bar.
            /// </summary>
            public XLColor ScoreColor { get; }
            public string Name { get; }
            public string Score { get; }
            public EvaluatedMetricSeries? MetricSeries { get; }
            public string Category { get; }
            public ImmutableArray<Column> Columns { get; }
            public ImmutableArray<OutputDetailRow> Rows { get; }
            public string Coach { get; }

            /// <summary>
            /// Only the brush's colour is kept, converted through its ARGB integer to a ClosedXML
            /// colour; the brush itself is not stored.
            /// </summary>
            public OutputItem(bool isDetail, bool doLink, SolidBrush scoreColor, string name, string score, EvaluatedMetricSeries? series, string category, ImmutableArray<Column> columns, ImmutableArray<OutputDetailRow> rows, string coach) {
                IsDetail = isDetail;
                DoLink = doLink;
                ScoreColor = XLColor.FromArgb(scoreColor.Color.ToArgb());
                Name = name;
                Score = score;
                MetricSeries = series;
                Category = category;
                Columns = columns;
                Rows = rows;
                Coach = coach;
            }
        }

        /// <summary>
        /// One matched activity for a detail table. DateTime.MinValue in a date field means no date
        /// and prints as an empty cell (see GetRowValue).
        /// </summary>
        public class OutputDetailRow {
            public string ActivityName { get; }
            public string ActivityId { get; }
            public string ActivityType { get; }
            public DateTime ActualStart { get; }
            public DateTime ActualFinish { get; }
            /// <summary>
            /// Predecessors, Successors and the Predecessor*, Successor* and Previous* relationship
            /// strings are read by convertMessageToActivityValues, which expects
            /// CODE:…NAME:…VALUE:…TITLE: entries separated by "**||**".
            /// </summary>
            public string Predecessors { get; }
            public string Successors { get; }
            public string ActivityConstraint { get; }
            public string OriginalDuration { get; }
            public DateTime PlannedFinish { get; }
            public string RemainingDuration { get; }
            public string WBS { get; }
            public DateTime CalculatedFieldsStart { get; }
            public DateTime CalculatedFieldsFinish { get; }
            public string CalculatedFieldsTotalFloat { get; }
            public DateTime BaselinePlannedFinish { get; }
            public DateTime BaselinePlannedStart { get; }

            public string PredecessorActivityType { get; }
            public string PredecessorActualFinish { get; }

            public string SuccessorActualFinish { get; }
            public string SuccessorActualStart { get; }
            public string SuccessorCalculatedFieldsStart { get; }
            public string SuccessorCalculatedFieldsFinish { get; }
            public string SuccessorActivityType { get; }

            public DateTime PreviousActualStart { get; }
            public DateTime PreviousActualFinish { get; }
            public DateTime PreviousCalculatedFieldsStart { get; }
            public string PreviousRemainingDuration { get; }
            public string PreviousOriginalDuration { get; }
            public string PreviousPredecessors { get; }
            public string PreviousSuccessors { get; }

            public List<(Color color, bool isComplete, double value)> Sparkline { get; }

            public OutputDetailRow(string activityName, string activityId, string activityType, DateTime actualStart, DateTime actualFinish, string predecessors, string successors, string activityConstraint, string originalDuration, DateTime plannedFinish, string remainingDuration, string wBS, DateTime calculatedFieldsStart, DateTime calculatedFieldsFinish, string calculatedFieldsTotalFloat, DateTime baselinePlannedFinish, DateTime baselinePlannedStart, string predecessorActivityType, string predecessorActualFinish, string successorActualFinish, string successorActualStart, string successorCalculatedFieldsStart, string successorCalculatedFieldsFinish, string successorActivityType, DateTime previousActualStart, DateTime previousActualFinish, DateTime previousCalculatedFieldsStart, string previousRemainingDuration, string previousOriginalDuration, string previousPredecessors, string previousSuccessors, List<(Color color, bool isComplete, double value)> sparkline) {
                ActivityId = activityId;
                ActivityName = activityName;
                ActivityType = activityType;
                ActualFinish = actualFinish;
                ActualStart = actualStart;
                Successors = successors;
                Predecessors = predecessors;
                ActivityConstraint = activityConstraint;
                OriginalDuration = originalDuration;
                PlannedFinish = plannedFinish;
                RemainingDuration = remainingDuration;
                WBS = wBS;
                CalculatedFieldsStart = calculatedFieldsStart;
                CalculatedFieldsFinish = calculatedFieldsFinish;
                CalculatedFieldsTotalFloat = calculatedFieldsTotalFloat;
                BaselinePlannedFinish = baselinePlannedFinish;
                BaselinePlannedStart = baselinePlannedStart;
                PredecessorActivityType = predecessorActivityType;
                PredecessorActualFinish = predecessorActualFinish;
                SuccessorActualFinish = successorActualFinish;
                SuccessorActualStart = successorActualStart;
                SuccessorCalculatedFieldsStart = successorCalculatedFieldsStart;
                SuccessorCalculatedFieldsFinish = successorCalculatedFieldsFinish;
                SuccessorActivityType = successorActivityType;
                PreviousActualStart = previousActualStart;
                PreviousActualFinish = previousActualFinish;
                PreviousCalculatedFieldsStart = previousCalculatedFieldsStart;
                PreviousRemainingDuration = previousRemainingDuration;
                PreviousOriginalDuration = previousOriginalDuration;
                PreviousPredecessors = previousPredecessors;
                PreviousSuccessors = previousSuccessors;
                Sparkline = sparkline;
            }
        }

        /// <summary>
        /// Alphabet used by GetColumnLetter to turn 1-based column numbers into letters.
        /// </summary>
        private const string ALPHA = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public string FileName { get; set; }
        /// <summary>
        /// Format string applied to every date printed in the workbook; the "g" default is the .NET
        /// general short date and time pattern, though the constructor always replaces it.
        /// </summary>
        public string DateFormatString { get { return dateFormatString; } }
        private string dateFormatString = "g";

        /// <summary>
        /// Items in output order; OutputExcel visits them in this order, so sheets are added to the
        /// workbook in the order their items are met.
        /// </summary>
        private List<OutputItem> ItemsToPrint;
        /// <summary>
        /// Addresses of scorecard cells that OutputExcel locks again after unlocking every used
        /// cell; PrintMain adds the symbol, score, history and threshold cells of each row.
        /// </summary>
        private List<string> mainProtCellNames = new List<string>();
        /// <summary>
        /// Supplies the project name printed in every sheet header.
        /// </summary>
        private Project TheProject;
        /// <summary>
        /// Supplies the data date printed in every sheet header.
        /// </summary>
        private Snapshot Snapshot;
        /// <summary>
        /// Index into a series' samples whose point is marked with a dot in every score-history
        /// chart.
        /// </summary>
        private int SelectedSnapshotIndex;
        /// <summary>
        /// Next worksheet row to write. PrintMainHeader sets it to 7, PrintMain advances it per
        /// summary item, and DrawMatchedTasks sets it to the row after its header and advances it
        /// per activity.
        /// </summary>
        private int currentRow;

        /// <summary>
        /// Stores the inputs for later use. Only Excel output builds a file name; for Copy the
        /// constructor returns early and FileName stays null unless a caller sets it.
        /// </summary>
        public OutputService(string appName, OutputType type, Project theProject, Snapshot snapshot, List<OutputItem> items, int selectedSnapshotIndex, string dateFormatString) {
            this.dateFormatString = dateFormatString;
            this.ItemsToPrint = items;
            this.TheProject = theProject;
            this.Snapshot = snapshot;
            this.SelectedSnapshotIndex = selectedSnapshotIndex;
            if (type != OutputType.Excel) {
                return;
            }
            try {
                // The folder is a fixed subfolder of the user's roaming application-data folder,
                // keyed by appName, and is created on first use.
                var folderPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Belrovel Software",
                    appName,
                    "Document Output"
                );
                if (!System.IO.Directory.Exists(folderPath)) {
                    System.IO.Directory.CreateDirectory(folderPath);
                }
                // The timestamp runs to milliseconds (yyyyMMddHHmmssfff), so two exports made
                // within the same second still get different names.
                FileName = System.IO.Path.Combine(folderPath, @"ExcelLORVEVEL-" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xlsx");
            } catch (Exception ex) {
                // Any failure in building the path or creating the folder is reported with this
                // one message; the underlying exception's text is not included.
                throw new Exception("Unable to create output Excel file.");
            }
        }

        /// <summary>
        /// Builds the whole workbook and saves it to FileName, which must have been set by the
        /// constructor (Excel output) or by a caller. With an empty item list it returns at once
        /// and no file is written.
        /// </summary>
        public void OutputExcel() {
            try {
                if (ItemsToPrint.Count == 0) {
                    return;
                }
                // headerDone makes the scorecard sheet and its header appear once, created at the
                // first summary item; with only detail items no scorecard sheet exists.
                var headerDone = false;
                var workbook = new XLWorkbook();
                IXLWorksheet? summarySheet = null;
                var itemNumber = 1;
                // itemNumber is the item's position in the full list, detail and summary alike. It
                // is only used to give pictures unique names.
                foreach(var item in ItemsToPrint) {
                    // Detail items get their own sheet; every other item becomes one row on the
                    // scorecard.
                    if (item.IsDetail) {
                        PrintDetail(item, workbook, itemNumber);
                    } else {
                        if (!headerDone) {
                            summarySheet = workbook.Worksheets.Add("LORVEVEL Scorecard");
                            summarySheet.ShowGridLines = false;
                            PrintMainHeader(summarySheet);
                            headerDone = true;
                        }
                        PrintMain(item, summarySheet, itemNumber);
                    }
                    itemNumber++;
                }
                if (summarySheet != null) {
                    // The border wraps the header at row 6 plus one row per summary item: with
                    // three summary items it spans B6:G9.
                    summarySheet.Range("B6", "G" + (6 + ItemsToPrint.Where(i => !i.IsDetail).ToList().Count()).ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    // unlock all cells
                    foreach (var cell in summarySheet.Cells(false)) {
                        // Cells(false) visits only cells in use, so cells outside the written area
                        // keep Excel's default locked state.
                        cell.Style.Protection.SetLocked(false);
                    }
                    // lock all cells from the list
                    foreach (var lockCell in mainProtCellNames) {
                        // Only the listed symbol, score, history and threshold cells are locked
                        // again, so after Protect the name and category cells stay editable.
                        summarySheet.Cell(lockCell).Style.Protection.SetLocked(true);
                    }
                    // protect the worksheet
                    summarySheet.Protect();
                }
                // The file is written only after every sheet is built; an exception anywhere above
                // leaves no file and is rethrown with its message appended.
                workbook.SaveAs(FileName);
            } catch (Exception ex) {
                throw new Exception("Unable to output Excel file." + "\n" + ex.Message);
            }
        }

        /// <summary>
        /// Lays out the scorecard: column widths, the project, data-date and run-date banners, and
        /// the table header in row 6. It must run before the first PrintMain because it sets
        /// currentRow to 7.
        /// </summary>
        private void PrintMainHeader(IXLWorksheet ws) {
            try {
                ws.Row(1).Height = 16;
                ws.Row(2).Height = 30;
                ws.Row(3).Height = 16;
                ws.Row(4).Height = 16;
                ws.Row(5).Height = 16;
                // Column roles: B holds the grade dot, C the name, D the score, E the
                // score-history picture, F the category and G the threshold picture.
                ws.Column("A").Width = 3;
                ws.Column("B").Width = 4;
                ws.Column("C").Width = 50;
                ws.Column("D").Width = 10;
                ws.Column("E").Width = 35;
                ws.Column("F").Width = 20;
                ws.Column("G").Width = 25;
                // Project Header
                var cell = ws.Cell("B2");
                cell.Value = "Project: " + TheProject.Name;
                cell.Style.Font.FontName = "Century Gothic";
                cell.Style.Font.FontSize = 16d;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
                // Substring(9) skips the nine characters of "Project: ", so only the project name
                // is bold.
                cell.GetRichText().Substring(9).SetBold();
                ws.Range("B2:C2").Merge();
                // Data Date Header
                var dataDateCell = ws.Cell("D2");
                // The data date comes from the snapshot and the run date from the local clock,
                // both through the same format string.
                var dataDate = this.Snapshot.DataDate.ToString(DateFormatString);
                dataDateCell.Value = "Data Date: " + dataDate;
                dataDateCell.Style.Font.FontName = "Century Gothic";
                dataDateCell.Style.Font.FontSize = 14d;
                dataDateCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                dataDateCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
                dataDateCell.Style.Alignment.ShrinkToFit = true;
                // Substring(11) matches the length of "Data Date: "; the run-date line below uses
                // 12 for "Report Run: ".
                dataDateCell.GetRichText().Substring(11).SetBold();
                ws.Range("D2:E2").Merge();
                // Run Date Header
                var runDateCell = ws.Cell("B4");
                runDateCell.Value = "Report Run: " + System.DateTime.Now.ToString(this.DateFormatString);
                runDateCell.Style.Font.FontName = "Century Gothic";
                runDateCell.Style.Font.FontSize = 14d;
                runDateCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                runDateCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
                runDateCell.GetRichText().Substring(12).SetBold();
                runDateCell.Style.Alignment.ShrinkToFit = true;
                ws.Range("B4:C4").Merge();
                // Main table header
                ws.Row(6).Height = 31;
                var range = ws.Range("B6:G6");
                var rangeStyle = range.Style;
                // The same header fill is used for the activity table in DrawMatchedTasks.
                rangeStyle.Fill.BackgroundColor = XLColor.FromArgb(0xD9E1F2);
                rangeStyle.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
                rangeStyle.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                rangeStyle.Font.FontName = "Century Gothic";
                rangeStyle.Font.FontSize = 12;
                rangeStyle.Font.Bold = true;
                ws.Cell("C6").Value = "Name";
                ws.Cell("C6").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Cell("D6").Value = "Score";
                ws.Cell("D6").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell("E6").Value = "Score History";
                ws.Cell("E6").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell("F6").Value = "Category";
                ws.Cell("F6").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Cell("G6").Value = "Threshold";
                ws.Cell("G6").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // Summary rows start directly below the header.
                currentRow = 7;
            } catch (Exception ex) {
                throw new Exception("Error with Excel header.");
            }
        }

        /// <summary>
        /// Writes one scorecard row at currentRow and advances it; itemNumber is passed on to the
        /// picture helpers.
        /// </summary>
        private void PrintMain(OutputItem item, IXLWorksheet ws, int itemNumber) {
            try {
                ws.Row(currentRow).Height = 30;
                var fullRowRange = "B" + currentRow.ToString() + ":G" + currentRow.ToString();
                // The link target is the item name cut to 30 characters, the same cut PrintDetail
                // applies to the sheet name, so the link reaches that item's detail sheet when one
                // was produced.
                if (item.DoLink) {
                    var sheetName = item.Name;
                    if (sheetName.Length > 30) {
                        sheetName = sheetName.Substring(0, 30);
                    }
                    // The sheet name is wrapped in single quotes, which Excel requires for names
                    // containing spaces or other special characters.
                    ws.Cell("C" + currentRow.ToString()).SetHyperlink(new XLHyperlink("'" + sheetName + "'!A1"));
                }
                // Odd rows get the light grey fill and even rows white; the first data row, 7, is
                // grey.
                var altColor = currentRow % 2 == 1 ? 0xF5F5F5 : 0xFFFFFF;
                // Set zebra-striping
                ws.Range(fullRowRange).Style.Fill.BackgroundColor = XLColor.FromArgb(altColor);
                ws.Range(fullRowRange).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                ws.Range(fullRowRange).Style.Font.FontName = "Century Gothic";
                ws.Range(fullRowRange).Style.Font.FontSize = 12d;
                // Score Color box
                var symbolCell = ws.Cell("B" + currentRow.ToString());
                // DrawScoreSymbol also checks for White; this outer check additionally leaves the
                // cell's font and alignment untouched for ungraded items.
                if (item.ScoreColor != XLColor.White) {
                    DrawScoreSymbol(symbolCell, item.ScoreColor);
                }
                // The dot cell is locked even when it stays empty.
                mainProtCellNames.Add("B" + currentRow.ToString());
                // Name
                ws.Cell("C" + currentRow.ToString()).Value = item.Name;
                // Score
                var scoreCell = ws.Cell("D" + currentRow.ToString());
                scoreCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                scoreCell.SetValue(item.Score.ToString());
                mainProtCellNames.Add("D" + currentRow.ToString());
                // Sparkline history
                var historyCell = ws.Cell("E" + currentRow.ToString());
                historyCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // The series is passed with the null-forgiving operator; DrawScoreHistory itself
                // returns without drawing when the series is null or has fewer than two samples.
                DrawScoreHistory(historyCell, ws, item.MetricSeries!, itemNumber);
                mainProtCellNames.Add("E" + currentRow.ToString());
                // Category
                var categoryCell = ws.Cell("F" + currentRow.ToString());
                categoryCell.Style.Alignment.Indent = 1;
                categoryCell.Value = item.Category;
                // Grading scheme
                var thresholdCell = ws.Cell("G" + currentRow.ToString());
                ws.Cell("G" + currentRow.ToString()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // No threshold bar for ungraded items; DrawThreshold still skips drawing for
                // schemes without thresholds or whose top grade is None.
                if (item.ScoreColor != XLColor.White) {
                    DrawThreshold(thresholdCell, ws, item.MetricSeries!, itemNumber, true);
                }
                mainProtCellNames.Add("G" + currentRow.ToString());
                currentRow++;
            } catch (Exception ex) {
                throw new Exception("Error with Excel content - " + ex.Message);
            }
        }

        /// <summary>
        /// Renders the grade as a coloured filled-circle glyph in a symbol font. Font and alignment
        /// are applied even for White, but the glyph and its colour only otherwise, leaving the
        /// cell empty.
        /// </summary>
        private void DrawScoreSymbol(IXLCell cell, XLColor color) {
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Font.FontName = "Segoe UI Symbol";
            cell.Style.Font.FontSize = 18;
            if (!color.Equals(XLColor.White)) {
                cell.Style.Font.FontColor = color;
                cell.Value = "⬤";
            }
        }

        /// <summary>
        /// Draws a series' score history as a small line chart and places it as a PNG over cell.
        /// The bitmap matches the cell: about 7 pixels per column-width unit across and the row
        /// height in points taken as pixels down, so column E at width 35 with a 30-point row gives
        /// 245 by 30.
        /// </summary>
        private void DrawScoreHistory(IXLCell cell, IXLWorksheet ws, EvaluatedMetricSeries series, int itemNumber) {
            if (series == null || series.Samples.Length <= 1) {
                return;
            }

            Point selectedPoint = new Point();
            Color selectedColor = Color.White;
            int dotSize = 8;
            var rowHeight = (int)cell.WorksheetRow().Height;
            var columnWidth = cell.WorksheetColumn().Width * 7d;
            var samples = series.Samples;
            var grading = series.GradingScheme;
            // Values are scaled between the smallest and largest sample. When all samples are
            // equal, domainWidth is set to 1 to avoid dividing by zero and every point is drawn at
            // mid-height instead.
            var minVal = samples.Min(s => s.Calculation.NumericValue);
            var maxVal = samples.Max(s => s.Calculation.NumericValue);
            var isFlat = minVal == maxVal;
            var domainWidth = isFlat ? 1d : maxVal - minVal;
            // Samples are spaced pointWidth apart from a 10-pixel left margin: with 4 samples over
            // 245 pixels pointWidth is 49, giving x = 10, 59, 108 and 157.
            var pointWidth = columnWidth / (series.Samples.Length + 1);
            var margin = 10;

            using (var bitmap = new Bitmap((int)columnWidth, rowHeight)) {
                using (var stream = new MemoryStream()) {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
                        // Three pixels stay free at top and bottom, and since bitmap y grows
                        // downward the largest value sits at y 3. With a 30-pixel row drawHeight
                        // is 24, so the minimum lands at 27 and a flat series at 15.
                        var drawHeight = rowHeight - 6;
                        for (var i = 0; i < samples.Length; i++) {
                            var sample = samples[i];
                            var val = sample.Calculation.NumericValue;
                            var pct = (val - minVal) / domainWidth;
                            var x = (int)(pointWidth * i + margin);
                            var y = Convert.ToInt32(((isFlat) ? 0.5 : 1 - pct) * drawHeight) + 3;
                            var point = new Point(x, y);
                            // Each sample's own grade picks the colour of the line leaving it.
                            var pen = getGradePen(sample.Grade);
                            var prevColorPen = pen;

                            var firstPoint = new Point(x, y);
                            // The sample at SelectedSnapshotIndex gets a dot in its grade colour;
                            // if the index falls outside the samples, selectedColor stays White
                            // and no dot is drawn.
                            if (SelectedSnapshotIndex == i) {
                                selectedColor = pen.Color;
                                selectedPoint = firstPoint;
                            }

                            if (i < samples.Length - 1) {
                                var nextSample = samples[i + 1];
                                var nextVal = nextSample.Calculation.NumericValue;
                                var nextPct = (nextVal - minVal) / domainWidth;
                                var nextX = (int)(pointWidth * (i + 1) + margin);
                                var nextY = Convert.ToInt32(((isFlat) ? 0.5 : 1 - nextPct) * drawHeight) + 3;
                                var nextPen = getGradePen(nextSample.Grade);
                                var secondPoint = new Point(nextX, nextY);
                                // A single straight line is drawn when the value does not change.
                                // Otherwise the line is split where it crosses grading thresholds,
                                // so each piece shows the grade of the values it passes through.
                                if (val == nextVal || (prevColorPen == nextPen)) {
                                    graphics.DrawLine(pen, point, secondPoint);
                                } else {
                                    // Example: thresholds 10 and 20, not inclusive, on a line
                                    // rising from 5 to 25 give crossings at 10 and 20, each
                                    // carrying the colour of the band entered there.
                                    var segments = getLineSegments(val, nextVal, grading);
                                    if (segments.Count == 0) {
                                        graphics.DrawLine(pen, point, secondPoint);
                                    } else {
                                        // Each crossing is located between the current start point
                                        // and the end point and then becomes the new start, with
                                        // val moved to the threshold value, so later crossings
                                        // interpolate over the remaining piece only. The pen then
                                        // switches to the colour of the band just entered.
                                        foreach (var segment in segments) {
                                            var thresholdValue = segment.threshold;
                                            var thresholdPoint = interpolateBetweenPoints(firstPoint, val, secondPoint, nextVal, thresholdValue);
                                            graphics.DrawLine(pen, firstPoint, thresholdPoint);
                                            firstPoint = thresholdPoint;
                                            val = thresholdValue;
                                            pen = new Pen(new SolidBrush(segment.color), 2);
                                        }
                                        // The last piece runs from the final crossing to the next
                                        // sample in the colour of the last band entered.
                                        graphics.DrawLine(pen, firstPoint, secondPoint);
                                    }
                                }
                            }
                            // This fill runs inside the sample loop, so once the selected point is
                            // known the dot is painted again after every later segment and stays
                            // on top of lines drawn after it.
                            if (!selectedColor.Equals(Color.White)) {
                                var paintBrush = new SolidBrush(selectedColor);
                                graphics.FillEllipse(paintBrush, new Rectangle((selectedPoint.X - (dotSize / 2)), (selectedPoint.Y - (dotSize / 2)), dotSize, dotSize));
                            }
                        }
                    }
                    bitmap.Save(stream, ImageFormat.Png);
                    // Picture names come from a fresh GUID's Base64 text with '/', '+' and '='
                    // removed, giving each history chart a distinct name without using itemNumber.
                    var imgName = Regex.Replace(Convert.ToBase64String(Guid.NewGuid().ToByteArray()), "[/+=]", "");
                    // The second MoveTo places the picture 3 pixels below the cell's top-left
                    // corner.
                    ws.AddPicture(stream, XLPictureFormat.Png, imgName).MoveTo(cell).MoveTo(cell, new Point(0, 3));
                }
            }

        }

        /// <summary>
        /// Returns a new 2-pixel pen in the grade's colour. The colours match getColor for the four
        /// listed grades, but every other grade, None included, is grey here, while getColor
        /// returns White for grades it does not list.
        /// </summary>
        private Pen getGradePen(Grade grade) {
            switch (grade) {
                case Grade.Pass:
                    return new Pen(Brushes.Green, 2);
                case Grade.Borderline:
                    return new Pen(Color.FromArgb(0xFC, 0xC4, 0x2A), 2);
                case Grade.Fail:
                    return new Pen(Brushes.Red, 2);
                case Grade.TooGoodToBeTrue:
                    return new Pen(Brushes.Blue, 2);
                default:
                    return new Pen(Brushes.Gray, 2);
            }
        }

        /// <summary>
        /// Lists where a line from firstValue to nextValue crosses grading thresholds, in the order
        /// met, each with the colour of the band entered. It walks the thresholds as an ascending
        /// list in which threshold i's grade covers values below its Value, or up to and including
        /// it when Inclusive, and HighestGrade covers values above the last one. With no thresholds
        /// both branches return an empty list.
        /// </summary>
        private List<(double threshold, Color color)> getLineSegments(double firstValue, double nextValue, GradingScheme gradingScheme) {
            var segments = new List<(double threshold, Color color)>();
            if (nextValue > firstValue) {
                // Moving right
                var firstIndex = 0;
                foreach (var testThreshold in gradingScheme.Thresholds) {
                    if (firstValue < testThreshold.Value ||
                        (firstValue == testThreshold.Value && testThreshold.Inclusive)) {
                        break;
                    }
                    firstIndex += 1;
                }
                // firstValue already lies in the top band, so a rising line crosses nothing.
                if (firstIndex >= gradingScheme.Thresholds.Length) {
                    return segments;
                }
                var prev = gradingScheme.Thresholds[firstIndex];
                // Each time nextValue lies beyond prev's band, the line crosses prev.Value into
                // the next threshold's band. Example: thresholds 10 and 20 (not inclusive), from 5
                // to 25: firstIndex is 0, the loop adds 10 with the second threshold's colour and
                // moves prev to 20.
                for (var testIndex = firstIndex + 1; testIndex < gradingScheme.Thresholds.Length; testIndex++) {
                    var test = gradingScheme.Thresholds[testIndex];
                    if (nextValue < prev.Value ||
                        (nextValue == prev.Value && prev.Inclusive)) {
                        break;
                    }
                    segments.Add((prev.Value, getColor(test.Grade)));
                    prev = test;
                }
                // When the loop reached the last threshold and nextValue is past it, the last
                // crossing enters the HighestGrade band; in the example this adds 20 with
                // HighestGrade's colour. A value exactly on an inclusive threshold stays in that
                // threshold's band and adds nothing.
                if (nextValue >= prev.Value) {
                    if (nextValue != prev.Value || !prev.Inclusive) {
                        segments.Add((prev.Value, getColor(gradingScheme.HighestGrade)));
                    }
                }
            } else if (gradingScheme.Thresholds.Length > 0) {
                // Moving left
                var last = gradingScheme.Thresholds[gradingScheme.Thresholds.Length - 1];
                if (nextValue > last.Value ||
                    (nextValue == last.Value && !last.Inclusive)) {
                    return segments;
                }
                var lastIndex = gradingScheme.Thresholds.Length;
                // This finds how many thresholds from the top hold firstValue in their band. The
                // loop below then walks down from there, adding each crossing with that
                // threshold's grade colour.
                for (var testIndex = gradingScheme.Thresholds.Length - 1; testIndex >= 0; testIndex--) {
                    var test = gradingScheme.Thresholds[testIndex];
                    if (test.Value < firstValue ||
                        (test.Value == firstValue && !test.Inclusive)) {
                        break;
                    }
                    lastIndex -= 1;
                }
                // Example: thresholds 10 and 20 (not inclusive), falling from 25 to 5: the first
                // loop breaks at once, leaving lastIndex at 2, so this loop adds 20 with the
                // second threshold's colour and then 10 with the first threshold's colour.
                for (var testIndex = lastIndex - 1; testIndex >= 0; testIndex--) {
                    var test = gradingScheme.Thresholds[testIndex];
                    if (nextValue > test.Value ||
                        (nextValue == test.Value && !test.Inclusive)) {
                        break;
                    }
                    segments.Add((test.Value, getColor(test.Grade)));
                }
            }
            return segments;
        }

        /// <summary>
        /// Returns the point on the segment from point1 to point2 at the fraction the threshold
        /// lies between the lower and the higher of the two values, measured from point1. Example:
        /// values 5 and 25 with threshold 10 give a point 0.25 of the way along.
        /// </summary>
        private Point interpolateBetweenPoints(Point point1, double firstValue, Point point2, double secondValue, double threshold) {
            double pct;

            var minVal = Math.Min(firstValue, secondValue);
            var maxVal = Math.Max(firstValue, secondValue);
            // When the values are equal, or the threshold sits on the lower value, the point is
            // placed 1% of the way from point1 if firstValue is the lower value, and at 99%
            // otherwise.
            if (minVal == maxVal || threshold == minVal) {
                pct = minVal == firstValue ? 0.01 : 0.99;
            } else {
                pct = (threshold - minVal) / (maxVal - minVal);
            }
            var x = Convert.ToInt32(point1.X + (point2.X - point1.X) * pct);
            var y = Convert.ToInt32(point1.Y + (point2.Y - point1.Y) * pct);

            return new Point(x, y);
        }

        /// <summary>
        /// Maps a grade to its drawing colour for threshold marks, bands and line pieces; grades
        /// not listed fall back to White.
        /// </summary>
        private Color getColor(Grade grade) {
            switch (grade) {
                case Grade.None:
                    return Color.FromArgb(255, 128, 128, 128);
                case Grade.Fail:
                    return Color.Red;
                case Grade.Borderline:
                    return Color.FromArgb(0xFC, 0xC4, 0x2A);
                case Grade.Pass:
                    return Color.Green;
                case Grade.TooGoodToBeTrue:
                    return Color.Blue;
                default:
                    return Color.White;
            }
        }

        /// <summary>
        /// Draws the grading scheme as a bar of coloured bands separated by labelled threshold
        /// marks and places it as a PNG over cell. The scorecard uses a 260-pixel base width and
        /// detail sheets 375, both 45 high.
        /// </summary>
        private void DrawThreshold(IXLCell cell, IXLWorksheet ws, EvaluatedMetricSeries series, int itemNumber, bool isMain) {
            var grading = series.GradingScheme;
            // A scheme whose top grade is None (grey), or one with no thresholds, has no bar to draw.
            if (grading.HighestGrade == Grade.None || grading.Thresholds.Length == 0) {
                return;
            }
            var baseWidth = 260;
            if (!isMain) {
                baseWidth = 375;
            }
            var baseHeight = 45;
            using (var bitmap = new Bitmap(baseWidth, baseHeight)) {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
                    // A throwaway bitmap is used only to read the drawing resolution. Sizes are
                    // scaled by DpiX/144, so at 96 dpi the scorecard bar becomes 173 by 30 pixels
                    // and at 144 dpi it stays 260 by 45.
                    if (graphics.DpiX != 144) {
                        var mult = graphics.DpiX / 144;
                        baseWidth = (int)Math.Round(mult * baseWidth);
                        baseHeight = (int)Math.Round(mult * baseHeight);
                    }
                }
            }
            // Integer division splits the width into one slot per threshold plus one for the top
            // band: 260 pixels and two thresholds give 86 per slot.
            var widthPerThreshold = baseWidth / (grading.Thresholds.Length + 1);
            // minVal is the lower end of the first sample's value range; a threshold at or below
            // it gets its mark and label but no band to its left.
            var minVal = series.Samples.FirstOrDefault().Calculation.NumericValueRange.Item1;
            // Labels are drawn with this pen's grey brush.
            var labelPen = new Pen(Brushes.Gray, 2);
            using (var bitmap = new Bitmap(baseWidth, baseHeight)) {
                using (var stream = new MemoryStream()) {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
                        for (var i = 0; i < grading.Thresholds.Length; i++) {
                            var threshold = grading.Thresholds[i];
                            var isLine = threshold.Value > minVal;
                            var highlightColor = threshold.Grade;
                            var textBlockText = series.Samples.FirstOrDefault().Calculation.FormatNumericValue(threshold.Value);
                            // A trailing ".00%" is shortened, so a label of 50.00% prints as 50%.
                            textBlockText = textBlockText.Replace(".00%", "%");
                            // The mark takes the colour of the grade that owns a value exactly on
                            // the threshold: the threshold's own grade when Inclusive, otherwise
                            // the next threshold's grade, or HighestGrade after the last one.
                            var bottomColor = threshold.Inclusive ? threshold.Grade : (i == (grading.Thresholds.Length - 1) ? grading.HighestGrade : grading.Thresholds[i + 1].Grade);
                            // Threshold i's band spans x = widthPerThreshold·i + 8 to
                            // widthPerThreshold·(i + 1) + 8, with its mark and label at the right
                            // end. With 86-pixel slots the marks sit at 94 and 180 and the top
                            // band starts at 180.
                            var widthVariance = widthPerThreshold * i + 8;
                            var drawLine = new Pen(getColor(bottomColor), 4);
                            // The mark runs from y 25 to the bottom edge, and the label is centred
                            // above it at y 7 in 8-point Titillium.
                            var botPoint = new Point(widthPerThreshold + widthVariance, 25);
                            var labelPoint = new Point(widthPerThreshold + widthVariance, 7);
                            var topPoint = new Point(widthPerThreshold + widthVariance, baseHeight);
                            graphics.DrawLine(drawLine, botPoint, topPoint);
                            var format = new StringFormat();
                            format.Alignment = StringAlignment.Center;
                            graphics.DrawString(textBlockText, new Font("Titillium", 8), labelPen.Brush, labelPoint, format);
                            if (isLine) {
                                var leftPoint = new Point(widthVariance, baseHeight);
                                var rightPoint = new Point(widthPerThreshold + widthVariance, baseHeight);
                                var drawGrade = new Pen(getColor(highlightColor), 8);
                                graphics.DrawLine(drawGrade, leftPoint, rightPoint);
                            }
                        }
                        // The HighestGrade band fills the slot after the last threshold.
                        var leftMostPoint = new Point(widthPerThreshold * grading.Thresholds.Length + 8, baseHeight);
                        var rightMostPoint = new Point(widthPerThreshold * (grading.Thresholds.Length + 1) + 8, baseHeight);
                        var drawHighestGrade = new Pen(getColor(grading.HighestGrade), 8);
                        graphics.DrawLine(drawHighestGrade, leftMostPoint, rightMostPoint);
                    }
                    bitmap.Save(stream, ImageFormat.Png);
                    // Picture names use itemNumber, so each item's threshold picture gets its own
                    // name.
                    ws.AddPicture(stream, XLPictureFormat.Png, "thold" + itemNumber.ToString()).MoveTo(cell);
                }
            }
        }

        /// <summary>
        /// Fills a rectangle widthPerRange wide and 30 high at x = widthPerRange·i + 10, y 40, in
        /// the grade colour; grades other than Pass, Fail and TooGoodToBeTrue fall to the amber
        /// used for Borderline.
        /// </summary>
        private void DrawDash(Graphics gr, int widthPerRange, int i, Grade dashGrade) {
            var loc = widthPerRange * i + 10;
            var alert = new Point(loc, 40);
            var dimension = new Size(widthPerRange, 30);

            var orange = Color.FromArgb(0xFC, 0xC4, 0x2A);
            var fill = dashGrade switch {
                Grade.Pass => Color.Green,
                Grade.Fail => Color.Red,
                Grade.TooGoodToBeTrue => Color.Blue,
                _ => orange,
            };
            gr.FillRectangle(new SolidBrush(fill), new Rectangle((alert.X), alert.Y, dimension.Width, dimension.Height));
        }

        /// <summary>
        /// Adds one protected sheet for a detail item: header lines in rows 2 to 5, optional
        /// coaching text at row 6, then a matched-activity table or a no-match message, with the
        /// score-history and threshold pictures in column B beside the table.
        /// </summary>
        private void PrintDetail(OutputItem item, XLWorkbook workbook, int itemNumber) {
            try {
                // Names are cut to 30 characters, the same cut PrintMain applies to its link
                // target. ClosedXML refuses a duplicate sheet name, so two items agreeing in their
                // first 30 characters raise an error that the catch below rethrows.
                var sheetName = item.Name;
                if (sheetName.Length > 30) {
                    sheetName = sheetName.Substring(0, 30);
                }
                var ws = workbook.Worksheets.Add(sheetName);
                ws.ShowGridLines = false;
                ws.Row(1).Height = 16;
                ws.Row(2).Height = 16;
                ws.Row(3).Height = 16;
                ws.Row(4).Height = 16;
                ws.Row(5).Height = 16;
                var rowCounter = 6;

                // Coach holds a file path; an empty string skips the coaching row entirely.
                if (item.Coach.Length > 0) {
                    // Coach header
                    var coachCell = ws.Cell("B" + rowCounter.ToString());
                    // The same text is also written to a single wide, unmerged cell in column N,
                    // hidden afterwards, so the row has an unmerged copy of the text to take its
                    // height from.
                    var hiddenCoachCell = ws.Cell("N" + rowCounter.ToString());
                    ws.Column("N").Width = 135;
                    hiddenCoachCell.Style.Alignment.WrapText = true;
                    hiddenCoachCell.Style.Font.FontSize++; // need to manually bump as WPF seems to always increase text by 1
                    renderMarkdown(readCoach(item.Coach), hiddenCoachCell);
                    ws.Row(rowCounter).AdjustToContents();
                    ws.Row(rowCounter).ClearHeight();
                    // Without activities the coaching text spreads across B to M; with a table it
                    // stays in B to F.
                    var stopRange = item.Rows.Length == 0 ? "M" : "F";
                    ws.Range("B" + rowCounter.ToString() + ":" + stopRange + rowCounter.ToString()).Row(1).Merge();
                    coachCell.Style.Alignment.WrapText = true;
                    coachCell.Style.Font.FontName = "Calibri";
                    coachCell.Style.Font.FontSize = 12;
                    coachCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    coachCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                    coachCell.Style.Fill.BackgroundColor = XLColor.FromArgb(0xFFF1FF);
                    renderMarkdown(readCoach(item.Coach), coachCell);
                    ws.Column("N").Hide();
                    rowCounter++;
                }

                // One spare row follows the coaching text: with coaching the table header lands on
                // row 8, without it on row 7.
                rowCounter++;
                ws.Row(rowCounter).Height = 16;
                var lockedCellNames = new List<string>();
                ws.Column("A").Width = 3;
                ws.Column("B").Width = 35;
                if (item.Rows.Length > 0) {
                    // DrawMatchedTasks writes the header at rowCounter and the activities below
                    // it, setting the row heights that DrawScoreHistory reads further down.
                    DrawMatchedTasks(ws, item.Rows, item.Columns, rowCounter);
                } else {
                    ws.Cell("D" + rowCounter.ToString()).Value = "No matching activities for this metric.";
                }

                // Project
                var cell = ws.Cell("B2");
                cell.Value = "Project: " + TheProject.Name;
                cell.Style.Font.FontName = "Century Gothic";
                cell.Style.Font.FontSize = 12d;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
                cell.GetRichText().Substring(9).SetBold();
                // The back link targets the sheet name OutputExcel gives the scorecard.
                var backCell = ws.Cell("C2");
                backCell.Value = "Back to LORVEVEL Scorecard";
                backCell.SetHyperlink(new XLHyperlink("'LORVEVEL Scorecard'!A1"));
                var alterRange = ws.Range("C2:E2");
                alterRange.Merge();
                // Data Date
                var dataDateCell = ws.Cell("B3");
                dataDateCell.Value = "Data Date: " + this.Snapshot.DataDate.ToString(this.DateFormatString);
                dataDateCell.Style.Font.FontName = "Century Gothic";
                dataDateCell.Style.Font.FontSize = 12d;
                dataDateCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                dataDateCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
                dataDateCell.GetRichText().Substring(11).SetBold();
                // Run Date
                var runDateCell = ws.Cell("C3");
                runDateCell.Value = "Report Run: " + System.DateTime.Now.ToString(this.DateFormatString);
                runDateCell.Style.Font.FontName = "Century Gothic";
                runDateCell.Style.Font.FontSize = 12d;
                runDateCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                runDateCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
                runDateCell.GetRichText().Substring(12).SetBold();
                // The run-date merge is widened to C3:F3 when there is no table.
                if (item.Rows.Length > 0) {
                    alterRange = ws.Range("C3:D3");
                } else {
                    alterRange = ws.Range("C3:F3");
                }
                alterRange.Merge();
                // Metric Name
                var nameCell = ws.Cell("B5");
                // DrawScoreSymbol leaves either the dot glyph or nothing in B5, and the name and
                // score are appended to that, giving for example "⬤ Metric: 85%", or, for White, a
                // value starting with a space.
                DrawScoreSymbol(nameCell, item.ScoreColor);
                nameCell.Value = nameCell.Value + " " + item.Name;
                nameCell.Value = nameCell.Value + ": " + item.Score;
                nameCell.Style.Font.FontName = "Century Gothic";
                nameCell.Style.Font.FontSize = 14d;
                nameCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                nameCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
                nameCell.Style.Font.Bold = true;
                lockedCellNames.Add("B5");
                // Score History header
                var historyHeaderCell = ws.Cell("B" + rowCounter.ToString());
                historyHeaderCell.Value = "Score History";
                historyHeaderCell.Style.Font.FontName = "Century Gothic";
                historyHeaderCell.Style.Font.FontSize = 12d;
                historyHeaderCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                historyHeaderCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                // Sparkline history
                var historyCell = ws.Cell("B" + (rowCounter + 1).ToString());
                // The chart's bitmap height comes from row rowCounter + 1, which is the table's
                // first activity row when there are activities, so it must be drawn after
                // DrawMatchedTasks has set that row to 30.
                DrawScoreHistory(historyCell, ws, item.MetricSeries!, itemNumber);
                lockedCellNames.Add("B" + (rowCounter + 1).ToString());
                // Sparkline Graphic
                ws.Range("B" + rowCounter.ToString(), "B" + (rowCounter + 2).ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                if (!item.ScoreColor.Equals(XLColor.White)) {
                    // Grading scheme graphic
                    var thresholdHeaderCell = ws.Cell("B" + (rowCounter + 4).ToString());
                    thresholdHeaderCell.Value = "Threshold";
                    thresholdHeaderCell.Style.Font.FontName = "Century Gothic";
                    thresholdHeaderCell.Style.Font.FontSize = 12d;
                    thresholdHeaderCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    thresholdHeaderCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    var thresholdCell = ws.Cell("B" + (rowCounter + 5).ToString());
                    DrawThreshold(thresholdCell, ws, item.MetricSeries!, itemNumber, false);
                    lockedCellNames.Add("B" + (rowCounter + 5).ToString());
                    ws.Range("B" + (rowCounter + 4).ToString(), "B" + (rowCounter + 6).ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                }
                // unlock all cells
                foreach (var unlockCell in ws.Cells(false)) {
                    unlockCell.Style.Protection.SetLocked(false);
                }
                // lock from list
                foreach (var lockCell in lockedCellNames) {
                    // Only B5 and the two picture cells end up locked, so the table and header
                    // lines stay editable after Protect.
                    ws.Cell(lockCell).Style.Protection.SetLocked(true);
                }
                ws.Protect();
            } catch (Exception ex) {
                throw new Exception("Error with Excel detail content - " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the coaching text from the file named by replacing ".html" with ".txt" in the
        /// given path. A missing file yields an empty string, which renderMarkdown ignores.
        /// </summary>
        private string readCoach(string filepath) {
            var mdPath = filepath.Replace(".html", ".txt");
            if (File.Exists(mdPath)) {
                return File.ReadAllText(mdPath);
            }
            return "";
        }

        /// <summary>
        /// Adds text to a cell's rich text, turning **bold** and *italic* spans into formatted
        /// runs. CRLF pairs become spaces, so the text forms one paragraph, and &amp;quot; entities
        /// become double quotes.
        /// </summary>
        private static void renderMarkdown(string markdown, IXLCell cell) {
            try {
                markdown = markdown.Replace("&quot;", "\"");
                markdown = markdown.Replace("\r\n", " ");

                if (markdown.Length == 0) {
                    return;
                }

                // Example: "a **b** c *d*" adds "a " plain, "b" bold, " c " plain and "d" italic,
                // then an empty tail.
                int startPos = 0;
                int endIndex = 0;
                var index = markdown.IndexOf('*', startPos);
                while (index >= 0) {
                    cell.GetRichText().AddText(markdown.Substring(startPos, index - startPos));
                    // A marker with no closing "*", such as a "* " bullet, is kept as plain text
                    // with the rest of the line.
                    if (index + 1 < markdown.Length && markdown[index + 1] == '*') {
                        // The bold span ends at the next single '*', and the following character
                        // is skipped as its partner, so the closing marker is taken to be "**".
                        endIndex = markdown.IndexOf('*', index + 2);
                        if (endIndex < 0) { startPos = index; break; }
                        cell.GetRichText().AddText(markdown.Substring(index + 2, endIndex - (index + 2))).SetBold();
                        startPos = endIndex + 2;
                        index = markdown.IndexOf('*', startPos);
                    } else {
                        endIndex = markdown.IndexOf('*', index + 1);
                        if (endIndex < 0) { startPos = index; break; }
                        cell.GetRichText().AddText(markdown.Substring(index + 1, endIndex - (index + 1))).SetItalic();
                        startPos = endIndex + 1;
                        index = markdown.IndexOf('*', startPos);
                    }
                }
                // Whatever follows the last closed span, or starts at an unclosed marker, is added
                // as plain text.
                cell.GetRichText().AddText(markdown.Substring(startPos));
            } catch (Exception ex) {
                throw new Exception("Unable to output coach content.\n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes the activity table at startrow: fixed columns D to F for name, ID and type, then
        /// one column per entry in columns starting at G. It moves currentRow to startrow + 1 and
        /// leaves it one past the last activity row.
        /// </summary>
        private void DrawMatchedTasks(IXLWorksheet detailws, ImmutableArray<OutputDetailRow> rows, ImmutableArray<Column> columns, int startrow) {
            currentRow = startrow + 1;
            // draw Table header
            detailws.Row(startrow).Height = 31;
            // The last column is number 6 + columns.Length: three extra columns occupy G, H and I,
            // so colString is "I"; with none it is "F".
            var colString = GetColumnLetter(6 + columns.Length);
            var range = detailws.Range("D" + startrow.ToString() + ":" + colString + startrow.ToString());
            var rangeStyle = range.Style;
            rangeStyle.Fill.BackgroundColor = XLColor.FromArgb(0xD9E1F2);
            rangeStyle.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
            rangeStyle.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            rangeStyle.Font.FontName = "Century Gothic";
            rangeStyle.Font.FontSize = 12;
            rangeStyle.Font.Bold = true;
            detailws.Column("C").Width = 4;
            detailws.Column("D").Width = 50;
            detailws.Column("E").Width = 20;
            detailws.Column("F").Width = 20;
            var colCounter = 7;

            detailws.Cell("D" + startrow.ToString()).Value = "Activity Name";
            detailws.Cell("D" + startrow.ToString()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            detailws.Cell("E" + startrow.ToString()).Value = "Activity ID";
            detailws.Cell("E" + startrow.ToString()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            detailws.Cell("F" + startrow.ToString()).Value = "Activity Type";
            detailws.Cell("F" + startrow.ToString()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            var currColumn = "";
            var colWidth = 30;
            var wrapText = false;
            var colAlignment = XLAlignmentHorizontalValues.Left;
            foreach (var column in columns) {
                currColumn = this.GetColumnLetter(colCounter);
                (colWidth, colAlignment, wrapText) = GetColumnWidthAndAlignment(column);
                detailws.Column(currColumn).Width = colWidth;
                detailws.Cell(currColumn + startrow.ToString()).Value = GetDescriptionFromEnum(column);
                detailws.Cell(currColumn + startrow.ToString()).Style.Alignment.Horizontal = colAlignment;
                colCounter++;
            }
            // Print out table data
            foreach (var row in rows) {
                detailws.Row(currentRow).Height = 30;
                var rowDetailstring = "D" + currentRow.ToString() + ":" + colString + currentRow.ToString();
                // Striping follows the absolute row number, as on the scorecard.
                var rowDetailfillColor = this.currentRow % 2 == 1 ? 0xF5F5F5 : 0xFFFFFF;
                detailws.Range(rowDetailstring).Style.Fill.BackgroundColor = XLColor.FromArgb(rowDetailfillColor);
                detailws.Range(rowDetailstring).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                detailws.Range(rowDetailstring).Style.Font.FontName = "Century Gothic";
                detailws.Range(rowDetailstring).Style.Font.FontSize = 12;
                detailws.Cell("D" + currentRow.ToString()).Value = row.ActivityName;
                detailws.Cell("E" + currentRow.ToString()).SetValue(row.ActivityId);
                detailws.Cell("F" + currentRow.ToString()).SetValue(row.ActivityType);
                colCounter = 7;
                foreach (var column in columns) {
                    currColumn = GetColumnLetter(colCounter);
                    (colWidth, colAlignment, wrapText) = GetColumnWidthAndAlignment(column);
                    var cell = detailws.Cell(currColumn + currentRow.ToString());
                    try {
                        // Text longer than Excel's 32,767-character cell limit makes SetValue
                        // throw; such text is cut to 32,760 characters plus "...". Any other
                        // failure leaves the cell empty.
                        cell.SetValue(GetRowValue(row, column));
                    } catch (Exception ex) {
                        if (GetRowValue(row, column).Length > 32767) {
                            cell.Value = GetRowValue(row, column).Substring(0, 32760) + "...";
                        }
                    }
                    cell.Style.Alignment.Horizontal = colAlignment;
                    cell.Style.Alignment.WrapText = wrapText;
                    // Rows holding wrapped text are fitted to their content and then have their
                    // fixed height cleared, replacing the 30-point height set above.
                    if (wrapText == true) {
                        detailws.Row(currentRow).AdjustToContents();
                        detailws.Row(currentRow).ClearHeight();
                    }
                    colCounter++;
                }
                this.currentRow++;
            }
            // The outline covers the header and all activity rows, from D to the last extra
            // column.
            detailws.Range("D" + startrow.ToString(), colString + (this.currentRow - 1).ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            colCounter = 7;
            foreach (var column in columns) {
                currColumn = this.GetColumnLetter(colCounter);
                (colWidth, colAlignment, wrapText) = GetColumnWidthAndAlignment(column);
                // Only wrapping columns are fitted to their content after all rows are written;
                // the others keep the width from GetColumnWidthAndAlignment.
                if (wrapText) {
                    detailws.Column(currColumn).AdjustToContents();
                }
                colCounter++;
            }
        }

        /// <summary>
        /// Turns an activity type's enum name into spaced words through SplitCamelCaseString.
        /// </summary>
        private string ReturnActivityTypeString(ActivityType activityType) {
            return this.SplitCamelCaseString(activityType.ToString());
        }

        /// <summary>
        /// Returns the text of the enum value's Description attribute, or the plain value name when
        /// it has none; the table uses it for header captions.
        /// </summary>
        private static string GetDescriptionFromEnum(Enum value) {
            DescriptionAttribute[] attributes = (DescriptionAttribute[])value
    .GetType()
    .GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }

        /// <summary>
        /// Puts a space before every capital letter and trims the leading one: "StartMilestone"
        /// becomes "Start Milestone", while a run of capitals such as "WBS" becomes "W B S".
        /// </summary>
        public string SplitCamelCaseString(string input) {
            return Regex.Replace(input, @"([A-Z])", " $1", RegexOptions.Compiled).Trim();
        }

        /// <summary>
        /// Converts a 1-based column number into letters for 1 to 702 (A to ZZ). Examples: 7 gives
        /// "G"; 27 gives "AA", since (27 − 1) / 26 − 1 = 0 and (27 − 1) % 26 = 0; 28 gives "AB".
        /// Numbers outside that range index past ALPHA and throw.
        /// </summary>
        private string GetColumnLetter(int num) {
            string result = "";

            if (num > ALPHA.Length) {
                result += ALPHA[(num - 1) / ALPHA.Length - 1];
            }

            result += ALPHA[(num - 1) % ALPHA.Length];

            return result;
        }

        /// <summary>
        /// Fixed layout per column: date and duration columns are right-aligned and unwrapped,
        /// relationship lists get a 90-wide wrapped column, constraint and WBS a 35-wide wrapped
        /// one, and any other column is 30 wide, left-aligned and unwrapped.
        /// </summary>
        private (int width, XLAlignmentHorizontalValues align, bool wrap) GetColumnWidthAndAlignment(Column column) {
            switch (column) {
                case Column.BaselinePlannedFinish:
                    return (28, XLAlignmentHorizontalValues.Right, false);
                case Column.ActualFinish:
                case Column.ActualStart:
                case Column.OriginalDuration:
                case Column.PlannedFinish:
                case Column.CalculatedFieldsStart:
                case Column.CalculatedFieldsFinish:
                case Column.CalculatedFieldsTotalFloat:
                case Column.BaselinePlannedStart:
                case Column.PreviousActualStart:
                case Column.PreviousActualFinish:
                case Column.PreviousRemainingDuration:
                    return (25, XLAlignmentHorizontalValues.Right, false);
                case Column.RemainingDuration:
                    return (22, XLAlignmentHorizontalValues.Right, false);
                case Column.Successors:
                case Column.Predecessors:
                case Column.PredecessorActivityType:
                case Column.PredecessorActualFinish:
                case Column.SuccessorActualFinish:
                case Column.SuccessorActualStart:
                case Column.SuccessorCalculatedFieldsStart:
                case Column.SuccessorCalculatedFieldsFinish:
                case Column.SuccessorActivityType:
                    return (90, XLAlignmentHorizontalValues.Left, true);
                case Column.ActivityConstraint:
                case Column.WBS:
                    return (35, XLAlignmentHorizontalValues.Left, true);

                default:
                    return (30, XLAlignmentHorizontalValues.Left, false);
            }
        }

        /// <summary>
        /// Returns the display text for one cell of an activity row. Dates equal to
        /// DateTime.MinValue print as an empty string and others use DateFormatString; duration and
        /// float values already arrive as text. Relationship fields go through
        /// convertMessageToActivityValues with a caption for the value, and unlisted columns give
        /// an empty string.
        /// </summary>
        private string GetRowValue(OutputDetailRow row, Column column) {
            switch (column) {
                case Column.ActualStart:
                    return row.ActualStart != DateTime.MinValue ? row.ActualStart.ToString(DateFormatString) : string.Empty;
                case Column.ActualFinish:
                    return row.ActualFinish != DateTime.MinValue ? row.ActualFinish.ToString(DateFormatString) : string.Empty;
                case Column.PlannedFinish:
                    return row.PlannedFinish != DateTime.MinValue ? row.PlannedFinish.ToString(DateFormatString) : string.Empty;
                case Column.CalculatedFieldsFinish:
                    return row.CalculatedFieldsFinish != DateTime.MinValue ? row.CalculatedFieldsFinish.ToString(DateFormatString) : string.Empty;
                case Column.CalculatedFieldsStart:
                    return row.CalculatedFieldsStart != DateTime.MinValue ? row.CalculatedFieldsStart.ToString(DateFormatString) : string.Empty;
                case Column.BaselinePlannedFinish:
                    return row.BaselinePlannedFinish != DateTime.MinValue ? row.BaselinePlannedFinish.ToString(DateFormatString) : string.Empty;
                case Column.BaselinePlannedStart:
                    return row.BaselinePlannedStart != DateTime.MinValue ? row.BaselinePlannedStart.ToString(DateFormatString) : string.Empty;
                case Column.PreviousActualFinish:
                    return row.PreviousActualFinish != DateTime.MinValue ? row.PreviousActualFinish.ToString(DateFormatString) : string.Empty;
                case Column.PreviousActualStart:
                    return row.PreviousActualStart != DateTime.MinValue ? row.PreviousActualStart.ToString(DateFormatString) : string.Empty;

                case Column.OriginalDuration:
                    return row.OriginalDuration;
                case Column.RemainingDuration:
                    return row.RemainingDuration;
                case Column.CalculatedFieldsTotalFloat:
                    return row.CalculatedFieldsTotalFloat;
                case Column.PreviousRemainingDuration:
                    return row.PreviousRemainingDuration;
                case Column.PreviousOriginalDuration:
                    return row.PreviousOriginalDuration;

                case Column.Predecessors:
                    return convertMessageToActivityValues(row.Predecessors, "Predecessor Relationship");
                case Column.PredecessorActivityType:
                    return convertMessageToActivityValues(row.PredecessorActivityType, "Predecessor Activity Type");
                case Column.PredecessorActualFinish:
                    return convertMessageToActivityValues(row.PredecessorActualFinish, "Predecessor Actual Finish");
                case Column.Successors:
                    return convertMessageToActivityValues(row.Successors, "Successor Relationship");
                case Column.PreviousPredecessors:
                    return convertMessageToActivityValues(row.PreviousPredecessors, "Predecessor Relationship");
                case Column.PreviousSuccessors:
                    return convertMessageToActivityValues(row.PreviousSuccessors, "Successor Relationship");
                case Column.SuccessorActualFinish:
                    return convertMessageToActivityValues(row.SuccessorActualFinish, "Successor Actual Finish");
                case Column.SuccessorActualStart:
                    return convertMessageToActivityValues(row.SuccessorActualStart, "Successor Actual Start");
                case Column.SuccessorCalculatedFieldsStart:
                    return convertMessageToActivityValues(row.SuccessorCalculatedFieldsStart, "Successor Start");
                case Column.SuccessorCalculatedFieldsFinish:
                    return convertMessageToActivityValues(row.SuccessorCalculatedFieldsFinish, "Successor Finish");
                case Column.SuccessorActivityType:
                    return convertMessageToActivityValues(row.SuccessorActivityType, "Successor Activity Type");

                case Column.ActivityConstraint:
                    return row.ActivityConstraint;
                case Column.WBS:
                    return row.WBS;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Turns "**||**"-separated CODE:…NAME:…VALUE:…TITLE:… entries into "Activity ID:
        /// &lt;code&gt;, &lt;title&gt;: &lt;value&gt;" parts joined by "; ", where title is the
        /// caption passed in rather than the entry's TITLE text.
        /// </summary>
        public static string convertMessageToActivityValues(string message, string title) {
            var messages = new List<String>();
            foreach (var entry in message.Split("**||**").ToList()) {
                // Each (.*) group is greedy, so an entry containing a marker word twice is split
                // at its last occurrence.
                var rx = new Regex("^CODE:(.*)NAME:(.*)VALUE:(.*)TITLE:(.*)");
                var match = rx.Match(entry.Trim());
                if (match.Groups.Count == 4) {
                    messages.Add("Activity ID: " + match.Groups[1].Value + ", " + title + ": --");
                } else if (match.Groups.Count == 5) {

                    // The VALUE text is trimmed and shown as "--" when it is N/A. Example:
                    // "CODE:A100NAME:DigVALUE:FSTITLE:x" with title "Successor Relationship" gives
                    // "Activity ID: A100, Successor Relationship: FS".
                    messages.Add("Activity ID: " + match.Groups[1].Value + ", " + title + ": " + (match.Groups[3].Value.Trim() == "N/A" ? "--" : match.Groups[3].Value.Trim()));
                } else {
                    return entry.Trim();
                }
            }
            return string.Join("; ", messages);
        }
    }
}
