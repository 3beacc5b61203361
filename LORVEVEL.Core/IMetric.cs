/*
 * Contract for a metric: its identity, categories and required columns, plus Calculate over the
 * current input, optional previous and baseline inputs, and settings.
 */
using System.Collections.Immutable;

namespace LORVEVEL.Core;

public interface IMetric
{
    Guid Id { get; }

    string Name { get; }

    ImmutableArray<Categories> Categories { get; }

    ImmutableArray<Column> Columns { get; }

    bool IsConfigurable { get; }
    
    Calculation Calculate(
        MetricInput currentInput,
        MetricInput? previousInput,
        MetricInput? baselineInput,
        MetricSettings metricSettings
    );
}
