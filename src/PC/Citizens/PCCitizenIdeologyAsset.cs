/*
 * Ideology asset holding colour and sprite lists, plus lookups for its icon and its localized name
 * and description, all keyed by the data row's ID.
 */
using System.Collections.Generic;
using PC.Extensions;
using PC.Mods;
using UnityEngine;
using IXRANEX;
namespace PC.Citizens
{
	public class PCCitizenIdeologyAsset : VMAsset<PCDataCitizenIdeologiesTuple>
	{
		[SerializeField]
		public List<Color> MainColors { get; set; }

		[SerializeField]
		public List<Color> SecondaryColors { get; set; }

		[SerializeField]
		public List<Sprite> EmblemAttributes { get; set; }

		[SerializeField]
		public List<Sprite> DecorationAttributes { get; set; }

		[SerializeField]
		private Sprite Icon { get; set; }

		public Sprite GetIcon
		{
			get
			{
				Sprite sprite;
				// A sprite that mods registered under the same ID takes precedence over the
				// serialized Icon.
				return PCModsManager.TryGetSprite(base.Data.ID, out sprite) ? sprite : Icon;
			}
		}

		public string GetLocalizedName()
		{
			// The key is built as Ideologies/<ID>_Name; the description uses the same pattern with
			// the _Description suffix.
			return ("Ideologies/" + base.Data.ID + "_Name").GetTranslationFromId();
		}

		public string GetLocalizedDescription()
		{
			return ("Ideologies/" + base.Data.ID + "_Description").GetTranslationFromId();
		}
	}
}
