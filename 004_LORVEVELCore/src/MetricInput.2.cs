using Primavera;

namespace LORVEVEL.Core;

public class MetricInput
{
    public Schedule Schedule { get; }
    
    public Dictionary<string,int> MappedCodeToId { get; }

    /// <summary>
    /// ToDictionary throws if two activities share a code.
    /// </summary>
    public MetricInput(Schedule schedule)
    {
        this.Schedule = schedule;
        var mappedCodeToId = this.Schedule.Activities.ToDictionary(a => a.Code, a => a.Id);

        this.MappedCodeToId = mappedCodeToId;
    }
}
