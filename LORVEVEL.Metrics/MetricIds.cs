/*
 * Holds the fixed identifiers of the metrics. Each metric class returns one of these values from
 * its Id property; for example, LOEActivityCount.Id returns MetricIds.LOEActivityCount. Each
 * property has an initializer, so the Guid is created once when the class is first used, and every
 * later read returns that same value.
 */
namespace LORVEVEL.Metrics
{
    /// <summary>
    /// Every entry here is a separate Guid value. Metrics with similar names, such as
    /// InvalidActualDates and InvalidActualDates06A506a or HighFloat and HighFloatBelrovel, are
    /// therefore told apart as different metrics by their Id.
    /// </summary>
    public static class MetricIds
    {
        /// <summary>
        /// Read by the Logic metric as its Id.
        /// </summary>
        public static Guid Logic { get; } = new("9DA0DA50-81D8-40C9-B8E4-107053A46DC3");
        public static Guid Leads { get; } = new("8C72834E-9281-4B69-9323-3BF36FDB418D");
        public static Guid Lags { get; } = new("0BB5C3B9-DB70-4A90-A127-3BB2E89C8F81");
        public static Guid FSRelations { get; } = new("AA6F804F-9F8B-46C2-BD31-8895FC9F3DE2");
        public static Guid HardConstraints { get; } = new("B9A7C615-C6DC-481C-9926-0C58684F1F84");
        public static Guid HighFloat { get; } = new("4F595EB4-06BC-486E-B285-3D02FA57F776");
        public static Guid NegativeFloat { get; } = new ("C55BA444-17DD-4C25-A548-DB0BB781C705");
        public static Guid HighDuration { get; } = new ("A9DBE941-FC29-4F88-B606-D7B6E20FBDD4");
        public static Guid InvalidActualDates { get; } = new ("2842612F-67E2-4228-AC4F-FF1E61ACE23E");
        public static Guid Resources { get; } = new ("A6B84193-2975-4EFA-9D14-F77A7EE496BF");
        /// <summary>
        /// Read by the MissedActivities metric as its Id.
        /// </summary>
        public static Guid MissedActivities { get; } = new ("4056794B-AD13-4D45-879C-2FD1608D7AB3");
        public static Guid CriticalPathTest { get; } = new ("BC5470BD-1877-498B-A567-27B5E55EB784");
        public static Guid CriticalPathLengthIndex { get; } = new ("730C6B85-EDFE-4303-9AF0-D372540E29B0");
        public static Guid BEI { get; } = new ("EDC90B27-1E5D-43F0-B1E3-53FDCF7640F8");
        public static Guid DanglingLogic06A204b { get; } = new ("3A469262-8D77-4FCC-A7A7-DB567E2D8A3D");
        public static Guid Lags06A205a { get; } = new ("1D7D45DC-C354-4335-B55D-1EC0B9733B8D");
        public static Guid HardConstraints06A209a { get; } = new ("1DB161F9-FCD1-41A8-B52E-142278B6047B");
        public static Guid LOEActivitiesWithSuccessors06A210a { get; } = new ("589DE730-B518-4485-87F9-71DF2DC36685");
        public static Guid FFOutOfSequenceActivities06A212a { get; } = new ("1EDD7855-8921-491E-99D2-E85C17462E80");
        public static Guid FSOutOfSequenceActivities06A212a { get; } = new ("6430B6BB-CD5A-4A00-A2D6-68A23BAD7B19");
        public static Guid SFOutOfSequenceActivities06A212a { get; } = new ("89FD36C5-47C8-47FA-B319-3346B704C37E");
        public static Guid SSOutOfSequenceActivities06A212a { get; } = new ("3288166B-3F84-4D5C-9749-83966EF31ACE");
        /// <summary>
        /// Read by the MissingBaselineDates06A501a metric as its Id.
        /// </summary>
        public static Guid MissingBaselineDates06A501a { get; } = new ("40F44911-E0E6-4EF7-9B4A-27F17151EA02");
        public static Guid ModifiedActualStarts06A504a { get; } = new ("04057E99-4774-4FF7-9C14-BE6FC73922D3");
        public static Guid ModifiedActualFinishes06A504b { get; } = new ("0FAC16F9-23B5-4013-870B-68AEB1D999A5");
        public static Guid InvalidActualDates06A506a { get; } = new ("F2BC5A83-E77D-489C-8430-75EEA7186C0A");
        public static Guid ForecastDatesRidingStatusDate06A506c { get; } = new ("204DCB0D-4866-454C-83A6-BF68DE202441");
        public static Guid ConstrainedByDate { get; } = new ("267C0B13-D76E-43A1-B75C-045854B9318D");
        public static Guid TotalActivityCount { get; } = new ("D60F24BC-2C44-4229-B03D-B331EDF4D3F3");
        public static Guid CompleteActivityCount { get; } = new ("1C4568DE-7DF7-4AB2-82F7-07090B07D2B4");
        public static Guid DuplicateNames { get; } = new ("49E74899-FDF8-4369-8666-54F70F729BC8");
        public static Guid DurationGreaterThan20 { get; } = new ("EBB5033C-9B12-4501-9FC7-AEF8DC958F92");
        public static Guid DurationLessThan5 { get; } = new ("8F6EB169-BE56-4C52-8815-111C7F67A6A8");
        public static Guid EffortActivityCount { get; } = new ("2243CB25-F73E-4DA5-9615-407900A92D0F");
        public static Guid ErroneousRelationshipTypes { get; } = new ("40C81E80-0EE2-41CD-9D2F-98DEDC02A178");
        public static Guid FinishOnOrBeforeConstraints { get; } = new ("656B61D1-7A9B-410D-91CD-3E7B09821CFA");
        public static Guid HighDurationBelrovel { get; } = new ("E7070F89-C36B-446D-9C6B-2AF8F95E7652");
        public static Guid HighFloatBelrovel { get; } = new ("ED231EFC-8793-4920-B69D-2661C4F3CDB1");
        public static Guid IncompleteCriticalActivities { get; } = new ("FA98581B-FD4B-4153-869C-7CF6F4957475");
        public static Guid InProgressActivityCount { get; } = new ("A1765B8E-B000-47D8-84E2-4BC68DF7C1B8");
        /// <summary>
        /// Read by the LOEActivityCount metric as its Id.
        /// </summary>
        public static Guid LOEActivityCount { get; } = new ("A9DAA64F-37F1-45B4-9CA5-B282F7935854");
        /// <summary>
        /// Read by the MilestoneActivities metric as its Id.
        /// </summary>
        public static Guid MilestoneActivities { get; } = new ("5660C045-B960-4F35-828A-A92A740C9DDE");
        /// <summary>
        /// Read by the MissingPredecessors metric as its Id.
        /// </summary>
        public static Guid MissingPredecessors { get; } = new ("D28D1711-01C9-4E7B-BBA0-97BD394B855A");
        public static Guid MissingSuccessors { get; } = new ("FD1AFA46-72AE-4558-84A8-EFAC9266F859");
        public static Guid ModifiedOriginalDuration { get; } = new ("4FEBB5CE-DBA5-4094-8AE3-A2B95FCA5304");
        public static Guid ModifiedPredecessors { get; } = new ("BFF07584-927B-49A1-9461-34833EB2E707");
        public static Guid ModifiedRemainingDuration { get; } = new ("0E9295E2-86ED-44E6-93CF-53F67B49EDFA");
        public static Guid ModifiedSuccessors { get; } = new ("79C5A65A-7F31-4F3D-9F6F-6CCC828F3BE2");
        public static Guid NoFinishToStartPred { get; } = new ("E5567DAA-3CDC-4651-A6AB-0E0484B39E7F");
        public static Guid NonLOEActivityCount { get; } = new ("F7810A1C-8E78-450A-8DA4-6A3DE913BFC7");
        public static Guid NotStartedActivityCount { get; } = new ("BB18DAB5-76AB-4EDE-B108-938CFB5514EC");
        public static Guid FFOutOfSequence { get; } = new ("E3907DB2-1631-4D6E-A88E-82AB6618947D");
        public static Guid FSOutOfSequence { get; } = new ("348A0190-33C5-4B70-B5A2-62C1B1FA00F2");
        public static Guid SFOutOfSequence { get; } = new ("5D599882-BED3-4089-9763-65F4BDEDD815");
        public static Guid SSOutOfSequence { get; } = new ("59B02838-403B-46E0-91C1-5256EDA542E8");
        public static Guid PredecessorsCompleteNotStarted { get; } = new ("5CDEA949-352E-47A3-A026-48FB7497A293");
        public static Guid ShouldStartActivities { get; } = new ("D5E6D2DD-1211-4324-95A7-C763350D9DB1");
        public static Guid StartOnOrBeforeConstraints { get; } = new ("3487F956-6C13-4C8D-98A1-052C5873C584");
        public static Guid SuspiciousActualFinishes { get; } = new ("3BC5BDD1-C44D-45ED-894A-4C13C51166DF");
        public static Guid SuspiciousActualStarts { get; } = new ("4FBE7036-685A-47C4-A437-BD05F0666545");
        public static Guid SuspiciousProjectPlannedStart { get; } = new ("C29A0A6B-BDD1-472A-9C17-DE05850B0B1D");
        public static Guid TotalRelationshipCount { get; } = new ("2A300C8C-948C-472A-9ED9-961A2B343758");
        public static Guid WBSActivityCount { get; } = new ("47E05799-E4FB-4A53-B279-9D0282F2DC32");
        public static Guid RatioOfDetailToMilestones { get; } = new ("F9D091D6-0C66-437C-BB45-8C0AEC54F583");
        public static Guid TotalAllActivityCount { get; } = new ("C22BB1F6-DD93-4C17-9D30-80F50C017A21");
        public static Guid TotalRemainingActivityCount { get; } = new ("62E43EF1-4AAE-4725-B143-FC7CF5014803");
        public static Guid FractionalDurations { get; } = new ("9FDF8D44-F4DA-417C-97AA-0FB434CC76FC");
    }
}
