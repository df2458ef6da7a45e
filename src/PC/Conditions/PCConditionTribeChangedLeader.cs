/*
 * Passes when the tribe's recorded leader-change milestone equals the time manager's current
 * milestone, so the leader changed during the milestone now running. The standard check finds the
 * tribe by target id. The conditional-effect delegate applies the same comparison to any tribe it
 * is given.
 */
using System;
using PC.Citizens;
using PC.Effects;
using UnityEngine;
using Zenject;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeChangedLeader", menuName = "PC/Conditions/Tribe/ChangedLeader")]
	public class PCConditionTribeChangedLeader : PCConditionTribe {

		/// <summary>
		/// Set by Zenject injection; both check paths read it, so it must be injected before either
		/// one runs.
		/// </summary>
		[Inject]
		private ITimeManager TimeManager;

		protected override int RequiredNumberOfValuesBeforeOperator { get { return 0; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 0; } }

		protected override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {
			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );
			return CheckCondition( tribe );
		}

		protected override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			return CheckCondition;
		}

		private bool CheckCondition( PCCitizenTribe tribe ) => tribe.TribeLeaderManager.LeaderChangedMilestone == TimeManager.GetCurrentMilestone();

	}
}
