using System.Collections.Immutable;

namespace LORVEVEL.Core;

/// <summary>
/// Pairs a metric with its graded samples and the grading scheme that produced those grades.
/// </summary>
public class EvaluatedMetricSeries
{
    private readonly IMetric metric;
    private readonly ImmutableArray<Sample> samples;
    private readonly GradingScheme gradingScheme;

    public IMetric Metric => metric;

    public ImmutableArray<Sample> Samples => samples;
    
    public GradingScheme GradingScheme => gradingScheme;
    
    public EvaluatedMetricSeries(IMetric metric, ImmutableArray<Sample> samples, GradingScheme gradingScheme)
    {
        this.metric = metric;
        this.samples = samples;
        this.gradingScheme = gradingScheme;
    }

    /// <summary>
    /// The grade is stored as given; it is not recomputed from the calculation.
    /// </summary>
    public class Sample
    {
        public Calculation Calculation { get; }
        public Grade Grade { get; }
        public Dictionary<string, int> MappedCodeToId { get; }

        public Sample(Calculation calculation, Grade grade, Dictionary<string, int> mappedCodeToId)
        {
            this.Calculation = calculation;
            this.Grade = grade;
            this.MappedCodeToId = mappedCodeToId;
        }
    }
    
    /// <summary>
    /// Carries the series together with error messages, so a failure can be reported without an
    /// exception.
    /// </summary>
    public class ReturnFromGetMetricSeries
    {
        public ImmutableArray<EvaluatedMetricSeries> MetricSeries { get; }
        public List<string> Errors { get; }
        public ReturnFromGetMetricSeries(ImmutableArray<EvaluatedMetricSeries> metricSeries, List<string> errors)
        {
            MetricSeries = metricSeries;
            Errors = errors;
        }
    }
} 
