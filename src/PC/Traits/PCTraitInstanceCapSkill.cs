/*
 * Caps tribe skills to fixed ranges. ParseData reads each StringValues entry as "min:max" for the
 * skill at the same TargetIDs position, and CapSkill applies or lifts those caps for one tribe.
 * Effects run on all affected tribes globally, or on a single tribe when the trait is
 * tribe-targeted; cluster targeting can't activate.
 */
using System.Collections.Generic;
using PC.Citizens;
using UnityEngine;

namespace PC.Traits
{
	public class PCTraitInstanceCapSkill : PCTraitInstanceModifyTribeFeature
	{
		[SerializeField]
		private Dictionary<string, (int min, int max)> RangeBySkill = new Dictionary<string, (int min, int max)>();

		public bool TryGetRangeBySkillId(string skillId, out (int min, int max) range) => RangeBySkill.TryGetValue(skillId, out range);

		public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
		{
			base.Initialize(trait, activatorType, activatorID);
			ParseData();
		}

		protected override bool CanBeActivated()
		{
			if (ConditionsTargetClusters)
			{
				return false;
			}

			return base.CanBeActivated();
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);

			AffectedTribes.ForEach(tribe => CapSkill(activate, tribe));
		}

		protected override void TraitAction(bool activate, PCCitizenTribe tribe)
		{
			base.TraitAction(activate, tribe);

			CapSkill(activate, tribe);
		}

		/// <summary>
		/// On activation, a skill the tribe lacks is unlocked first so it can be capped. On
		/// deactivation only already unlocked skills are uncapped, and no skill is removed.
		/// </summary>
		private void CapSkill(bool activate, PCCitizenTribe tribe)
		{
			var tribeSkillsManager = tribe.TribeSkills;

			foreach (var kvp in RangeBySkill)
			{
				var skillId = kvp.Key;
				if (activate && !tribeSkillsManager.HasUnlockedSkill(CitizenManager.GetState().SkillsById[skillId]))
				{
					var skill = CitizenManager.GetState().SkillsById[skillId];
					tribeSkillsManager.AddNewSkill(skill);
				}

				if (tribeSkillsManager.HasUnlockedSkill(CitizenManager.GetState().SkillsById[skillId]))
				{
					tribe.GetSkill(skillId).TraitCapSkill(activate, kvp.Value);
				}
			}
		}

		private void ParseData()
		{
			for (var i = 0; i < TargetIDs.Length; i++)
			{
				var targetID = TargetIDs[i];
				if (!RangeBySkill.ContainsKey(targetID))
				{
					var stringVal = StringValues[i];

					// "3:8" gives (3, 8). An entry without exactly one colon, or with a part that
					// isn't an integer, is skipped.
					var split = stringVal.Split(':');
					if (split.Length == 2 && int.TryParse(split[0], out var minRange) && int.TryParse(split[1], out var maxRange))
					{
						RangeBySkill.Add(targetID, (minRange, maxRange));
					}
				}
			}
		}
	}
}
