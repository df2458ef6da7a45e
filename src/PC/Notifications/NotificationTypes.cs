/*
 * Priority levels run Low, Alarming, Critical with values 0 to 2, so the default is Low.
 * ENotificationType also starts at 0, making None its default.
 */
namespace PC.Notifications
{
    public enum ENotificationPriorityLevel
    {
        Low,
        Alarming,
        Critical
    }
    
    /// <summary>
    /// Members carry implicit sequential values. Inserting one mid-list shifts every later value,
    /// which matters wherever these values are stored or compared as integers.
    /// </summary>
    public enum ENotificationType
    {
        None,
        CitizenDeath,
        SicknessInDistrict,
        ExpeditionFail,
        DepositCleared,
        TribeReadyToUpgrade,
        UnrestCrisis,
        CrimeCrisis,
        CrimeReport,
        CrimeSurgeEnds,
        NeedCrisis,
        RelationshipLevelChange,
        RelationshipValueChange,
        RelationsCrisis,
        LawResourcesEnded,
        LawInstantEnded,
        OverworkedMagazines,
        IdleScavengerCamp,
        IdleBuilding,
        StatusCategoryDemand,
        EventMarkerAppeared,
        EventMarkerDisappeared,
        MiniEventActivated,
        TribeExile,
        BuildingAccessibilityChange,
        TokenAcquired,
        TokenExecuted,
        TokenNotExecuted,
        BuildingConstructed,
        StorageLimit,
        StorageLimitAlmostReached,
        CampArrived,
        NewPeopleJoined,
        TribeJoined,
        RangeProductionRunningOut,
        RangeProductionEmpty,
        RangeProductionAlmostEmpty,
        CitizenHealed,
        CitizenInfected,
        NewCluster,
        LongPathFromResidence,
        FarFromWarehouse,
        RelationshipNormalization,
        TravelersTransferEnded,
        CountdownCrisis
    }
}
