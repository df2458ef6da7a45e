/*
 * Keeps only building-modifying traits that affect a building with the given id; null or empty
 * input is returned unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using IXRANEX;

namespace PC.Traits
{
	[JsonIgnoreSerialization]
	public class TraitAffectingBuildingWithIDFilter : ITraitFilter<IEnumerable<PCTraitInstance>>
	{
		public IEnumerable<PCTraitInstance> Execute(IEnumerable<PCTraitInstance> input, string targetID)
		{
			if (input.IsNullOrEmpty())
			{
				return input;
			}

			return input.Where(t => t is PCTraitInstanceModifyBuildingFeature building && building.GetAffectedBuildings().Any(b => b.GetId() == targetID));
		}
	}
}
