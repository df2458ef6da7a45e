/*
 * Holds one row of choice or event data as a Unity-serializable record. Each value sits in a
 * private field marked [SerializeField] and is exposed through a get/set property. Every property
 * except ForcedEventTime passes its value through unchanged. ForcedEventTime keeps a float in
 * tenths but reads and writes an int, and any negative value means off. When the tuple is built
 * with new, strings start null, arrays start empty, and numbers and flags start at zero or false.
 * Nothing here checks ranges, uniqueness or links between fields, such as a text and its key.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

#region Preamble
#pragma warning disable 0105
using System;
using UnityEngine;
using UnityQuickSheet;
#pragma warning restore 0105
#endregion

/// <summary>
/// My sheet 2 tuple. 
/// </summary>
[Serializable]
public class PCDataChoicesTuple : IBaseData
{
    /// <summary>
    /// The attribute makes Unity serialize this private field even though it is not public. The ID
    /// property reads and writes it with no check, so null, empty or duplicate IDs are kept exactly
    /// as given.
    /// </summary>
    [SerializeField]
    string _ID;
    //index: ID

    public string ID
    {
        get
        {
            return this._ID;
        }
        set
        {
            // The setter has no side effects and no validation. Every other pass-through property
            // in this class works the same way, so a value read back is always the last value
            // written.
            this._ID = value;
        }
    }

    /// <summary>
    /// Parent is a plain string; no code here checks that it matches the ID of any other tuple.
    /// </summary>
    [SerializeField]
    string _Parent;
    //index: Parent

    public string Parent
    {
        get
        {
            return this._Parent;
        }
        set
        {
            this._Parent = value;
        }
    }

    /// <summary>
    /// Child has no initializer either, so a tuple made with new holds null here until something
    /// assigns it.
    /// </summary>
    [SerializeField]
    string _Child;
    //index: Child

    public string Child
    {
        get
        {
            return this._Child;
        }
        set
        {
            this._Child = value;
        }
    }

    /// <summary>
    /// ChildRandom2 to ChildRandom5 repeat the Child pattern. They are independent strings, and the
    /// setters enforce no order, uniqueness or non-empty rule across them or against Child.
    /// </summary>
    [SerializeField]
    string _ChildRandom2;
    //index: ChildRandom2

    public string ChildRandom2
    {
        get
        {
            return this._ChildRandom2;
        }
        set
        {
            this._ChildRandom2 = value;
        }
    }

    [SerializeField]
    string _ChildRandom3;
    //index: ChildRandom3

    public string ChildRandom3
    {
        get
        {
            return this._ChildRandom3;
        }
        set
        {
            this._ChildRandom3 = value;
        }
    }

    [SerializeField]
    string _ChildRandom4;
    //index: ChildRandom4

    public string ChildRandom4
    {
        get
        {
            return this._ChildRandom4;
        }
        set
        {
            this._ChildRandom4 = value;
        }
    }

    [SerializeField]
    string _ChildRandom5;
    //index: ChildRandom5

    public string ChildRandom5
    {
        get
        {
            return this._ChildRandom5;
        }
        set
        {
            this._ChildRandom5 = value;
        }
    }

    /// <summary>
    /// Priority defaults to 0 and accepts any int, negative values included; nothing here sorts or
    /// compares tuples by it.
    /// </summary>
    [SerializeField]
    int _Priority = 0;
    //index: Priority

    public int Priority
    {
        get
        {
            return this._Priority;
        }
        set
        {
            this._Priority = value;
        }
    }

    /// <summary>
    /// Both probability fields default to 0 and accept any float. Nothing here clamps them to a
    /// 0..1 range, so values like 1.5 or -0.2 are stored and returned unchanged.
    /// </summary>
    [SerializeField]
    float _PresenceProbablility = 0;
    //index: PresenceProbablility

    public float PresenceProbablility
    {
        get
        {
            return this._PresenceProbablility;
        }
        set
        {
            this._PresenceProbablility = value;
        }
    }

    [SerializeField]
    float _ProbabilityToRunVsReroll = 0;
    //index: ProbabilityToRunVsReroll

    public float ProbabilityToRunVsReroll
    {
        get
        {
            return this._ProbabilityToRunVsReroll;
        }
        set
        {
            this._ProbabilityToRunVsReroll = value;
        }
    }

    /// <summary>
    /// Starts as an empty array rather than null, so a freshly built tuple can be looped over at
    /// once.
    /// </summary>
    [SerializeField]
    string[] _ChoicesSuggestions = new string[0];
    //index: ChoicesSuggestions

    public string[] ChoicesSuggestions
    {
        get
        {
            // Returns the stored array object itself, not a copy, so changing an element through
            // this getter changes the tuple.
            return this._ChoicesSuggestions;
        }
        set
        {
            // Assigning replaces the stored reference. A null assigned here is kept, and the
            // getter then returns null instead of the empty default.
            this._ChoicesSuggestions = value;
        }
    }

    /// <summary>
    /// Holds a time in tenths. The int property multiplies by 0.1 on write and divides by 0.1 on
    /// read. new float() is 0f, so a fresh tuple reads 0, not the -1 used for off.
    /// </summary>
    [SerializeField]
    float _ForcedEventTime = new float();
    //index: ForcedEventTime

    public int ForcedEventTime
    {
        get
        {
            // Any negative stored value, such as -1 or a serialized -0.5, reads back as -1, so
            // callers see a single off marker.
            if (_ForcedEventTime < 0f) // < 0.0f is deactivated
                return -1;
            // Dividing by 0.1f and rounding recovers the int that was written. Setting 25 stores
            // about 2.5f, 2.5f / 0.1f comes out near 25, and RoundToInt turns that into exactly
            // 25. A stored 0.37 reads as 4.
            return Mathf.RoundToInt(_ForcedEventTime / 0.1f);
        }
        set
        {
            // Every negative input collapses to -1.0f, so -5 and -1 are stored alike. The int is
            // converted to float before scaling, so 7 is stored as about 0.7f.
            _ForcedEventTime = value < 0 ? -1.0f : value * 0.1f;
        }
    }

    /// <summary>
    /// StartingEvent and the flags after it are independent bools that default to false. No setter
    /// stops several of them from being true at once, for example both Minievent and MajorEvent.
    /// </summary>
    [SerializeField]
    bool _StartingEvent = false;
    //index: StartingEvent

    public bool StartingEvent
    {
        get
        {
            return this._StartingEvent;
        }
        set
        {
            this._StartingEvent = value;
        }
    }

    [SerializeField]
    bool _ExplorationEvent = false;
    //index: ExplorationEvent

    public bool ExplorationEvent
    {
        get
        {
            return this._ExplorationEvent;
        }
        set
        {
            this._ExplorationEvent = value;
        }
    }

    [SerializeField]
    bool _QuestEvent = false;
    //index: QuestEvent

    public bool QuestEvent
    {
        get
        {
            return this._QuestEvent;
        }
        set
        {
            this._QuestEvent = value;
        }
    }

    /// <summary>
    /// Repeat and RepeatInterval are stored separately. Setting one does not change the other, so a
    /// tuple can have Repeat false with a nonzero interval, or the reverse.
    /// </summary>
    [SerializeField]
    bool _Repeat = false;
    //index: Repeat

    public bool Repeat
    {
        get
        {
            return this._Repeat;
        }
        set
        {
            this._Repeat = value;
        }
    }

    /// <summary>
    /// RepeatInterval defaults to 0 and accepts any int, negative included.
    /// </summary>
    [SerializeField]
    int _RepeatInterval = 0;
    //index: RepeatInterval

    public int RepeatInterval
    {
        get
        {
            return this._RepeatInterval;
        }
        set
        {
            this._RepeatInterval = value;
        }
    }

    [SerializeField]
    bool _Silent = false;
    //index: Silent

    public bool Silent
    {
        get
        {
            return this._Silent;
        }
        set
        {
            this._Silent = value;
        }
    }

    [SerializeField]
    bool _Minievent = false;
    //index: Minievent

    public bool Minievent
    {
        get
        {
            return this._Minievent;
        }
        set
        {
            this._Minievent = value;
        }
    }

    [SerializeField]
    bool _MajorEvent = false;
    //index: MajorEvent

    public bool MajorEvent
    {
        get
        {
            return this._MajorEvent;
        }
        set
        {
            this._MajorEvent = value;
        }
    }

    /// <summary>
    /// IsCollectable and IsInstant default to false and are plain flags with no link to the
    /// event-type flags above.
    /// </summary>
    [SerializeField]
    bool _IsCollectable = false;
    //index: IsCollectable

    public bool IsCollectable
    {
        get
        {
            return this._IsCollectable;
        }
        set
        {
            this._IsCollectable = value;
        }
    }

    [SerializeField]
    bool _IsInstant = false;
    //index: IsInstant

    public bool IsInstant
    {
        get
        {
            return this._IsInstant;
        }
        set
        {
            this._IsInstant = value;
        }
    }

    /// <summary>
    /// ForceWithoutMarker is a plain flag. No code here clears or checks LocationMarker when it is
    /// set.
    /// </summary>
    [SerializeField]
    bool _ForceWithoutMarker = false;
    //index: ForceWithoutMarker

    public bool ForceWithoutMarker
    {
        get
        {
            return this._ForceWithoutMarker;
        }
        set
        {
            this._ForceWithoutMarker = value;
        }
    }

    /// <summary>
    /// LocationMarker and LocationToRememberID are free strings with no format check.
    /// </summary>
    [SerializeField]
    string _LocationMarker;
    //index: LocationMarker

    public string LocationMarker
    {
        get
        {
            return this._LocationMarker;
        }
        set
        {
            this._LocationMarker = value;
        }
    }

    [SerializeField]
    string _LocationToRememberID;
    //index: LocationToRememberID

    public string LocationToRememberID
    {
        get
        {
            return this._LocationToRememberID;
        }
        set
        {
            this._LocationToRememberID = value;
        }
    }

    /// <summary>
    /// ActorID is a plain string; nothing here checks it against any other table.
    /// </summary>
    [SerializeField]
    string _ActorID;
    //index: ActorID

    public string ActorID
    {
        get
        {
            return this._ActorID;
        }
        set
        {
            this._ActorID = value;
        }
    }

    /// <summary>
    /// EventHeader and Body each sit next to a LocalizationKey field. Setting the text leaves the
    /// key unchanged and setting the key leaves the text unchanged, so a caller that changes one
    /// must change its partner too.
    /// </summary>
    [SerializeField]
    string _EventHeader;
    //index: EventHeader

    public string EventHeader
    {
        get
        {
            return this._EventHeader;
        }
        set
        {
            this._EventHeader = value;
        }
    }

    [SerializeField]
    string _EventHeaderLocalizationKey;
    //index: EventHeaderLocalizationKey

    public string EventHeaderLocalizationKey
    {
        get
        {
            return this._EventHeaderLocalizationKey;
        }
        set
        {
            this._EventHeaderLocalizationKey = value;
        }
    }

    [SerializeField]
    string _Body;
    //index: Body

    public string Body
    {
        get
        {
            return this._Body;
        }
        set
        {
            this._Body = value;
        }
    }

    [SerializeField]
    string _BodyLocalizationKey;
    //index: BodyLocalizationKey

    public string BodyLocalizationKey
    {
        get
        {
            return this._BodyLocalizationKey;
        }
        set
        {
            this._BodyLocalizationKey = value;
        }
    }

    /// <summary>
    /// SubheaderNameKey stands alone, with no matching text field in this class.
    /// </summary>
    [SerializeField]
    string _SubheaderNameKey;
    //index: SubheaderNameKey

    public string SubheaderNameKey
    {
        get
        {
            return this._SubheaderNameKey;
        }
        set
        {
            this._SubheaderNameKey = value;
        }
    }

    /// <summary>
    /// The index note gives DisableHubComments, a different name from the NoCommentsHub field and
    /// property. Renaming either one leaves the other as it is. The flag defaults to false.
    /// </summary>
    [SerializeField]
    bool _NoCommentsHub = false;
    //index: DisableHubComments

    public bool NoCommentsHub
    {
        get
        {
            return this._NoCommentsHub;
        }
        set
        {
            this._NoCommentsHub = value;
        }
    }

    /// <summary>
    /// OldWorldAutocracy, OldWorldLiberty, NewWorldAutocracy and NewWorldLiberty each pair a text
    /// field with a Key field. As with the header and body, the two halves of each pair are set
    /// independently.
    /// </summary>
    [SerializeField]
    string _OldWorldAutocracy;
    //index: OldWorldAutocracy

    public string OldWorldAutocracy
    {
        get
        {
            return this._OldWorldAutocracy;
        }
        set
        {
            this._OldWorldAutocracy = value;
        }
    }

    [SerializeField]
    string _OldWorldAutocracyKey;
    //index: OldWorldAutocracyKey

    public string OldWorldAutocracyKey
    {
        get
        {
            return this._OldWorldAutocracyKey;
        }
        set
        {
            this._OldWorldAutocracyKey = value;
        }
    }

    [SerializeField]
    string _OldWorldLiberty;
    //index: OldWorldLiberty

    public string OldWorldLiberty
    {
        get
        {
            return this._OldWorldLiberty;
        }
        set
        {
            this._OldWorldLiberty = value;
        }
    }

    [SerializeField]
    string _OldWorldLibertyKey;
    //index: OldWorldLibertyKey

    public string OldWorldLibertyKey
    {
        get
        {
            return this._OldWorldLibertyKey;
        }
        set
        {
            this._OldWorldLibertyKey = value;
        }
    }

    [SerializeField]
    string _NewWorldAutocracy;
    //index: NewWorldAutocracy

    public string NewWorldAutocracy
    {
        get
        {
            return this._NewWorldAutocracy;
        }
        set
        {
            this._NewWorldAutocracy = value;
        }
    }

    [SerializeField]
    string _NewWorldAutocracyKey;
    //index: NewWorldAutocracyKey

    public string NewWorldAutocracyKey
    {
        get
        {
            return this._NewWorldAutocracyKey;
        }
        set
        {
            this._NewWorldAutocracyKey = value;
        }
    }

    [SerializeField]
    string _NewWorldLiberty;
    //index: NewWorldLiberty

    public string NewWorldLiberty
    {
        get
        {
            return this._NewWorldLiberty;
        }
        set
        {
            this._NewWorldLiberty = value;
        }
    }

    [SerializeField]
    string _NewWorldLibertyKey;
    //index: NewWorldLibertyKey

    public string NewWorldLibertyKey
    {
        get
        {
            return this._NewWorldLibertyKey;
        }
        set
        {
            this._NewWorldLibertyKey = value;
        }
    }

    /// <summary>
    /// The four UnrestOutcome strings use the OWA, OWL, NWA and NWL suffixes. Unlike the world
    /// texts above, they have no Key partners.
    /// </summary>
    [SerializeField]
    string _UnrestOutcomeOWA;
    //index: UnrestOutcomeOWA

    public string UnrestOutcomeOWA
    {
        get
        {
            return this._UnrestOutcomeOWA;
        }
        set
        {
            this._UnrestOutcomeOWA = value;
        }
    }

    [SerializeField]
    string _UnrestOutcomeOWL;
    //index: UnrestOutcomeOWL

    public string UnrestOutcomeOWL
    {
        get
        {
            return this._UnrestOutcomeOWL;
        }
        set
        {
            this._UnrestOutcomeOWL = value;
        }
    }

    [SerializeField]
    string _UnrestOutcomeNWA;
    //index: UnrestOutcomeNWA

    public string UnrestOutcomeNWA
    {
        get
        {
            return this._UnrestOutcomeNWA;
        }
        set
        {
            this._UnrestOutcomeNWA = value;
        }
    }

    [SerializeField]
    string _UnrestOutcomeNWL;
    //index: UnrestOutcomeNWL

    public string UnrestOutcomeNWL
    {
        get
        {
            return this._UnrestOutcomeNWL;
        }
        set
        {
            this._UnrestOutcomeNWL = value;
        }
    }

    /// <summary>
    /// Discipline, Education, Expression, Fortitude and Precision each have a Low and a High text,
    /// and each text has its own Key field. All of them are pass-through strings with null as their
    /// starting value.
    /// </summary>
    [SerializeField]
    string _DisciplineLow;
    //index: DisciplineLow

    public string DisciplineLow
    {
        get
        {
            return this._DisciplineLow;
        }
        set
        {
            this._DisciplineLow = value;
        }
    }

    [SerializeField]
    string _DisciplineLowKey;
    //index: DisciplineLowKey

    public string DisciplineLowKey
    {
        get
        {
            return this._DisciplineLowKey;
        }
        set
        {
            this._DisciplineLowKey = value;
        }
    }

    [SerializeField]
    string _DisciplineHigh;
    //index: DisciplineHigh

    public string DisciplineHigh
    {
        get
        {
            return this._DisciplineHigh;
        }
        set
        {
            this._DisciplineHigh = value;
        }
    }

    [SerializeField]
    string _DisciplineHighKey;
    //index: DisciplineHighKey

    public string DisciplineHighKey
    {
        get
        {
            return this._DisciplineHighKey;
        }
        set
        {
            this._DisciplineHighKey = value;
        }
    }

    [SerializeField]
    string _EducationLow;
    //index: EducationLow

    public string EducationLow
    {
        get
        {
            return this._EducationLow;
        }
        set
        {
            this._EducationLow = value;
        }
    }

    [SerializeField]
    string _EducationLowKey;
    //index: EducationLowKey

    public string EducationLowKey
    {
        get
        {
            return this._EducationLowKey;
        }
        set
        {
            this._EducationLowKey = value;
        }
    }

    [SerializeField]
    string _EducationHigh;
    //index: EducationHigh

    public string EducationHigh
    {
        get
        {
            return this._EducationHigh;
        }
        set
        {
            this._EducationHigh = value;
        }
    }

    [SerializeField]
    string _EducationHighKey;
    //index: EducationHighKey

    public string EducationHighKey
    {
        get
        {
            return this._EducationHighKey;
        }
        set
        {
            this._EducationHighKey = value;
        }
    }

    [SerializeField]
    string _ExpressionLow;
    //index: ExpressionLow

    public string ExpressionLow
    {
        get
        {
            return this._ExpressionLow;
        }
        set
        {
            this._ExpressionLow = value;
        }
    }

    [SerializeField]
    string _ExpressionLowKey;
    //index: ExpressionLowKey

    public string ExpressionLowKey
    {
        get
        {
            return this._ExpressionLowKey;
        }
        set
        {
            this._ExpressionLowKey = value;
        }
    }

    [SerializeField]
    string _ExpressionHigh;
    //index: ExpressionHigh

    public string ExpressionHigh
    {
        get
        {
            return this._ExpressionHigh;
        }
        set
        {
            this._ExpressionHigh = value;
        }
    }

    [SerializeField]
    string _ExpressionHighKey;
    //index: ExpressionHighKey

    public string ExpressionHighKey
    {
        get
        {
            return this._ExpressionHighKey;
        }
        set
        {
            this._ExpressionHighKey = value;
        }
    }

    [SerializeField]
    string _FortitudeLow;
    //index: FortitudeLow

    public string FortitudeLow
    {
        get
        {
            return this._FortitudeLow;
        }
        set
        {
            this._FortitudeLow = value;
        }
    }

    [SerializeField]
    string _FortitudeLowKey;
    //index: FortitudeLowKey

    public string FortitudeLowKey
    {
        get
        {
            return this._FortitudeLowKey;
        }
        set
        {
            this._FortitudeLowKey = value;
        }
    }

    [SerializeField]
    string _FortitudeHigh;
    //index: FortitudeHigh

    public string FortitudeHigh
    {
        get
        {
            return this._FortitudeHigh;
        }
        set
        {
            this._FortitudeHigh = value;
        }
    }

    [SerializeField]
    string _FortitudeHighKey;
    //index: FortitudeHighKey

    public string FortitudeHighKey
    {
        get
        {
            return this._FortitudeHighKey;
        }
        set
        {
            this._FortitudeHighKey = value;
        }
    }

    [SerializeField]
    string _PrecisionLow;
    //index: PrecisionLow

    public string PrecisionLow
    {
        get
        {
            return this._PrecisionLow;
        }
        set
        {
            this._PrecisionLow = value;
        }
    }

    [SerializeField]
    string _PrecisionLowKey;
    //index: PrecisionLowKey

    public string PrecisionLowKey
    {
        get
        {
            return this._PrecisionLowKey;
        }
        set
        {
            this._PrecisionLowKey = value;
        }
    }

    [SerializeField]
    string _PrecisionHigh;
    //index: PrecisionHigh

    public string PrecisionHigh
    {
        get
        {
            return this._PrecisionHigh;
        }
        set
        {
            this._PrecisionHigh = value;
        }
    }

    [SerializeField]
    string _PrecisionHighKey;
    //index: PrecisionHighKey

    public string PrecisionHighKey
    {
        get
        {
            return this._PrecisionHighKey;
        }
        set
        {
            this._PrecisionHighKey = value;
        }
    }

    /// <summary>
    /// EventTarget1 to EventTarget5 each pair a text with a Key field. The numbering exists only in
    /// the names, and no code here relates a target to the UnrestOutcomeTarget with the same
    /// number.
    /// </summary>
    [SerializeField]
    string _EventTarget1;
    //index: EventTarget1

    public string EventTarget1
    {
        get
        {
            return this._EventTarget1;
        }
        set
        {
            this._EventTarget1 = value;
        }
    }

    [SerializeField]
    string _EventTarget1Key;
    //index: EventTarget1Key

    public string EventTarget1Key
    {
        get
        {
            return this._EventTarget1Key;
        }
        set
        {
            this._EventTarget1Key = value;
        }
    }

    [SerializeField]
    string _EventTarget2;
    //index: EventTarget2

    public string EventTarget2
    {
        get
        {
            return this._EventTarget2;
        }
        set
        {
            this._EventTarget2 = value;
        }
    }

    [SerializeField]
    string _EventTarget2Key;
    //index: EventTarget2Key

    public string EventTarget2Key
    {
        get
        {
            return this._EventTarget2Key;
        }
        set
        {
            this._EventTarget2Key = value;
        }
    }

    [SerializeField]
    string _EventTarget3;
    //index: EventTarget3

    public string EventTarget3
    {
        get
        {
            return this._EventTarget3;
        }
        set
        {
            this._EventTarget3 = value;
        }
    }

    [SerializeField]
    string _EventTarget3Key;
    //index: EventTarget3Key

    public string EventTarget3Key
    {
        get
        {
            return this._EventTarget3Key;
        }
        set
        {
            this._EventTarget3Key = value;
        }
    }

    [SerializeField]
    string _EventTarget4;
    //index: EventTarget4

    public string EventTarget4
    {
        get
        {
            return this._EventTarget4;
        }
        set
        {
            this._EventTarget4 = value;
        }
    }

    [SerializeField]
    string _EventTarget4Key;
    //index: EventTarget4Key

    public string EventTarget4Key
    {
        get
        {
            return this._EventTarget4Key;
        }
        set
        {
            this._EventTarget4Key = value;
        }
    }

    [SerializeField]
    string _EventTarget5;
    //index: EventTarget5

    public string EventTarget5
    {
        get
        {
            return this._EventTarget5;
        }
        set
        {
            this._EventTarget5 = value;
        }
    }

    [SerializeField]
    string _EventTarget5Key;
    //index: EventTarget5Key

    public string EventTarget5Key
    {
        get
        {
            return this._EventTarget5Key;
        }
        set
        {
            this._EventTarget5Key = value;
        }
    }

    /// <summary>
    /// UnrestOutcomeTarget1 to UnrestOutcomeTarget5 are single strings with no Key partners and no
    /// initializer.
    /// </summary>
    [SerializeField]
    string _UnrestOutcomeTarget1;
    //index: UnrestOutcomeTarget1

    public string UnrestOutcomeTarget1
    {
        get
        {
            return this._UnrestOutcomeTarget1;
        }
        set
        {
            this._UnrestOutcomeTarget1 = value;
        }
    }

    [SerializeField]
    string _UnrestOutcomeTarget2;
    //index: UnrestOutcomeTarget2

    public string UnrestOutcomeTarget2
    {
        get
        {
            return this._UnrestOutcomeTarget2;
        }
        set
        {
            this._UnrestOutcomeTarget2 = value;
        }
    }

    [SerializeField]
    string _UnrestOutcomeTarget3;
    //index: UnrestOutcomeTarget3

    public string UnrestOutcomeTarget3
    {
        get
        {
            return this._UnrestOutcomeTarget3;
        }
        set
        {
            this._UnrestOutcomeTarget3 = value;
        }
    }

    [SerializeField]
    string _UnrestOutcomeTarget4;
    //index: UnrestOutcomeTarget4

    public string UnrestOutcomeTarget4
    {
        get
        {
            return this._UnrestOutcomeTarget4;
        }
        set
        {
            this._UnrestOutcomeTarget4 = value;
        }
    }

    [SerializeField]
    string _UnrestOutcomeTarget5;
    //index: UnrestOutcomeTarget5

    public string UnrestOutcomeTarget5
    {
        get
        {
            return this._UnrestOutcomeTarget5;
        }
        set
        {
            this._UnrestOutcomeTarget5 = value;
        }
    }

    /// <summary>
    /// Dependencies is held as one string, while Conditions is a string array.
    /// PotentialDependencies and PotentialConditions below repeat the same split.
    /// </summary>
    [SerializeField]
    string _Dependencies;
    //index: Dependencies

    public string Dependencies
    {
        get
        {
            return this._Dependencies;
        }
        set
        {
            this._Dependencies = value;
        }
    }

    /// <summary>
    /// Conditions, PotentialConditions, Effects and Tag all start as empty arrays. Like
    /// ChoicesSuggestions, their getters return the stored array itself.
    /// </summary>
    [SerializeField]
    string[] _Conditions = new string[0];
    //index: Conditions

    public string[] Conditions
    {
        get
        {
            return this._Conditions;
        }
        set
        {
            // No copy is made, so the caller's array becomes the stored one and later edits the
            // caller makes to it show through this tuple.
            this._Conditions = value;
        }
    }

    [SerializeField]
    string _PotentialDependencies;
    //index: PotentialDependencies

    public string PotentialDependencies
    {
        get
        {
            return this._PotentialDependencies;
        }
        set
        {
            this._PotentialDependencies = value;
        }
    }

    [SerializeField]
    string[] _PotentialConditions = new string[0];
    //index: PotentialConditions

    public string[] PotentialConditions
    {
        get
        {
            return this._PotentialConditions;
        }
        set
        {
            this._PotentialConditions = value;
        }
    }

    [SerializeField]
    string[] _Effects = new string[0];
    //index: Effects

    public string[] Effects
    {
        get
        {
            return this._Effects;
        }
        set
        {
            this._Effects = value;
        }
    }

    /// <summary>
    /// MusicTrackOneShot is a plain string with no check.
    /// </summary>
    [SerializeField]
    string _MusicTrackOneShot;
    //index: MusicTrackOneShot

    public string MusicTrackOneShot
    {
        get
        {
            return this._MusicTrackOneShot;
        }
        set
        {
            this._MusicTrackOneShot = value;
        }
    }

    /// <summary>
    /// WIP defaults to false, and nothing in this class acts on it.
    /// </summary>
    [SerializeField]
    bool _WIP = false;
    //index: WIP

    public bool WIP
    {
        get
        {
            return this._WIP;
        }
        set
        {
            this._WIP = value;
        }
    }

    /// <summary>
    /// Tag is an array, so one tuple can carry any number of tags, including none.
    /// </summary>
    [SerializeField]
    string[] _Tag = new string[0];
    //index: Tag

    public string[] Tag
    {
        get
        {
            return this._Tag;
        }
        set
        {
            this._Tag = value;
        }
    }



    /// <summary>
    /// StartChapter is a plain string. UseEndGameGraphics and ShowGameStats after it are flags that
    /// default to false.
    /// </summary>
    [SerializeField]
    string _StartChapter;
    //index: StartChapter

    public string StartChapter
    {
        get
        {
            return this._StartChapter;
        }
        set
        {
            this._StartChapter = value;
        }
    }

    [SerializeField]
    bool _UseEndGameGraphics = false;
    //index: UseEndGameGraphics

    public bool UseEndGameGraphics
    {
        get
        {
            return this._UseEndGameGraphics;
        }
        set
        {
            this._UseEndGameGraphics = value;
        }
    }

    [SerializeField]
    bool _ShowGameStats = false;
    //index: ShowGameStats

    public bool ShowGameStats
    {
        get
        {
            return this._ShowGameStats;
        }
        set
        {
            this._ShowGameStats = value;
        }
    }

    /// <summary>
    /// Backup02 to Backup05 are plain strings with the same pass-through accessors as the rest of
    /// the class.
    /// </summary>
    [SerializeField]
    string _Backup02;
    //index: Backup02

    public string Backup02
    {
        get
        {
            return this._Backup02;
        }
        set
        {
            this._Backup02 = value;
        }
    }

    [SerializeField]
    string _Backup03;
    //index: Backup03

    public string Backup03
    {
        get
        {
            return this._Backup03;
        }
        set
        {
            this._Backup03 = value;
        }
    }

    [SerializeField]
    string _Backup04;
    //index: Backup04

    public string Backup04
    {
        get
        {
            return this._Backup04;
        }
        set
        {
            this._Backup04 = value;
        }
    }

    [SerializeField]
    string _Backup05;
    //index: Backup05

    public string Backup05
    {
        get
        {
            return this._Backup05;
        }
        set
        {
            this._Backup05 = value;
        }
    }
}
