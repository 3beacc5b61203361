using System.Collections.Immutable;
using Primavera;

namespace LORVEVEL.Core;

public class MetricInput
{
    public Schedule Schedule { get; }

    /// <summary>
    /// Used for Map(double) metrics, so that we can derive a map of code to ID if needed
    /// </summary>
    public Dictionary<string, int> MappedCodeToId { get; }

    public MetricInput(Schedule schedule)
    {
        Schedule = schedule;
        
        // ToDictionary throws ArgumentException when two activities share a Code, so codes must be
        // unique.
        MappedCodeToId = schedule.Activities.ToDictionary(a => a.Code, a => a.Id);
    }
}
