/*
 * Pairs one metric and its grading scheme with a sequence of samples. Each sample holds a
 * calculation result, its grade and a code-to-ID map. A wrapper type returns several such series
 * together with a list of error messages.
 */
using System.Collections.Immutable;
using Primavera;

namespace LORVEVEL.Core;

public class EvaluatedMetricSeries
{
    public EvaluatedMetricSeries(
        IMetric metric,
        ImmutableArray<Sample> samples,
        GradingScheme gradingScheme)
    {
        this.metric = metric;
        this.samples = samples;
        this.gradingScheme = gradingScheme;
    }

    private readonly IMetric metric;
    private readonly ImmutableArray<Sample> samples;
    private readonly GradingScheme gradingScheme;

    public IMetric Metric => metric;
    public ImmutableArray<Sample> Samples => samples;
    public GradingScheme GradingScheme => gradingScheme;

    /// <summary>
    /// One evaluated point in a series. MappedCodeToId keeps a reference to the dictionary passed
    /// in, so later changes to that dictionary show here.
    /// </summary>
    public class Sample(
        Calculation calculation,
        Grade grade,
        Dictionary<string, int> mappedCodeToId
    )
    {
        public Calculation Calculation { get; } = calculation;
        public Grade Grade { get; } = grade;
        public Dictionary<string, int> MappedCodeToId { get; } = mappedCodeToId;
    }

    public class ReturnFromGetMetricSeries(
        ImmutableArray<EvaluatedMetricSeries> metricSeries,
        List<string> errors
    )
    {
        public ImmutableArray<EvaluatedMetricSeries> MetricSeries { get; } = metricSeries;
        public List<string> Errors { get; } = errors;
    }
}
