/*
 * Runs every filter in order, each on the previous output, then clears the filter list, so filters
 * must be added again before the next call.
 */
using System.Collections.Generic;

namespace PC.Traits
{
	public class TraitInstanceSelectionPipeline : Pipeline<IEnumerable<PCTraitInstance>>
	{
		public override IEnumerable<PCTraitInstance> Process(IEnumerable<PCTraitInstance> input, string id)
		{
			foreach (ITraitFilter<IEnumerable<PCTraitInstance>> traitFilter in Filters)
			{
				input = traitFilter.Execute(input, id);
			}
			Filters.Clear();

			return input;
		}
	}
}
