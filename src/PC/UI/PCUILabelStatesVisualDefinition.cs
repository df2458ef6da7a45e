/*
 * Maps each logistic request state to a display name and color for labels.
 */
using System;
using System.Collections.Generic;
using PC.Logistics;
using UnityEngine;
using Sirenix.OdinInspector;

namespace PC.UI
{
	[CreateAssetMenu(fileName = "LabelStatesVisualDefinition",
		menuName = "PC/VisualDefinitions/LabelStatesVisualDefinition")]
	public class PCUILabelStatesVisualDefinition : SerializedScriptableObject
	{
		[DictionaryDrawerSettings(KeyLabel = "Logistic State", ValueLabel = "State")]
		public Dictionary<ELogisticRequestState, PCUILabelStateVisualData> LogisticStates =
			new Dictionary<ELogisticRequestState, PCUILabelStateVisualData>();
	}

	/// <summary>
	/// Plain serializable class, so each state's name and color are stored inline in the asset
	/// rather than as separate assets.
	/// </summary>
	[Serializable]
	public class PCUILabelStateVisualData
	{
		public String StateName;
		public Color StateColor;
	}
}
