/*
 * Enumerates variants, meaning every way to give each target id referenced by the conditions its
 * own candidate element. Ids that a preset context already fills keep that element. The solver
 * itself acts as the condition context, with VariantIterator choosing which variant its lookups
 * return, so conditions can be scored per variant and the results stored on it. Variants with
 * repeated result patterns can be pruned, and SetResults writes a chosen variant into the real
 * context. Initialize must run after a subclass has set SelectedConditions, AllConditions and
 * AllElements.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Logistics;
using IXRANEX;

namespace PC.Conditions
{
	[JsonIgnoreSerialization]
	public abstract class PCConditionVariantSolver<T> : IVariantSolver, IConditionContext
		where T : VMSerializableScriptableObject
	{
		private Dictionary<int, T> PreSetValues;
		protected abstract PCCondition.ETarget Target { get; }
		protected abstract List<T> AllElements { get; }
		public abstract void SetResults(Variant variant);
		public int VariantsCount => Variants.Count;
		public int VariantIterator { get; set; }

		/// <summary>
		/// Two solvers match when they have the same number of variants and the same elements in
		/// the same order.
		/// </summary>
		public bool Compare(IVariantSolver otherSolver)
		{
			if (VariantsCount != otherSolver.VariantsCount) // compare fastest parameter
			{
				return false;
			}

			if (otherSolver is PCConditionVariantSolver<T> solver)
			{
				return solver.CompareElements(AllElements);
			}

			return false;
		}

		public bool CompareElements(List<T> otherElements)
		{
			if (AllElements.Count != otherElements.Count) // compare fastest parameter
				return false;
			for (int i = 0; i < AllElements.Count; i++)
			{
				if (AllElements[i] != otherElements[i])
					return false;
			}

			return true;
		}

		public IReadOnlyCollection<PCConditionDescription> SelectedConditions { get; protected set; }

		public IReadOnlyCollection<PCConditionDescription> AllConditions { get; protected set; }

		public List<Variant> Variants = new List<Variant>();

		public void SetResults(int variantIndex)
		{
			if (variantIndex >= 0 && variantIndex < this.Variants.Count)
			{
				SetResults(this.Variants[variantIndex]);
			}
		}

		private List<int> Ids = new List<int>();
		/// <summary>
		/// Scratch set for collecting distinct ids. Because it is static, it is shared by all
		/// solvers with the same T, and it is cleared at the start of each Initialize.
		/// </summary>
		private static HashSet<int> Ids_HashSet_Temp = new HashSet<int>();

		/// <summary>
		/// Sets VariantIterator to each index in turn, so conditions checked against this solver
		/// see that variant. The iterator ends equal to the variant count.
		/// </summary>
		public void CheckVariants()
		{
			VariantIterator = 0;
			for (int i = 0; i < Variants.Count; i++)
			{
				CheckAndAssignConditionsResults(Variants[i]);
				VariantIterator++;
			}
		}

		/// <summary>
		/// Needs CheckVariants first, because Results is only set there. Each variant's results
		/// become a bit mask with bit i for the i-th result; results are filled in
		/// SelectedConditions order, so a bit means the same condition in every variant. Example:
		/// true, false, true gives 5. Scanning from the end keeps the last variant with each mask
		/// and removes earlier duplicates.
		/// </summary>
		public void CutSimilarVariants()
		{
			Dictionary<int, object> results = new Dictionary<int, object>();
			for (int s = Variants.Count - 1; s >= 0; s--)
			{
				int result = 0;
				int i = 0;
				foreach (var r in Variants[s].Results)
				{
					if (r.Value)
					{
						result |= (1 << i);
					}

					i++;
				}

				if (results.ContainsKey(result))
				{
					Variants.RemoveAt(s);
				}
				else
				{
					results.Add(result, null);
				}
			}
		}

		private void CheckAndAssignConditionsResults(Variant variant)
		{
			Dictionary<PCConditionDescription, bool> results = new Dictionary<PCConditionDescription, bool>();
			foreach (var c in SelectedConditions)
			{
				results.Add(c, c.CheckCondition(this));
			}

			variant.Results = results;
		}

		protected void Initialize(IConditionDefaultContext preSetContext)
		{
			Ids_HashSet_Temp.Clear();
			PreSetValues = new Dictionary<int, T>();

			void FillIDs()
			{
				foreach (var c in SelectedConditions)
				{
					Ids_HashSet_Temp.Add(c.TargetId);
				}

				// Additional ids from any condition, not just the selected ones, also need an
				// element for this target.
				foreach (var c in AllConditions)
				{
					if (c.AdditionalIdExist(Target))
					{
						if (c.TryGetAdditionalId(Target, out var contextId))
						{
							Ids_HashSet_Temp.Add(contextId);
						}
						else
						{
							UnityEngine.Debug.LogError($"missing Additional Id");
						}
					}
				}
			}

			FillIDs();
			Ids.Clear();
			Ids.AddRange(Ids_HashSet_Temp);
			var idsCount = Ids.Count;
			
			void FillPreSetValues()
			{
				for (int i = 0; i < idsCount; i++)
				{
					int id = Ids[i];
					if (EConditionContext.TryGetContext(preSetContext, Target, id, out T result))
					{
						PreSetValues.Add(id, result);
					}
				}
			}

			// With no ids, no variants are built and Variants stays empty.
			if (idsCount > 0)
			{
				if (preSetContext != null)
				{
					FillPreSetValues();
				}

				AddVariantElements(new Dictionary<int, T>(), AllElements, 0);
				Variants.Shuffle();
			}
		}

		/// <summary>
		/// Depth-first search that assigns each allowed element to Ids[idIndex] and then recurses
		/// for the next id. Example: ids 1 and 2 with elements A, B and C and no presets give six
		/// variants: (A,B), (A,C), (B,A), (B,C), (C,A), (C,B). A preset id accepts only its preset
		/// element.
		/// </summary>
		private void AddVariantElements(Dictionary<int, T> variantElements, List<T> elementList, int idIndex)
		{
			for (int e = 0; e < elementList.Count; e++)
			{
				if (PreSetValues != null)
				{
					if (PreSetValues.ContainsKey(Ids[idIndex]))
					{
						if (elementList[e] != PreSetValues[Ids[idIndex]])
						{
							continue;
						}
					}
				}

				T element = elementList[e];
				variantElements.Add(Ids[idIndex], element);
				if (idIndex + 1 == Ids.Count)
				{
					Variants.Add(new Variant(variantElements));
				}
				else
				{
					// The element is taken out of the list while deeper ids are filled, so no two
					// ids share it. It is then reinserted at the same index, which restores both
					// the loop position and the list order.
					elementList.RemoveAt(e);
					AddVariantElements(variantElements, elementList, idIndex + 1);
					elementList.Insert(e, element);
				}

				// This id is undone before the next element is tried. Variant copies the
				// dictionary, so stored variants keep their values.
				variantElements.Remove(Ids[idIndex]);
			}
		}

		/// <summary>
		/// Each id needs its own element, so fewer elements than ids leaves no possible variant.
		/// </summary>
		public bool ValidateCounts()
		{
			return AllElements.Count >= Ids.Count;
		}

		public void ClearConditionContext()
		{
		}

		public string GetContextId()
		{
			return nameof(PCConditionVariantSolver<T>);
		}

		public class Variant
		{
			public Dictionary<int, T> Id2Element;
			public Dictionary<PCConditionDescription, bool> Results;

			public Variant(Dictionary<int, T> variantElements)
			{
				// Copied because the search keeps changing the dictionary it passes in.
				Id2Element = new Dictionary<int, T>(variantElements);
			}

			public void SetCalculatorVariables(IDictionary<string, object> calculatorVariables)
			{
				foreach (var r in Results)
				{
					calculatorVariables[r.Key.Id] = r.Value;
				}
			}
		}
	}
}
