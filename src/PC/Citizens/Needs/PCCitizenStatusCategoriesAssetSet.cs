/*
 * Asset set of status categories that also exposes specific categories, assigned in the inspector,
 * for code that needs them directly.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Citizens.Needs
{
	[CreateAssetMenu(fileName = "PCCitizenStatusCategoriesAssetSet", menuName = "PC/CitizenStatusCategoriesAssetSet")]
	public class PCCitizenStatusCategoriesAssetSet : VMAssetSet<PCCitizenStatusCategoryAsset, PCDataCitizenStatusesCategoriesSheet, PCDataCitizenStatusesCategoriesTuple>
	{
		/// <summary>
		/// The first two are public fields and the rest are properties with private setters, so
		/// only these two can be reassigned from other code.
		/// </summary>
		[SerializeField] public PCCitizenStatusCategoryAsset MortalityCategory;
		[SerializeField] public PCCitizenStatusCategoryAsset HealthCategory;
		[field : SerializeField] public PCCitizenStatusCategoryAsset HungerCategory { get; private set; }
		[field : SerializeField] public PCCitizenStatusCategoryAsset ThirstCategory { get; private set; }
		[field : SerializeField] public PCCitizenStatusCategoryAsset CrimeCategory { get; private set; }
		[field : SerializeField] public PCCitizenStatusCategoryAsset OverworkedCategory { get; private set; }
		[field : SerializeField] public PCCitizenStatusCategoryAsset LongPathsCategory { get; private set; }
		[field : SerializeField] public PCCitizenStatusCategoryAsset PoisoningCategory { get; private set; }
	}
}
