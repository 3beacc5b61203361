/*
 * Writes an Excel scorecard from hand-built output items and reads the workbook back with
 * ClosedXML to check its cells and pictures. The series helper grades each value with the given
 * scheme, so the colours follow the thresholds. In the item list, the first two entries fill the
 * main scorecard rows; the last two drive per-metric sheets: one with a detail row, one with a
 * coach page. A sparkline pixel is then sampled to check that the line colour follows the grade
 * band it crosses.
 */
using System.Collections.Immutable;
using System.Drawing;
using ClosedXML.Excel;
using LORVEVEL.Core;
using LORVEVEL.Services;
using static LORVEVEL.Services.OutputService;

namespace LORVEVEL.Tests;

[Collection("Services")]
public class OutputServiceTests : SettingsDatabaseTest
{
    /// <summary>
    /// Each value becomes an activity-percentage sample with no matched activities, graded by the
    /// scheme itself.
    /// </summary>
    private static EvaluatedMetricSeries series(GradingScheme scheme, params double[] values) =>
        new(new Metrics.Logic(), values.Select(v => new EvaluatedMetricSeries.Sample(
            new ActivityPercentageCalculation(v, ImmutableArray<int>.Empty, 0), scheme.Grade(v), [])).ToImmutableArray(), scheme);

    [Fact]
    public void OutputExcelWritesTheScorecardAndADetailSheet()
    {
        // A graded series that crosses its threshold, as ScorecardBuilder hands it on.
        var logic = series(GradingScheme.ThreeGradeDecreasing(0.05, true, 0.1, true), 0.02, 0.125, 0.07);
        Column[] columns = [Column.OriginalDuration, Column.Predecessors, Column.PreviousPredecessors];
        // The predecessor field packs two entries split by "**||**"; the detail sheet joins them
        // with "; " and shows the N/A value as "--", as the H8 check expects.
        var row = new OutputDetailRow("Design", "A1000", "Task Dependent", DateTime.MinValue, DateTime.MinValue,
            "CODE:A0900NAME:StartVALUE:FSTITLE:Predecessor Relationship**||**CODE:A0910NAME:PermitVALUE:N/ATITLE:Predecessor Relationship",
            "", "", "2d", DateTime.MinValue, "2d", "1.1", DateTime.MinValue, DateTime.MinValue, "0d", DateTime.MinValue, DateTime.MinValue,
            "", "", "", "", "", "", "", DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, "", "", "CODE:A0900NAME:StartVALUE:SSTITLE:Predecessor Relationship", "", []);
        List<OutputItem> items =
        [
            new(false, true, new SolidBrush(Color.Red), "Logic", "7.00%", logic, "DCMA", [.. columns], [], ""),
            new(false, true, new SolidBrush(Color.White), "Total Activity Count", "2", series(GradingScheme.NoGrade(), 2, 2, 2), "Belrovel", [], [], ""),
            new(true, false, new SolidBrush(Color.Red), "Logic", "7.00%", logic, "DCMA", [.. columns], [row], ""),
            new(true, false, new SolidBrush(Color.White), "Total Activity Count", "2", series(GradingScheme.NoGrade(), 2, 2, 2), "Belrovel", [], [],
                Path.Combine(Folder, "TotalActivityCount.html")),
        ];
        // The coach page is read from the .txt next to it; a bullet's "*" has no closing marker.
        File.WriteAllText(Path.Combine(Folder, "TotalActivityCount.txt"), "Counts **every** activity.\r\n* Milestones too");
        var project = new Project("Tower", [Categories.DCMA], [], 1);
        var snapshot = new Snapshot(new DateTime(2024, 3, 31), "tower.xer", "Tower", "T1", 1, null!, false);
        var output = new OutputService("LORVEVEL", OutputType.Excel, project, snapshot, items, 2, "yyyy-MM-dd") { FileName = Path.Combine(Folder, "scorecard.xlsx") };

        // The workbook is written to the FileName set on the service, inside the test's temporary
        // folder, so Dispose removes it.
        output.OutputExcel();

        using var workbook = new XLWorkbook(output.FileName);
        var main = workbook.Worksheet("LORVEVEL Scorecard");
        Assert.Equal("Project: Tower", main.Cell("B2").GetString());
        Assert.Equal("Data Date: 2024-03-31", main.Cell("D2").GetString());
        // The first two items fill rows 7 and 8 in the order given, with name, value and category
        // in columns C, D and F.
        Assert.Equal(["Logic", "7.00%", "DCMA"], new[] { "C7", "D7", "F7" }.Select(c => main.Cell(c).GetString()));
        Assert.Equal(["Total Activity Count", "2", "Belrovel"], new[] { "C8", "D8", "F8" }.Select(c => main.Cell(c).GetString()));
        // Sparklines for both rows, a threshold bar only for the graded one.
        Assert.Equal(3, main.Pictures.Count);
        // Logic falls from 0.125 (top) to 0.07, into Borderline at 0.1: three quarters along, the line is yellow.
        using (var sparkline = new Bitmap(main.Pictures.First().ImageStream))
        {
            // The test assumes a 3-pixel margin above and below the plotted area, so 6 pixels come
            // off the height and 3 are added back to y.
            double width = sparkline.Width, height = sparkline.Height - 6;
            // Values run from 0.02 to 0.125, a range of 0.105. The point three quarters along the
            // segment from 0.125 to 0.07 has the value 0.125 - 0.75 × 0.055 ≈ 0.084, which sits
            // 0.75 × (1 - 0.05/0.105) ≈ 0.39 of the height below the top. That value falls between
            // 0.05 and 0.1, which is Borderline.
            var (x, y) = ((int)(width / 4 + 10 + 0.75 * width / 4), (int)(3 + 0.75 * (1 - 0.05 / 0.105) * height));
            // Searching a 5 by 5 block around the point allows for rounding and anti-aliasing in
            // the drawn line.
            Assert.Contains(Color.FromArgb(0xFC, 0xC4, 0x2A).ToArgb(),
                from dx in Enumerable.Range(-2, 5) from dy in Enumerable.Range(-2, 5) select sparkline.GetPixel(x + dx, y + dy).ToArgb());
        }

        var detail = workbook.Worksheet("Logic");
        Assert.Equal("⬤ Logic: 7.00%", detail.Cell("B5").GetString());
        // The header row starts with the fixed name, ID and type columns, followed by the item's
        // selected columns in the order of the columns array.
        Assert.Equal(["Activity Name", "Activity ID", "Activity Type", "Original Duration", "Predecessors", "Previous Predecessors"], new[] { "D7", "E7", "F7", "G7", "H7", "I7" }.Select(c => detail.Cell(c).GetString()));
        Assert.Equal(["Design", "A1000", "Task Dependent", "2d", "Activity ID: A0900, Predecessor Relationship: FS; Activity ID: A0910, Predecessor Relationship: --",
                "Activity ID: A0900, Predecessor Relationship: SS"],
            new[] { "D8", "E8", "F8", "G8", "H8", "I8" }.Select(c => detail.Cell(c).GetString()));
        Assert.Equal(2, detail.Pictures.Count);
        Assert.Equal("Counts every activity. * Milestones too", workbook.Worksheet("Total Activity Count").Cell("B6").GetString());
    }
}
