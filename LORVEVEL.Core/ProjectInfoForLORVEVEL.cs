/*
 * Copies key fields from a Primavera ProjectInfo into plain properties and keeps the original
 * alongside them.
 */
using System.ComponentModel;
using Primavera;

namespace LORVEVEL.Core
{
    public class ProjectInfoForLORVEVEL
    {
        public ProjectInfoForLORVEVEL(ProjectInfo projectInfo)
        {
            XerId = projectInfo.XerId;
            ProjectId = projectInfo.ProjectId;
            ProjectInfo = projectInfo;
            
            // Optional dates are flattened: a missing planned start or data date becomes
            // DateTime.MinValue. Callers must treat that value as absent, not as a real date.
            if(projectInfo.PlannedStart.IsNone)
                PlannedStart = DateTime.MinValue;
            else
                PlannedStart = projectInfo.PlannedStart.Value;

            if (projectInfo.DataDate.IsNone)
                DataDate = DateTime.MinValue;
            else
                DataDate = projectInfo.DataDate.Value;
        }
        public int XerId { get; }
        public string ProjectId { get; }
        public ProjectInfo ProjectInfo { get; }
        public DateTime PlannedStart { get; }
        public DateTime DataDate { get; }
        public PropertyChangedEventHandler? PropertyChanged { get; set; }
    }

}
