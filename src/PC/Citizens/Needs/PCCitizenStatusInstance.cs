/*
 * Runtime instance of one citizen status, built from its asset and linked to its category and to a
 * granted trait.
 */
using System;
using Newtonsoft.Json;
using PC.Extensions;
using PC.Traits;
using UnityEngine;
using IXRANEX;
using Zenject;
using Object = UnityEngine.Object;

namespace PC.Citizens.Needs
{
	public class PCCitizenStatusInstance : VMSerializableScriptableObject, IDisposable , ITraitHolder
	{
		[Inject] private ITraitsManager TraitsManager;
		[Inject] private PCDefaults Defaults;
		[field:SerializeField] public PCCitizenStatusAsset Asset { get; private set; }
		public PCDataCitizenStatusesTuple Data => Asset.Data;
		[field:SerializeField] public PCCitizenStatusCategoryAsset CategoryAsset { get; private set; }
		
		[field: SerializeField] public bool IsRelationshipStatus { get; private set; }
		

		[JsonIgnore]
		public string LocalizedName => NameKey.GetTranslationFromId();

		public string NameKey => Data.NameKey;
		public int CitizensWithStatus;

		/// <summary>
		/// Names the object after the status ID and resolves its category, logging an error when
		/// none matches. It is marked as a relationship status when the ID appears in
		/// Defaults.Data.RelationStatuses, and the asset's granted trait is registered with the
		/// traits holder.
		/// </summary>
		public void Initialize(PCCitizenStatusAsset asset, PCCitizenStatusCategoriesAssetSet categories)
		{
			Asset = asset;
			name = Data.ID;
			CategoryAsset = categories.GetCategory(Data.StatusCategory);
			
			if(CategoryAsset == null)
				Debug.LogError(name + " - CategoryAsset == null : " + Data.StatusCategory);
			
			if(!name.IsNullOrEmpty() && Array.IndexOf(Defaults.Data.RelationStatuses, name) > -1)
				IsRelationshipStatus = true;
			
			TraitsManager.TraitsHolder.AddStatusTrait(this,Asset.Data.GrantTrait);
		}


		public bool IsTribeWide => Data.TribeWide;

		public void Dispose()
		{
			DestroyImmediate(this);
		}

		public string GetId()
	    {
	        return Data.ID;
	    }

		public PCDataCitizenStatusesTuple.EProblemTier ProblemTier => Data.ProblemTier;
	}
}
