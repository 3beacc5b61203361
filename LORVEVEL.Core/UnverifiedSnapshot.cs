/*
 * Read-only record of one snapshot's file location, data date, rebaseline flag and identifiers,
 * tied to its project through the project id.
 */
namespace LORVEVEL.Core;

public class UnverifiedSnapshot
{
    public int ProjectId { get; }
    public DateTime DataDate { get; }
    public string? LongName { get; }
    public string Path { get; }
    public bool Rebaselined { get; }
    public int XerId { get; }
    public string XerProjectId { get; }

    /// <summary>
    /// When xerProjectId and longName are omitted, both are stored as empty strings.
    /// </summary>
    public UnverifiedSnapshot(
        int projectId, 
        string path, 
        int xerId, 
        DateTime dataDate,
        bool rebaselined,
        string xerProjectId = "", 
        string longName = "")
    {
        ProjectId = projectId;
        DataDate = dataDate;
        LongName = longName;
        Path = path;
        Rebaselined = rebaselined;
        XerId = xerId;
        XerProjectId = xerProjectId;
    }
}
