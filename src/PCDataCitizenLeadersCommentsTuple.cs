using System;
using UnityEngine;
using UnityQuickSheet;

/// <summary>
/// One row of the citizen leaders comments sheet. Array fields start empty so a row with no entries
/// yields empty arrays rather than null.
/// </summary>
[System.Serializable]
public class PCDataCitizenLeadersCommentsTuple : IBaseData
{
    [SerializeField]
    private string _ID;
    [SerializeField]
    private int _NumberOfSnippets;
    [SerializeField]
    private float _CanReturnAfter;
    [SerializeField]
    private int _Priority;
    [SerializeField]
    private bool _Instant;
    [SerializeField]
    private string _Progress;
    [SerializeField]
    private string _Tradition;
    [SerializeField]
    private string _Collectivism;
    [SerializeField]
    private string _Individualism;
    [SerializeField]
    private string _Order;
    [SerializeField]
    private string _Freedom;
    [SerializeField]
    private string _OldWorldAutocracyKey;
    [SerializeField]
    private string _OldWorldLibertyKey;
    [SerializeField]
    private string _NewWorldAutocracyKey;
    [SerializeField]
    private string _NewWorldLibertyKey;
    [SerializeField]
    private string _DisciplineKey;
    [SerializeField]
    private string _EducationKey;
    [SerializeField]
    private string _FortitudeKey;
    [SerializeField]
    private string _PrecisionKey;
    [SerializeField]
    private string _ExpressionKey;
    [SerializeField]
    private string _ConditionsTarget1Key;
    [SerializeField]
    private string _ConditionsTarget2Key;
    [SerializeField]
    private string _ConditionsTarget3Key;
    [SerializeField]
    private string _Dependencies;
    [SerializeField]
    private string _HyperlinkBuildingID;
    [SerializeField]
    private bool _IsNowOrNever;
    /// <summary>
    /// Defaults to an empty array so a missing sheet cell never leaves this null.
    /// </summary>
    [SerializeField]
    private string[] _Conditions = new string[0];
    [SerializeField]
    private string[] _SetFlags = new string[0];
    [SerializeField]
    private string[] _RemoveFlags = new string[0];
    /// <summary>
    /// Each entry pairs a string (Item1) with an int (Item2).
    /// </summary>
    [SerializeField]
    private SetSongTuple[] _SetSong = new SetSongTuple[0];
    [SerializeField]
    private string[] _Tag = new string[0];

    
	///<summary>
    ///ID
	///</summary>
    public string ID
	{
		get { return _ID; }
		set{ _ID = value;}
	}
    
	///<summary>
    ///Number of quips linked to this comment
	///</summary>
    public int NumberOfSnippets
	{
		get { return _NumberOfSnippets; }
		set{ _NumberOfSnippets = value;}
	}

    /// <summary>
    /// Stored as a float in tenths but exposed as a whole count of tenths. Any negative stored
    /// value reads as -1, so -1 acts as a single sentinel for every negative input.
    /// </summary>
    public int CanReturnAfter
    {
        get
        {
            if (_CanReturnAfter < 0)
            {
                return -1;
            }

            // Divides by 0.1 and rounds to the nearest integer, since float tenths are inexact; a
            // stored 2.5 reads back as 25, and 0.30000001 still reads as 3.
            return Mathf.RoundToInt(_CanReturnAfter / 0.1f);

        }
        set
        {
            // Inverse of the getter: 25 is stored as 2.5 and any negative value is stored as -1. A
            // get after a set returns the same integer for non-negative values.
            _CanReturnAfter = value < 0 ? -1f : ((float)value) * 0.1f;
        }
    }

    ///<summary>
    ///Comments with higher priorities will be picked in favor of ones with higher priorities when selecting the next comment.
    ///
    ///For example, clan comments will be subordinated by tribe  comments, which will be subordinated to HighPriority comments, which will be subordinated by CriticalHighPriority comments.
	///</summary>
    public int Priority
	{
		get { return _Priority; }
		set{ _Priority = value;}
	}
    
	///<summary>
    ///Will not enter processor queue or be recorded in the log.
	///</summary>
    public bool Instant
	{
		get { return _Instant; }
		set{ _Instant = value;}
	}
    
	///<summary>
    ///Describes the leader's opinion on the city's progress. The higher the progress, the better off they think the tribe is. Between -6 and 6.
	///</summary>
    public string Progress
	{
		get { return _Progress; }
		set{ _Progress = value;}
	}
    
	///<summary>
    ///Describes the leader's opinion on the city's productivity through worshipping traditions. Between -4 to 4.
	///</summary>
    public string Tradition
	{
		get { return _Tradition; }
		set{ _Tradition = value;}
	}
    
	///<summary>
    ///Describes the leader's opinion on the city's productivity through worshipping collective organization. Between -4 to 4.
	///</summary>
    public string Collectivism
	{
		get { return _Collectivism; }
		set{ _Collectivism = value;}
	}
    
	///<summary>
    ///Describes the leader's opinion on the city's productivity through worshipping individual action. Between -4 to 4.
	///</summary>
    public string Individualism
	{
		get { return _Individualism; }
		set{ _Individualism = value;}
	}
    
	///<summary>
    ///Describes the leader's opinion on the city's order and stability. Between -6 to 6.
	///</summary>
    public string Order
	{
		get { return _Order; }
		set{ _Order = value;}
	}
    
	///<summary>
    ///Describes the leader's opinion on the city's freedoms and civil liberties. Between -6 to 6.
	///</summary>
    public string Freedom
	{
		get { return _Freedom; }
		set{ _Freedom = value;}
	}
    
