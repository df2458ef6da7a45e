/*
 * Raises or lowers the levels of tribe skills named in TargetIDs by the IntValues entry at the
 * same position. Only the tribe paths do work: cluster-targeted conditions block activation, and
 * the per-citizen path always returns false.
 */
using PC.Citizens;

namespace PC.Traits
{
	public class PCTraitInstanceModifySkillValue : PCTraitInstanceModifyTribeFeature
	{
		protected override bool CanBeActivated()
		{
			if (ConditionsTargetClusters)
			{
				return false;
			}
			return base.CanBeActivated();
		}

		protected override void TraitAction(bool activate, PCCitizenTribe tribe)
		{
			base.TraitAction(activate, tribe);
			ModifyTribeSkillValue(activate, tribe);
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			AffectedTribes.ForEach(delegate(PCCitizenTribe tribe)
			{
				ModifyTribeSkillValue(activate, tribe);
			});
		}

		private void ModifyTribeSkillValue(bool activate, PCCitizenTribe tribe)
		{
			PCCitizenTribeSkillsManager tribeSkills = tribe.TribeSkills;
			int index = 0;
			foreach (string skillId in TargetIDs)
			{
				// Deactivation flips the sign, so a +2 change on activation becomes -2 on
				// deactivation.
				int levelChange = (activate ? IntValues[index] : (-IntValues[index]));
				// A skill the tribe already has changes level by levelChange. A missing skill is
				// added at levelChange only when activating, so deactivating does nothing for a
				// skill the tribe lacks.
				if (tribeSkills.HasUnlockedSkill(CitizenManager.GetState().SkillsById[skillId]))
				{
					tribe.GetSkill(skillId).ChangeLevel(levelChange);
				}
				else if (activate && !tribeSkills.HasUnlockedSkill(CitizenManager.GetState().SkillsById[skillId]))
				{
					PCCitizenSkill skill = CitizenManager.GetState().SkillsById[skillId];
					tribeSkills.AddNewSkill(skill, levelChange);
				}
				index++;
			}
		}

		public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
		{
			return false;
		}
	}
}
