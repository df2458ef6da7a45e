/*
 * Describes one status category row: display strings and their keys, visibility flags for
 * tooltips, billboards and the toolbar, an optional hyperlink building ID, and two enums giving
 * the category kind and a filter type. Each value is a serialized private field behind a plain
 * property.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenStatusesCategoriesTuple : IBaseData
{
	[SerializeField]
	private string _ID;
	
	[SerializeField]
	private string _Name;
	
	[SerializeField]
	private string _NameKey;
	
	/// <summary>
	/// Unity stores serialized data under the field name, so renaming _EType or any other
	/// underscore field orphans values already saved in assets, even though the public property is
	/// called Type.
	/// </summary>
	[SerializeField]
	private EType _EType;
	
	[SerializeField]
	private string _Description;
	
	[SerializeField]
	private string _DescriptionKey;
	
	[SerializeField]
	private string _DemandDescription;
	
	[SerializeField]
	private string _DemandDescripionKey;
	
	[SerializeField]
	private bool _Hidden;

    [SerializeField]
    private bool _ShowsOnBuildingTooltip;

    [SerializeField]
	private EFilterType _EFilterType;
	
	[SerializeField]
	private bool _ShowBillboardOnBuildings;
	
	[SerializeField]
	private string _HyperlinkBuildingID;
	
	[SerializeField]
	private bool _ShowStatusOnToolbar;

	
    public string ID
	{
		get { return _ID; }
		set{ _ID = value;}
	}
	
    public string Name
	{
		get { return _Name; }
		set{ _Name = value;}
	}
	
    public string NameKey
	{
		get { return _NameKey; }
		set{ _NameKey = value;}
	}
	
    public EType Type
	{
		get { return _EType; }
		set{ _EType = value;}
	}
	
    public string Description
	{
		get { return _Description; }
		set{ _Description = value;}
	}
	
    public string DescriptionKey
	{
		get { return _DescriptionKey; }
		set{ _DescriptionKey = value;}
	}
	
    public string DemandDescription
	{
		get { return _DemandDescription; }
		set{ _DemandDescription = value;}
	}
	
    public string DemandDescripionKey
	{
		get { return _DemandDescripionKey; }
		set{ _DemandDescripionKey = value;}
	}
	
    public bool Hidden
	{
		get { return _Hidden; }
		set{ _Hidden = value;}
	}

    public bool ShowsOnBuildingTooltip
    {
        get { return _ShowsOnBuildingTooltip; }
        set { _ShowsOnBuildingTooltip = value; }
    }

    public EFilterType FilterType
	{
		get { return _EFilterType; }
		set{ _EFilterType = value;}
	}
	
    public bool ShowBillboardOnBuildings
	{
		get { return _ShowBillboardOnBuildings; }
		set{ _ShowBillboardOnBuildings = value;}
	}
	
    public string HyperlinkBuildingID
	{
		get { return _HyperlinkBuildingID; }
		set{ _HyperlinkBuildingID = value;}
	}
	
    public bool ShowStatusOnToolbar
	{
		get { return _ShowStatusOnToolbar; }
		set{ _ShowStatusOnToolbar = value;}
	}


    /// <summary>
    /// Unity serializes enum fields by their underlying integer, so inserting or reordering members
    /// shifts the meaning of stored values; for example moving None first would turn saved
    /// HousesOnly entries (0) into None.
    /// </summary>
    public enum EFilterType{
        HousesOnly,
        None,
        WorkplaceOnly
    }

    /// <summary>
    /// Same ordering rule applies here: Issue is stored as 0 and StatusCategory as 3.
    /// </summary>
    public enum EType{
        Issue,
        Other,
        HighNeed,
        StatusCategory
    }

}
