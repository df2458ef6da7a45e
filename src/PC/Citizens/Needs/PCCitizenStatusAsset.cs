/*
 * Status asset whose icon is the sprite the mods manager returns for its ID, falling back to the
 * serialized Icon; the result is cached and resolved again when the cache is empty or
 * PCGameController.Instance has changed.
 */
using System;
using PC.Mods;
using UnityEngine;
using IXRANEX;

namespace PC.Citizens.Needs
{
	[CreateAssetMenu(fileName = "PCCitizenStatus", menuName = "PC/CitizenStatusAsset")]
	public class PCCitizenStatusAsset : VMAsset<PCDataCitizenStatusesTuple>
	{
		[SerializeField] private Sprite Icon { get; set; }

		[NonSerialized] private Sprite _CachedIcon;
		[NonSerialized] private PCGameController CachedByGameInstance;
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
	}
}
