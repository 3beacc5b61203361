/*
 * Maps a link's stated type to the type it effectively has once milestone endpoints are taken into
 * account, adjusting first for the predecessor type and then for the successor type.
 */
using Primavera;

namespace LORVEVEL.Metrics;

public class Helper
{
    public static RelationshipType GetCorrectRelationshipType(ActivityType predType, ActivityType succType, RelationshipType relType)
    {
        RelationshipType finalRelType =
            (predType, relType) switch
            {
                (ActivityType.ApMilestone, RelationshipType.FS) => RelationshipType.SS,
                (ActivityType.ApMilestone, RelationshipType.FF) => RelationshipType.SF,
                (ActivityType.FinMilestone, RelationshipType.SS) => RelationshipType.FS,
                (ActivityType.FinMilestone, RelationshipType.SF) => RelationshipType.FF,
                _ => relType
            };

        // Works on the first switch's output, so both ends apply: an ApMilestone predecessor with
        // FS into a FinMilestone successor goes from FS to SS to SF.
        RelationshipType correctedRelType =
            (succType, finalRelType) switch
            {
                (ActivityType.ApMilestone, RelationshipType.FF) => RelationshipType.FS,
                (ActivityType.ApMilestone, RelationshipType.SF) => RelationshipType.SS,
                (ActivityType.FinMilestone, RelationshipType.FS) => RelationshipType.FF,
                (ActivityType.FinMilestone, RelationshipType.SS) => RelationshipType.SF,
                _ => finalRelType
            };

        return correctedRelType;
    }
}
