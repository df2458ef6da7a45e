/*
 * Holds one hub event record as a serializable Unity object. Each column is a private
 * [SerializeField] field with a public property of the same name that reads and writes it. Every
 * property except ForcedEventTime passes its value straight through. ForcedEventTime converts
 * between the stored float and a whole number of tenths. The class holds no logic that ties fields
 * together, so the meaning of its strings, keys, conditions and effects is settled by whatever
 * fills and reads the tuple.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

//------------------------------
//		PCDataHubsTuple
//		Data Structure for HubsTuple
//------------------------------
[System.Serializable]
public class PCDataHubsTuple : IBaseData {
	/// <summary>
	/// Like every private field below, _ID's name is the key Unity serializes it under, so renaming
	/// a field drops the value already saved in existing assets unless the old name is kept with
	/// FormerlySerializedAs.
	/// </summary>
	[SerializeField]
	private string _ID;
	/// <summary>
	/// Parent, Child and the ChildRandom fields are plain strings, and nothing here checks that
	/// they name other records. The ChildRandom numbering starts at 2, and Child sits beside them.
	/// </summary>
	[SerializeField]
	private String _Parent;
	[SerializeField]
	private String _Child;
	[SerializeField]
	private String _ChildRandom2;
	[SerializeField]
	private String _ChildRandom3;
	[SerializeField]
	private String _ChildRandom4;
	[SerializeField]
	private String _ChildRandom5;
	/// <summary>
	/// Priority is stored and returned as given, with no range applied in this class.
	/// </summary>
	[SerializeField]
	private int _Priority;
	/// <summary>
	/// _PresenceProbablility keeps this spelling because the field name is its serialized key, and
	/// the property spells it the same way. Neither it nor _ProbabilityToRunVsReroll is clamped, so
	/// any float set through a property is stored as is.
	/// </summary>
	[SerializeField]
	private float _PresenceProbablility;
	[SerializeField]
	private float _ProbabilityToRunVsReroll;
	/// <summary>
	/// Declared as a float but reached through the int property ForcedEventTime. A negative value
	/// here acts as the -1 marker that the property reads back.
	/// </summary>
	[SerializeField]
	private float _ForcedEventTime;
	/// <summary>
	/// The bool flags from here down are false on a newly built tuple, and their properties return
	/// them unchanged.
	/// </summary>
	[SerializeField]
	private bool _StartingEvent;
	[SerializeField]
	private bool _ExplorationEvent;
	[SerializeField]
	private bool _QuestEvent;
	[SerializeField]
	private bool _Repeat;
	/// <summary>
	/// _RepeatInterval is stored independently of _Repeat; nothing here requires Repeat to be set
	/// for the interval to hold a value.
	/// </summary>
	[SerializeField]
	private int _RepeatInterval;
	[SerializeField]
	private bool _Silent;
	[SerializeField]
	private bool _Minievent;
	[SerializeField]
	private bool _MajorEvent;
	[SerializeField]
	private bool _IsCollectable;
	[SerializeField]
	private bool _IsInstant;
	[SerializeField]
	private bool _ForceWithoutMarker;
	[SerializeField]
	private String _LocationMarker;
	[SerializeField]
	private String _LocationToRememberID;
	[SerializeField]
	private String _ActorID;
	/// <summary>
	/// From here the text fields mostly come with a matching Key or LocalizationKey field. Each
	/// half is stored separately, and setting one never updates the other.
	/// </summary>
	[SerializeField]
	private String _EventHeader;
	[SerializeField]
	private String _EventHeaderLocalizationKey;
	[SerializeField]
	private String _Body;
	[SerializeField]
	private String _BodyLocalizationKey;
	[SerializeField]
	private String _SubheaderNameKey;
	[SerializeField]
	private bool _NoCommentsHub;
	/// <summary>
	/// The four OldWorld and NewWorld text fields each have a Key twin. The four UnrestOutcome
	/// fields after them use their short suffixes as they stand and have no Key fields.
	/// </summary>
	[SerializeField]
	private String _OldWorldAutocracy;
	[SerializeField]
	private String _OldWorldAutocracyKey;
	[SerializeField]
	private String _OldWorldLiberty;
	[SerializeField]
	private String _OldWorldLibertyKey;
	[SerializeField]
	private String _NewWorldAutocracy;
	[SerializeField]
	private String _NewWorldAutocracyKey;
	[SerializeField]
	private String _NewWorldLiberty;
	[SerializeField]
	private String _NewWorldLibertyKey;
	[SerializeField]
	private String _UnrestOutcomeOWA;
	[SerializeField]
	private String _UnrestOutcomeOWL;
	[SerializeField]
	private String _UnrestOutcomeNWA;
	[SerializeField]
	private String _UnrestOutcomeNWL;
	/// <summary>
	/// The string[] fields start as empty arrays, so a tuple built in code returns zero-length
	/// arrays rather than null until a setter assigns something else, null included.
	/// </summary>
	[SerializeField]
	private string[] _ChoicesSuggestions = new string[0];
	/// <summary>
	/// Discipline, Education, Expression, Fortitude and Precision each get a Low and a High text
	/// field, and each of those has its own Key field, giving four strings per name.
	/// </summary>
	[SerializeField]
	private String _DisciplineLow;
	[SerializeField]
	private String _DisciplineLowKey;
	[SerializeField]
	private String _DisciplineHigh;
	[SerializeField]
	private String _DisciplineHighKey;
	[SerializeField]
	private String _EducationLow;
	[SerializeField]
	private String _EducationLowKey;
	[SerializeField]
	private String _EducationHigh;
	[SerializeField]
	private String _EducationHighKey;
	[SerializeField]
	private String _ExpressionLow;
	[SerializeField]
	private String _ExpressionLowKey;
	[SerializeField]
	private String _ExpressionHigh;
	[SerializeField]
	private String _ExpressionHighKey;
	[SerializeField]
	private String _FortitudeLow;
	[SerializeField]
	private String _FortitudeLowKey;
	[SerializeField]
	private String _FortitudeHigh;
	[SerializeField]
	private String _FortitudeHighKey;
	[SerializeField]
	private String _PrecisionLow;
	[SerializeField]
	private String _PrecisionLowKey;
	[SerializeField]
	private String _PrecisionHigh;
	[SerializeField]
	private String _PrecisionHighKey;
	/// <summary>
	/// The five numbered EventTarget slots each pair a text field with a Key field. The five
	/// UnrestOutcomeTarget slots below them are single strings with no key.
	/// </summary>
	[SerializeField]
	private String _EventTarget1;
	[SerializeField]
	private String _EventTarget1Key;
	[SerializeField]
	private String _EventTarget2;
	[SerializeField]
	private String _EventTarget2Key;
	[SerializeField]
	private String _EventTarget3;
	[SerializeField]
	private String _EventTarget3Key;
	[SerializeField]
	private String _EventTarget4;
	[SerializeField]
	private String _EventTarget4Key;
	[SerializeField]
	private String _EventTarget5;
	[SerializeField]
	private String _EventTarget5Key;
	[SerializeField]
	private String _UnrestOutcomeTarget1;
	[SerializeField]
	private String _UnrestOutcomeTarget2;
	[SerializeField]
	private String _UnrestOutcomeTarget3;
	[SerializeField]
	private String _UnrestOutcomeTarget4;
	[SerializeField]
	private String _UnrestOutcomeTarget5;
	/// <summary>
	/// Dependencies and PotentialDependencies are single strings, while Conditions and
	/// PotentialConditions are arrays; the class keeps each pair side by side without linking them.
	/// </summary>
	[SerializeField]
	private String _Dependencies;
	[SerializeField]
	private string[] _Conditions = new string[0];
	[SerializeField]
	private String _PotentialDependencies;
	[SerializeField]
	private string[] _PotentialConditions = new string[0];
	[SerializeField]
	private string[] _Effects = new string[0];
	[SerializeField]
	private String _MusicTrackOneShot;
	[SerializeField]
	private bool _WIP;
	[SerializeField]
	private string[] _Tag = new string[0];
	[SerializeField]
	private String _StartChapter;
	[SerializeField]
	private bool _UseEndGameGraphics;
	[SerializeField]
	private bool _ShowGameStats;
	/// <summary>
	/// The backup fields are numbered from 02 to 05 with no Backup01 field, and no code in this
	/// class reads them.
	/// </summary>
	[SerializeField]
	private String _Backup02;
	[SerializeField]
	private String _Backup03;
	[SerializeField]
	private String _Backup04;
	[SerializeField]
	private String _Backup05;

	/// <summary>
	/// Apart from ForcedEventTime, each property below stores whatever it is given with no
	/// validation or conversion, so checks on values belong to the code that reads the tuple.
	/// </summary>
	public String ID {
		get{ return _ID; }
		set{ _ID = value; }
	}

	public String Parent {
		get{ return _Parent; }
		set{ _Parent = value; }
	}

	public String Child {
		get{ return _Child; }
		set{ _Child = value; }
	}

	public String ChildRandom2 {
		get{ return _ChildRandom2; }
		set{ _ChildRandom2 = value; }
	}

	public String ChildRandom3 {
		get{ return _ChildRandom3; }
		set{ _ChildRandom3 = value; }
	}

	public String ChildRandom4 {
		get{ return _ChildRandom4; }
		set{ _ChildRandom4 = value; }
	}

	public String ChildRandom5 {
		get{ return _ChildRandom5; }
		set{ _ChildRandom5 = value; }
	}

	public int Priority {
		get{ return _Priority; }
		set{ _Priority = value; }
	}

	public float PresenceProbablility {
		get{ return _PresenceProbablility; }
		set{ _PresenceProbablility = value; }
	}

	public float ProbabilityToRunVsReroll {
		get{ return _ProbabilityToRunVsReroll; }
		set{ _ProbabilityToRunVsReroll = value; }
	}

	/// <summary>
	/// Exposes the float field as an int count of tenths. This keeps callers in whole numbers while
	/// the stored value stays fractional, with -1 as the shared marker for any negative time.
	/// </summary>
	public int ForcedEventTime {
		// A stored value below zero reads back as -1. Otherwise the float is divided by 0.1 and
		// rounded, so a stored 2.5 reads as 25 and a stored 1.23 reads as 12.
		get{ return _ForcedEventTime< 0 ? -1 : Mathf.RoundToInt(_ForcedEventTime  / 0.1f); }
		// Writing multiplies by 0.1, so 25 is stored as 2.5. Any negative input, for example -7,
		// is stored as -1, so -1 is the only negative value that comes back unchanged from a round
		// trip.
		set{ _ForcedEventTime = value < 0 ? -1 : ( value) * 0.1f; }
	}

	public bool StartingEvent {
		get{ return _StartingEvent; }
		set{ _StartingEvent = value; }
	}

	public bool ExplorationEvent {
		get{ return _ExplorationEvent; }
		set{ _ExplorationEvent = value; }
	}

	public bool QuestEvent {
		get{ return _QuestEvent; }
		set{ _QuestEvent = value; }
	}

	public bool Repeat {
		get{ return _Repeat; }
		set{ _Repeat = value; }
	}

	public int RepeatInterval {
		get{ return _RepeatInterval; }
		set{ _RepeatInterval = value; }
	}

	public bool Silent {
		get{ return _Silent; }
		set{ _Silent = value; }
	}

	public bool Minievent {
		get{ return _Minievent; }
		set{ _Minievent = value; }
	}

	public bool MajorEvent {
		get{ return _MajorEvent; }
		set{ _MajorEvent = value; }
	}

	public bool IsCollectable {
		get{ return _IsCollectable; }
		set{ _IsCollectable = value; }
	}

	public bool IsInstant {
		get{ return _IsInstant; }
		set{ _IsInstant = value; }
	}

	public bool ForceWithoutMarker {
		get{ return _ForceWithoutMarker; }
		set{ _ForceWithoutMarker = value; }
	}

	public String LocationMarker {
		get{ return _LocationMarker; }
		set{ _LocationMarker = value; }
	}

	public String LocationToRememberID {
		get{ return _LocationToRememberID; }
		set{ _LocationToRememberID = value; }
	}

	public String ActorID {
		get{ return _ActorID; }
		set{ _ActorID = value; }
	}

	public String EventHeader {
		get{ return _EventHeader; }
		set{ _EventHeader = value; }
	}

	public String EventHeaderLocalizationKey {
		get{ return _EventHeaderLocalizationKey; }
		set{ _EventHeaderLocalizationKey = value; }
	}

	public String Body {
		get{ return _Body; }
		set{ _Body = value; }
	}

	public String BodyLocalizationKey {
		get{ return _BodyLocalizationKey; }
		set{ _BodyLocalizationKey = value; }
	}

	public String SubheaderNameKey {
		get{ return _SubheaderNameKey; }
		set{ _SubheaderNameKey = value; }
	}

	public bool NoCommentsHub {
		get{ return _NoCommentsHub; }
		set{ _NoCommentsHub = value; }
	}

	public String OldWorldAutocracy {
		get{ return _OldWorldAutocracy; }
		set{ _OldWorldAutocracy = value; }
	}

	public String OldWorldAutocracyKey {
		get{ return _OldWorldAutocracyKey; }
		set{ _OldWorldAutocracyKey = value; }
	}

	public String OldWorldLiberty {
		get{ return _OldWorldLiberty; }
		set{ _OldWorldLiberty = value; }
	}

	public String OldWorldLibertyKey {
		get{ return _OldWorldLibertyKey; }
		set{ _OldWorldLibertyKey = value; }
	}

	public String NewWorldAutocracy {
		get{ return _NewWorldAutocracy; }
		set{ _NewWorldAutocracy = value; }
	}

	public String NewWorldAutocracyKey {
		get{ return _NewWorldAutocracyKey; }
		set{ _NewWorldAutocracyKey = value; }
	}

	public String NewWorldLiberty {
		get{ return _NewWorldLiberty; }
		set{ _NewWorldLiberty = value; }
	}

	public String NewWorldLibertyKey {
		get{ return _NewWorldLibertyKey; }
		set{ _NewWorldLibertyKey = value; }
	}

	public String UnrestOutcomeOWA {
		get{ return _UnrestOutcomeOWA; }
		set{ _UnrestOutcomeOWA = value; }
	}

	public String UnrestOutcomeOWL {
		get{ return _UnrestOutcomeOWL; }
		set{ _UnrestOutcomeOWL = value; }
	}

	public String UnrestOutcomeNWA {
		get{ return _UnrestOutcomeNWA; }
		set{ _UnrestOutcomeNWA = value; }
	}

	public String UnrestOutcomeNWL {
		get{ return _UnrestOutcomeNWL; }
		set{ _UnrestOutcomeNWL = value; }
	}

	/// <summary>
	/// Like the other string[] properties, this getter returns the stored array itself, so changing
	/// its elements changes the tuple. The setter keeps the reference it is handed rather than a
	/// copy.
	/// </summary>
	public string[] ChoicesSuggestions {
		get{ return _ChoicesSuggestions; }
		set{ _ChoicesSuggestions = value; }
	}

	public String DisciplineLow {
		get{ return _DisciplineLow; }
		set{ _DisciplineLow = value; }
	}

	public String DisciplineLowKey {
		get{ return _DisciplineLowKey; }
		set{ _DisciplineLowKey = value; }
	}

	public String DisciplineHigh {
		get{ return _DisciplineHigh; }
		set{ _DisciplineHigh = value; }
	}

	public String DisciplineHighKey {
		get{ return _DisciplineHighKey; }
		set{ _DisciplineHighKey = value; }
	}

	public String EducationLow {
		get{ return _EducationLow; }
		set{ _EducationLow = value; }
	}

	public String EducationLowKey {
		get{ return _EducationLowKey; }
		set{ _EducationLowKey = value; }
	}

	public String EducationHigh {
		get{ return _EducationHigh; }
		set{ _EducationHigh = value; }
	}

	public String EducationHighKey {
		get{ return _EducationHighKey; }
		set{ _EducationHighKey = value; }
	}

	public String ExpressionLow {
		get{ return _ExpressionLow; }
		set{ _ExpressionLow = value; }
	}

	public String ExpressionLowKey {
		get{ return _ExpressionLowKey; }
		set{ _ExpressionLowKey = value; }
	}

	public String ExpressionHigh {
		get{ return _ExpressionHigh; }
		set{ _ExpressionHigh = value; }
	}

	public String ExpressionHighKey {
		get{ return _ExpressionHighKey; }
		set{ _ExpressionHighKey = value; }
	}

	public String FortitudeLow {
		get{ return _FortitudeLow; }
		set{ _FortitudeLow = value; }
	}

	public String FortitudeLowKey {
		get{ return _FortitudeLowKey; }
		set{ _FortitudeLowKey = value; }
	}

	public String FortitudeHigh {
		get{ return _FortitudeHigh; }
		set{ _FortitudeHigh = value; }
	}

	public String FortitudeHighKey {
		get{ return _FortitudeHighKey; }
		set{ _FortitudeHighKey = value; }
	}

	public String PrecisionLow {
		get{ return _PrecisionLow; }
		set{ _PrecisionLow = value; }
	}

	public String PrecisionLowKey {
		get{ return _PrecisionLowKey; }
		set{ _PrecisionLowKey = value; }
	}

	public String PrecisionHigh {
		get{ return _PrecisionHigh; }
		set{ _PrecisionHigh = value; }
	}

	public String PrecisionHighKey {
		get{ return _PrecisionHighKey; }
		set{ _PrecisionHighKey = value; }
	}

	public String EventTarget1 {
		get{ return _EventTarget1; }
		set{ _EventTarget1 = value; }
	}

	public String EventTarget1Key {
		get{ return _EventTarget1Key; }
		set{ _EventTarget1Key = value; }
	}

	public String EventTarget2 {
		get{ return _EventTarget2; }
		set{ _EventTarget2 = value; }
	}

	public String EventTarget2Key {
		get{ return _EventTarget2Key; }
		set{ _EventTarget2Key = value; }
	}

	public String EventTarget3 {
		get{ return _EventTarget3; }
		set{ _EventTarget3 = value; }
	}

	public String EventTarget3Key {
		get{ return _EventTarget3Key; }
		set{ _EventTarget3Key = value; }
	}

	public String EventTarget4 {
		get{ return _EventTarget4; }
		set{ _EventTarget4 = value; }
	}

	public String EventTarget4Key {
		get{ return _EventTarget4Key; }
		set{ _EventTarget4Key = value; }
	}

	public String EventTarget5 {
		get{ return _EventTarget5; }
		set{ _EventTarget5 = value; }
	}

	public String EventTarget5Key {
		get{ return _EventTarget5Key; }
		set{ _EventTarget5Key = value; }
	}

	public String UnrestOutcomeTarget1 {
		get{ return _UnrestOutcomeTarget1; }
		set{ _UnrestOutcomeTarget1 = value; }
	}

	public String UnrestOutcomeTarget2 {
		get{ return _UnrestOutcomeTarget2; }
		set{ _UnrestOutcomeTarget2 = value; }
	}

	public String UnrestOutcomeTarget3 {
		get{ return _UnrestOutcomeTarget3; }
		set{ _UnrestOutcomeTarget3 = value; }
	}

	public String UnrestOutcomeTarget4 {
		get{ return _UnrestOutcomeTarget4; }
		set{ _UnrestOutcomeTarget4 = value; }
	}

	public String UnrestOutcomeTarget5 {
		get{ return _UnrestOutcomeTarget5; }
		set{ _UnrestOutcomeTarget5 = value; }
	}

	public String Dependencies {
		get{ return _Dependencies; }
		set{ _Dependencies = value; }
	}

	public string[] Conditions {
		get{ return _Conditions; }
		set{ _Conditions = value; }
	}

	public String PotentialDependencies {
		get{ return _PotentialDependencies; }
		set{ _PotentialDependencies = value; }
	}

	public string[] PotentialConditions {
		get{ return _PotentialConditions; }
		set{ _PotentialConditions = value; }
	}

	/// <summary>
	/// Effects is held as a list of raw strings; this class neither parses nor orders them beyond
	/// the order they are stored in.
	/// </summary>
	public string[] Effects {
		get{ return _Effects; }
		set{ _Effects = value; }
	}

	public String MusicTrackOneShot {
		get{ return _MusicTrackOneShot; }
		set{ _MusicTrackOneShot = value; }
	}

	public bool WIP {
		get{ return _WIP; }
		set{ _WIP = value; }
	}

	public string[] Tag {
		get{ return _Tag; }
		set{ _Tag = value; }
	}

	public String StartChapter {
		get{ return _StartChapter; }
		set{ _StartChapter = value; }
	}

	public bool UseEndGameGraphics {
		get{ return _UseEndGameGraphics; }
		set{ _UseEndGameGraphics = value; }
	}

	public bool ShowGameStats {
		get{ return _ShowGameStats; }
		set{ _ShowGameStats = value; }
	}

	public String Backup02 {
		get{ return _Backup02; }
		set{ _Backup02 = value; }
	}

	public String Backup03 {
		get{ return _Backup03; }
		set{ _Backup03 = value; }
	}

	public String Backup04 {
		get{ return _Backup04; }
		set{ _Backup04 = value; }
	}

	public String Backup05 {
		get{ return _Backup05; }
		set{ _Backup05 = value; }
	}


}
