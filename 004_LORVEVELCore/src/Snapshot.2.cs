using System.ComponentModel;

namespace LORVEVEL.Core;

/// <summary>
/// DataDate is the key that Project uses for ordering and duplicate checks.
/// </summary>
public class Snapshot
{
    public DateTime DataDate { get; }
    public string Path { get; }
    public string LongName { get; }
    public string ProjectId { get; }
    public int XerId { get; }
    public ProjectInfoForLORVEVEL ProjectInfo { get; set; }
    public bool Rebaselined { get; set; }
    public string? Problem { get; set; }
    public PropertyChangedEventHandler? PropertyChanged{ get; set; }

    
    public Snapshot(DateTime dataDate, string path, string longName, string projectId, int xerId, ProjectInfoForLORVEVEL projectInfo, bool rebaselined)
    {
        DataDate = dataDate;
        Path = path;
        LongName = longName;
        ProjectId = projectId;
        XerId = xerId;
        ProjectInfo = projectInfo;
        Rebaselined = rebaselined;
    }
    
    public void SetReBaselined(bool isRebaselined)
    {
        Rebaselined = isRebaselined;
    }
    
    public void SetProblem(string problem)
    {
        Problem = problem;
    }
}
