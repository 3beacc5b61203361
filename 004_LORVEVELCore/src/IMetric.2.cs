using System.Collections.Immutable;

namespace LORVEVEL.Core;

public interface IMetric
{
    public Guid Id { get; }
    public string Name { get; }

    public ImmutableArray<Categories> Categories { get; }
    
    public ImmutableArray<Column> Columns { get; }
    
    public bool IsConfigurable { get; }

    /// <summary>
    /// previousInput and baselineInput are nullable and may be absent.
    /// </summary>
    public Calculation Calculate(MetricInput currentInput, MetricInput? previousInput, MetricInput? baselineInput,
        MetricSettings metricSettings);
}
