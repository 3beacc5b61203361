/*
 * Checks that GradingSchemeService gives every registered metric a default grading scheme, that a
 * scheme set through the service is stored in the settings database and read back by a new
 * service, and that deleting the scheme restores the default.
 */
using LORVEVEL.Core;
using LORVEVEL.Metrics;
using LORVEVEL.Services;

namespace LORVEVEL.Tests;

[Collection("Services")]
public class GradingSchemeServiceTests : SettingsDatabaseTest
{
    /// <summary>
    /// Flattens a scheme into comparable tuples and ends with the highest grade under a NaN value,
    /// which still compares equal because double.Equals treats NaN as equal to NaN.
    /// </summary>
    private static (double, bool, Grade)[] describe(GradingScheme scheme) =>
        scheme.Thresholds.Select(t => (t.Value, t.Inclusive, t.Grade)).Append((double.NaN, false, scheme.HighestGrade)).ToArray();

    [Fact]
    public async Task LoadSchemeGivesEveryMetricItsDefaultUntilASavedSchemeOverridesIt()
    {
        var persistence = new PersistenceService(DbPath);
        var service = new GradingSchemeService(persistence);
        await service.LoadScheme();

        // Every registered metric has a scheme, so every one of them is scored.
        var metrics = new DataProcurer(service, "timing.txt", persistence, System.Text.Encoding.UTF8).GetMetricDictionary();
        // Both sides are sorted, so the check covers membership only: each metric in the
        // procurer's dictionary has exactly one scheme.
        Assert.Equal(metrics.Keys.Order(), service.GetAllGradingSchemes().Select(s => s.Item1).Order());
        foreach (var id in new[] { MetricIds.FractionalDurations, MetricIds.RatioOfDetailToMilestones, MetricIds.TotalAllActivityCount, MetricIds.TotalRemainingActivityCount })
            Assert.Equal(describe(GradingScheme.NoGrade()), describe(service.GetGradingScheme(id)!));
        var logicDefault = describe(service.GetGradingScheme(MetricIds.Logic)!);
        Assert.Equal(describe(GradingScheme.TwoGradeDecreasing(0.05, true)), logicDefault);

        var custom = GradingScheme.TwoGradeIncreasing(0.5, false);
        service.SetGradingScheme(MetricIds.Logic, custom);
        // A new service over a new PersistenceService shows that SetGradingScheme wrote the scheme
        // to the database file, not only to memory.
        var reloaded = new GradingSchemeService(new PersistenceService(DbPath));
        await reloaded.LoadScheme();
        Assert.True(reloaded.IsGradingSchemeModified(MetricIds.Logic));
        Assert.Equal(describe(custom), describe(reloaded.GetGradingScheme(MetricIds.Logic)!));

        // After the delete, the modified flag clears and the Logic default returns unchanged.
        reloaded.DeleteGradingScheme(MetricIds.Logic);
        Assert.False(reloaded.IsGradingSchemeModified(MetricIds.Logic));
        Assert.Equal(logicDefault, describe(reloaded.GetGradingScheme(MetricIds.Logic)!));
    }
}