	///<summary>
    ///Describes what the leader thinks about technological and social progress through tradition and collectivism, by Autocract traits. Between -3 to 3.
	///</summary>
    public string OldWorldAutocracyKey
	{
		get { return _OldWorldAutocracyKey; }
		set{ _OldWorldAutocracyKey = value;}
	}
    
	///<summary>
    ///Describes what the leader thinks about technological and social progress through tradition and individualism, by Liberal traits. Between -3 to 3.
	///</summary>
    public string OldWorldLibertyKey
	{
		get { return _OldWorldLibertyKey; }
		set{ _OldWorldLibertyKey = value;}
	}
    
	///<summary>
    ///Describes what the leader thinks about technological and social progress by collective action after rejecting the old world through Autocracy. Between -3 to 3.
	///</summary>
    public string NewWorldAutocracyKey
	{
		get { return _NewWorldAutocracyKey; }
		set{ _NewWorldAutocracyKey = value;}
	}
    
	///<summary>
    ///Describes what the leader thinks about technological and social progress by individual action after rejecting the old world through Liberalism. Between -3 to 3.
	///</summary>
    public string NewWorldLibertyKey
	{
		get { return _NewWorldLibertyKey; }
		set{ _NewWorldLibertyKey = value;}
	}
    
	///<summary>
    ///Describes the leader's opinion on the city's discipline. The higher their positions on Autocratic traits, the more noble the discipline is seen as. Between -3 to 3.
	///</summary>
    public string DisciplineKey
	{
		get { return _DisciplineKey; }
		set{ _DisciplineKey = value;}
	}
    
	///<summary>
    ///Describes the leader's position on education. The leader's positioning is different based on whatever this is educational or emperical. Between -3 to 3.
	///</summary>
    public string EducationKey
	{
		get { return _EducationKey; }
		set{ _EducationKey = value;}
	}
    
	///<summary>
    ///Describes the leader's position on hard work being virtuous or not. Between -3 to 5.
	///</summary>
    public string FortitudeKey
	{
		get { return _FortitudeKey; }
		set{ _FortitudeKey = value;}
	}
    
	///<summary>
    ///Describes the leader's position on padantry. Their positioning on Autocratic traits impacts how praiseworthy padantics are. Between -2 to 2.
	///</summary>
    public string PrecisionKey
	{
		get { return _PrecisionKey; }
		set{ _PrecisionKey = value;}
	}
    
	///<summary>
    ///Describes the leader's position on free expression of modernities. The more aligned they are to Liberal traits the more appreciative they are to free expression. Between -1 to 4.
	///</summary>
    public string ExpressionKey
	{
		get { return _ExpressionKey; }
		set{ _ExpressionKey = value;}
	}
    
	///<summary>
    ///Describes if the tethered condition is true. Between -6 to 0.
	///</summary>
    public string ConditionsTarget1Key
	{
		get { return _ConditionsTarget1Key; }
		set{ _ConditionsTarget1Key = value;}
	}
    
	///<summary>
    ///Describes if the bazaar condition is true. Between -6 to 0.
	///</summary>
    public string ConditionsTarget2Key
	{
		get { return _ConditionsTarget2Key; }
		set{ _ConditionsTarget2Key = value;}
	}

    ///<summary>
    ///Describes if the contaminated stockpile condition is true. Between -6 to 0.
    ///</summary>
    public string ConditionsTarget3Key
    {
        get { return _ConditionsTarget3Key; }
        set { _ConditionsTarget3Key = value; }
    }
    
	///<summary>
    ///NONE, ALL, ANY, ANONE, CLAN
	///</summary>
    public string Dependencies
	{
		get { return _Dependencies; }
		set{ _Dependencies = value;}
	}

    
	///<summary>
    ///Conditions
	///</summary>
    public string[] Conditions
	{
		get { return _Conditions; }
		set{ _Conditions = value;}
	}
    
	///<summary>
    ///HyperlinkBuildID
	///</summary>
    public string HyperlinkBuildingID
	{
		get { return _HyperlinkBuildingID; }
		set{ _HyperlinkBuildingID = value;}
	}
    
	///<summary>
    ///Dialogue Only: This comment will set the flags.
	///</summary>
    public string[] SetFlags
	{
		get { return _SetFlags; }
		set{ _SetFlags = value;}
	}
    
	///<summary>
    ///Dialogue Only: This comment will remove the stated flags.
	///</summary>
    public string[] RemoveFlags
	{
		get { return _RemoveFlags; }
		set{ _RemoveFlags = value;}
	}
    
	///<summary>
    ///Dialogue Only: This comment will set the song, but only if it's empty/off.
	///</summary>
    public SetSongTuple[] SetSong
	{
		get { return _SetSong; }
		set{ _SetSong = value;}
	}
    
	///<summary>
    ///If this comment mentions a gone leader, it cannot happen anymore.
	///</summary>
    public bool IsNowOrNever
	{
		get { return _IsNowOrNever; }
		set{ _IsNowOrNever = value;}
	}
    
	///<summary>
    ///= , ALL
	///</summary>
    public string[] Tag
	{
		get { return _Tag; }
		set{ _Tag = value;}
	}

        ///<summary>
        ///Tupple data is used for arrays of pairs
        ///</summary>
        [System.Serializable]
    public class SetSongTuple :BaseTupleClass {
        /// <summary>
        /// Field names Item1 and Item2 are kept as they are, since they are the serialized names on
        /// stored assets.
        /// </summary>
        public string Item1;
        public int Item2;
    
        public SetSongTuple() {}
        /// <summary>
        /// Expects at least two cells: the first is read as the string and the second is converted
        /// to int. Fewer cells throw an index error.
        /// </summary>
        public SetSongTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }        
    }
}
