using System.ComponentModel;

namespace LORVEVEL.Core
{
    public class ProjectInfoForLORVEVEL
    {
        public int XerId { get; }

        public string ProjectId { get; }

        public Primavera.ProjectInfo ProjectInfo { get; }

        public DateTime PlannedStart { get; }

        public DateTime DataDate { get; }

        public PropertyChangedEventHandler PropertyChanged { get; set; }

        /// <summary>
        /// A missing planned start or data date becomes DateTime.MinValue instead of a null.
        /// </summary>
        public ProjectInfoForLORVEVEL(Primavera.ProjectInfo projectInfo)
        {
            XerId = projectInfo.XerId;
            ProjectId = projectInfo.ProjectId;
            ProjectInfo = projectInfo;

            if (projectInfo.PlannedStart.IsNone)
            {
                PlannedStart = DateTime.MinValue;
            }
            else
            {
                PlannedStart = projectInfo.PlannedStart.Value;
            }

            if (projectInfo.DataDate.IsNone)
            {
                DataDate = DateTime.MinValue;
            }
            else
            {
                DataDate = projectInfo.DataDate.Value;
            }
        }
    }
}
