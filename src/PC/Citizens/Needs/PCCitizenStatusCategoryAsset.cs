/*
 * Status category asset that provides a cached icon, filter information and the localization key
 * used for a demand task's description.
 */
using System;
using PC.Mods;
using UnityEngine;
using IXRANEX;

namespace PC.Citizens.Needs
{
	[CreateAssetMenu(fileName = "PCCitizenStatusCategoryAsset", menuName = "PC/CitizenStatusCategoryAsset")]
	public class PCCitizenStatusCategoryAsset : VMAsset<PCDataCitizenStatusesCategoriesTuple>
	{
		[SerializeField] Sprite Icon { get; set; }

		[NonSerialized] private Sprite _CachedIcon;
		[NonSerialized] private PCGameController CachedByGameInstance;
		/// <summary>
		/// Resolved again when nothing is cached or the game controller instance has changed; a mod
		/// sprite found for the category ID takes precedence over Icon.
		/// </summary>
		public Sprite GetIcon
		{
			get
			{ 
				if ( _CachedIcon == null || CachedByGameInstance != PCGameController.Instance)
				{
					CachedByGameInstance = PCGameController.Instance;
					_CachedIcon = PCModsManager.TryGetSprite(Data.ID, out var cachedIcon) ? cachedIcon : Icon;
				}
				return _CachedIcon;
			}
		}

		public bool HasFilter => Data.FilterType != PCDataCitizenStatusesCategoriesTuple.EFilterType.None;

		public PCDataCitizenStatusesCategoriesTuple.EFilterType FilterType => Data.FilterType;
		
		/// <summary>
		/// True only for toolbar-shown entries of type StatusCategory, excluding the two IDs named
		/// below.
		/// </summary>
		public  bool IsInStatusCategoryDemandTask => 
				Data.Type == PCDataCitizenStatusesCategoriesTuple.EType.StatusCategory && 
				Data.ShowStatusOnToolbar			&& 
				Data.ID !=  "Special_Overworked" && //skip OverworkedCategory
				Data.ID !=  "Injuries"; //skip HealthCategory
		
		/// <summary>
		/// IDs not listed here return an empty string.
		/// </summary>
		public string StatusCategoryDemandTaskLocKey()
		{
			switch (Data.ID)
			{
				case "Hunger":
					return LocalizationStaticKeys.LOGS_Task_Hunger_DemandDescription;
				case "Thirst":
					return LocalizationStaticKeys.LOGS_Task_Thirst_DemandDescription;
				case "Homelessness": //Homeless
					return LocalizationStaticKeys.LOGS_Task_Homelessness_DemandDescription;
				case "Health":
					return LocalizationStaticKeys.LOGS_Task_Health_DemandDescription;
				case "Poisoning":
					return LocalizationStaticKeys.LOGS_Task_Poisoning_DemandDescription;
			}

			return "";
		}
	}
}
