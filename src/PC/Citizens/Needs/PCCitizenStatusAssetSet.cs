/*
 * Asset set of citizen statuses that also maps a status's problem tier to a display color.
 */
using PC.Extensions;
using UnityEngine;
using IXRANEX;

namespace PC.Citizens.Needs
{
	[CreateAssetMenu(fileName = "PCCitizenStatusesAssetSet", menuName = "PC/CitizenStatusesAssetSet")]
	public class PCCitizenStatusAssetSet : VMAssetSet<PCCitizenStatusAsset, PCDataCitizenStatusesSheet, PCDataCitizenStatusesTuple>
	{
		[SerializeField] private Color SevereTierStatusColor = Color.red;
		[SerializeField] public Color SeriousTierStatusColor = new Color(1, 0.5f, 0);

		/// <summary>
		/// Serious returns SeriousTierStatusColor, which defaults to (1, 0.5, 0), Severe returns
		/// SevereTierStatusColor, red by default, and every other tier returns white.
		/// </summary>
		public Color GetProblemTierColor(PCCitizenStatusAsset statusAsset)
		{
			switch (statusAsset.Data.ProblemTier)
			{
				case PCDataCitizenStatusesTuple.EProblemTier.Serious:
					return SeriousTierStatusColor;
				case PCDataCitizenStatusesTuple.EProblemTier.Severe:
					return SevereTierStatusColor;
				default:
					return Color.white;
			}
		}
	}
}
