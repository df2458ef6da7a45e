/*
 * Variant solver over the active tribes. It builds tribe assignments for the tribe conditions
 * while scoring all the given conditions, and it answers tribe lookups from the variant that
 * VariantIterator currently selects. Tribe writes made during checking are ignored; only
 * SetResults pushes a chosen variant's tribes into the wrapped tribe context.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;

namespace PC.Conditions
{
	public class PCConditionVariantTribeSolver : PCConditionVariantSolver<PCCitizenTribe>, IConditionTribeContext
	{
		private List<PCCitizenTribe> AllTribes;
		protected override PCCondition.ETarget Target => PCCondition.ETarget.Tribe;
		protected override List<PCCitizenTribe> AllElements => AllTribes;

		public PCConditionVariantTribeSolver(PCCitizenManager citizenManager,IReadOnlyCollection<PCConditionDescription> conditions,
			IConditionContext context, IConditionDefaultContext preSetContext)
		{
			SelectedConditions = conditions.Where(c => c.Target == PCCondition.ETarget.Tribe).ToList();
			AllConditions = conditions;
			TribeContext = context as IConditionTribeContext;
			
			if (TribeContext == null)
			{
				UnityEngine.Debug.LogError($"PCConditionVariantTribeSolver: given context is not {nameof(IConditionTribeContext)}");
			}
			
			// Initialize comes last because it reads the conditions and the tribe list set above.
			// While building variants it temporarily reorders that list, then restores it.
			AllTribes = citizenManager.GetCachedActiveTribesCopy();
			Initialize(preSetContext);
		}

		private IConditionTribeContext TribeContext;

		public List<int> GetTribeKeys()
		{
			return TribeContext.GetTribeKeys();
		}

		public PCCitizenTribe GetTribe(int id)
		{
			// Throws if the id was not among the ids collected when the variants were built.
			return Variants[VariantIterator].Id2Element[id];
		}

		public void SetTribe(int id, PCCitizenTribe tribe)
		{
		}

		public override void SetResults(Variant variant)
		{
			foreach (var e in variant.Id2Element)
			{
				TribeContext.SetTribe(e.Key,e.Value);
			}
		}
	}
}
