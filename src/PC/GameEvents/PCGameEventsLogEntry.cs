/*
 * Serializable log entry holding a header text and a positive, negative or neutral type.
 * GetColouredHeader wraps the header in a rich-text colour tag. Positive and negative use the
 * colours from the injected defaults, so Initialize alone is not enough to render it.
 */
using System;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.GameEvents
{
	[Serializable]
	public class PCGameEventsLogEntry : VMSerializableScriptableObject
	{
		#region ZENJECT
		[Inject] private PCDefaults Defaults;
		#endregion

		[Multiline] public string Header = "";

		[field: SerializeField] public ELogType LogType { get; private set; }

		#region ENUMS
		public enum ELogType
		{
			Positive,
			Negative,
			Neutral,
		} 
		#endregion

		#region LIFETIME
		public void Initialize(string term, ELogType logType)
		{
			Header = term;
			LogType = logType;
		}
		#endregion

		#region UTILS
		private PCUICommonVisualDefinition CommonVisualDefinition => Defaults.CommonVisualDefinition;

		public string GetColouredHeader()
		{
			// Neutral keeps this fallback. A positive colour of pure green gives
			// "<color=#00FF00>header</color>", since ToHtmlStringRGB returns six hex digits
			// without "#".
			string hex = "white";
			switch (LogType)
			{
				case ELogType.Positive:
				hex = $"#{ColorUtility.ToHtmlStringRGB(CommonVisualDefinition.PositiveColor)}";
				break;
				case ELogType.Negative:
				hex = $"#{ColorUtility.ToHtmlStringRGB(CommonVisualDefinition.NegativeColor)}";
				break;
			}

			return $"<color={hex}>{Header}</color>";
		} 
		#endregion
	}
}
