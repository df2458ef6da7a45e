/*
 * Holds onboarding steps as serializable records in a ScriptableObject sheet, and TryLoad loads
 * them into dataArray through VMSheetsManager. Each record stores string IDs for the next sequence
 * and for several UI elements, title and description key strings, several flags, and a value of
 * the nested EStartingIDKey enum.
 */
using UnityEngine;
using System;
using UnityQuickSheet;

[System.Serializable]
public class PCDataOnboardingSequenceSheet : ScriptableObject, IBaseDataSet<PCDataOnboardingSequenceTuple>
{
    public PCDataOnboardingSequenceTuple[] dataArray = null;
    [SerializeField, HideInInspector] public string SheetName = "";
    [SerializeField, HideInInspector] public string WorksheetName = "";
    [SerializeField, HideInInspector] public string ClassPrefix = "";

    public string GetWorksheetName() { return WorksheetName; }
    public PCDataOnboardingSequenceTuple[] DataArray { get { return dataArray;} }
    /// <summary>
    /// Makes DataArray non-null for an asset created without data.
    /// </summary>
    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataOnboardingSequenceTuple[0];
        }
    }
    /// <summary>
    /// Replaces the whole array on each call, discarding any records assigned earlier, and always
    /// reports true.
    /// </summary>
    public bool TryLoad(PCDataOnboardingSequenceTuple defaultTuple = null, PCDataOnboardingSequenceTuple[] extraData = null)
    {
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataOnboardingSequenceTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray ();
        return true;
    }
}
[System.Serializable]
public class PCDataOnboardingSequenceTuple : IBaseData
{
    /// <summary>
    /// Unity serializes enum fields as their integer value, so in stored assets Seq_Test01 is 0 and
    /// None is 1; inserting, removing or reordering members shifts which member existing data
    /// resolves to.
    /// </summary>
    public enum EStartingIDKey
    {
        Seq_Test01,
        None,
        Seq_Camera_Movement,
        Seq_Quest_QuestSummary,
        Seq_ScavengeExplore_01,
        Seq_Encampment_WorkersCount,
        Seq_TechTree_Button,
        Seq_TechTree_MainTechs,
        Seq_Ruins_Panel,
        Seq_Ruins_PanelUnlock,
        Seq_Clan_ClanButton,
        Seq_Buildings_BuildingPanelButton,
        Seq_Institute_Panel,
        Seq_Institute_Modes,
        Seq_Community_CommunityInfoButton,
        Seq_Laws_LawCommiteeButton,
        Seq_Leisure_LeisureBuildingPanel,
        Seq_Districts_DisctrictViewButton,
        Seq_Roads_Panel,
        Seq_Events_DialogueOptions
    }

    #region Members
    [SerializeField]
    private string _ID;
    /// <summary>
    /// The field name is the serialization key, so renaming it would leave previously stored values
    /// unread unless the old name is mapped.
    /// </summary>
    [SerializeField]
    private bool _IsStartngFrame;
    /// <summary>
    /// Stored as a plain string, and nothing here ties it to an ID in the sheet.
    /// </summary>
    [SerializeField]
    private string _NextSequenceId;
    [SerializeField]
    private string _UIElementID;
    [SerializeField]
    private string _UIElementToCloseID;
    [SerializeField]
    private string _UIElementArrowPositionOverride;
    [SerializeField]
    private string _UIElementSecondaryArrowPositionOverride;
    [SerializeField]
    private bool _HasOkButton;
    [SerializeField]
    private string _TitleKey;
    [SerializeField]
    private string _DescriptionKey;
    /// <summary>
    /// Defaults to the enum's first member, Seq_Test01, not None, so a record whose value was never
    /// set reports Seq_Test01.
    /// </summary>
    [SerializeField]
    private EStartingIDKey _EStartingIDKey;
    [SerializeField]
    private bool _BlockRaycastOnHighlightedArea;
    #endregion

    #region Properties
    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }
    public bool IsStartngFrame
    {
        get { return _IsStartngFrame; }
        set { _IsStartngFrame = value; }
    }
    public string NextSequenceId
    {
        get { return _NextSequenceId; }
        set { _NextSequenceId = value; }
    }
    public string UIElementID
    {
        get { return _UIElementID; }
        set { _UIElementID = value; }
    }
    public string UIElementToCloseID
    {
        get { return _UIElementToCloseID; }
        set { _UIElementToCloseID = value; }
    }
    public string UIElementArrowPositionOverride
    {
        get { return _UIElementArrowPositionOverride; }
        set { _UIElementArrowPositionOverride = value; }
    }
    public string UIElementSecondaryArrowPositionOverride
    {
        get { return _UIElementSecondaryArrowPositionOverride; }
        set { _UIElementSecondaryArrowPositionOverride = value; }
    }
    public bool HasOkButton
    {
        get { return _HasOkButton; }
        set { _HasOkButton = value; }
    }
    public string TitleKey
    {
        get { return _TitleKey; }
        set { _TitleKey = value; }
    }
    public string DescriptionKey
    {
        get { return _DescriptionKey; }
        set { _DescriptionKey = value; }
    }
    /// <summary>
    /// The property name StartingIDKey differs from the backing field _EStartingIDKey; code reads
    /// the property, while serialized data is keyed by the field name.
    /// </summary>
    public EStartingIDKey StartingIDKey
    {
        get { return _EStartingIDKey; }
        set { _EStartingIDKey = value; }
    }
    public bool BlockRaycastOnHighlightedArea
    {
        get { return _BlockRaycastOnHighlightedArea; }
        set { _BlockRaycastOnHighlightedArea = value; }
    }
    #endregion


}
