/*
 * Editor-filled palette that maps each ideology combination type to a list of tribe colors; list
 * lengths are free, and nothing here picks a color from a list.
 */
using System.Collections.Generic;
using PC.Citizens;
using UnityEngine;
using Sirenix.OdinInspector;

namespace PC.UI
{
	[CreateAssetMenu(fileName = "CitizenTribesVisualDefinition",
		menuName = "PC/VisualDefinitions/CitizenTribesVisualDefinition")]
	public class PCUICitizenTribesVisualDefinition : SerializedScriptableObject
	{
		[DictionaryDrawerSettings(KeyLabel = "Ideologies Combination Type", ValueLabel = "Colors")]
		public Dictionary<EIdeologyCombinationType, List<Color>> TribeColorPerIdeologyCombinationType =
			new Dictionary<EIdeologyCombinationType, List<Color>>();
	}
}
