/*
 * Describes one schedule snapshot by data date, source path, names and IDs. It also carries
 * project info, a rebaselined flag and an optional problem message, all of which can change after
 * construction.
 */
using System.ComponentModel;

namespace LORVEVEL.Core
{
    public class Snapshot
    {
        public Snapshot(
            DateTime dataDate,
            string path,
            string longName,
            string projectId,
            int xerId,
            ProjectInfoForLORVEVEL projectInfo,
            bool rebaselined
            )
        {
            DataDate = dataDate;
            Path = path;
            LongName = longName;
            ProjectId = projectId;
            XerId = xerId;
            ProjectInfo = projectInfo;
            Rebaselined = rebaselined;
        }
        /// <summary>
        /// Project uses DataDate both to reject duplicate snapshots and to keep them in order.
        /// </summary>
        public DateTime DataDate { get; }
        public string Path { get; }
        public string LongName { get; }
        public string ProjectId { get; }
        public int XerId { get; }
        public ProjectInfoForLORVEVEL ProjectInfo { 
            get; set; }
        public bool Rebaselined { get; set; }
        /// <summary>
        /// Null until SetProblem or the setter assigns it.
        /// </summary>
        public string? Problem { get; set; }
        
        public PropertyChangedEventHandler? PropertyChanged { get; set; }

        /// <summary>
        /// Same effect as assigning Rebaselined directly.
        /// </summary>
        public void SetReBaselined(bool isRebaselined)
        {
            Rebaselined = isRebaselined;
        }

        public void SetProblem(string problem)
        {
            Problem = problem;
        }


    }
}
