/*
 * Ties content of one structure type to a structure instance. InitializeContent records the type,
 * the instance and the UTC creation time, then registers this content with the instance. Type
 * checks read the stored EStructureType, and the virtual members default to no upgrade, no
 * archetype and no prefabs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;

namespace PC
{
	public class PCStructureContent : VMSerializableScriptableObject, IDisposable
	{
		/// <summary>
		/// Short JSON property names keep saves small; renaming one means values in existing saves
		/// are no longer read into it.
		/// </summary>
		[SerializeField]
		[JsonProperty(PropertyName = "ST")] //Save Space
		protected EStructureType StructureType;
		[SerializeField]
		[JsonProperty(PropertyName = "SI")] //Save Space
		protected PCStructureInstance StructureInstance;
		[SerializeField]
		[JsonProperty(PropertyName = "D")] //Save Space
		protected bool Disposed;

		[SerializeField]
		[JsonProperty(PropertyName = "CSINSF")] //Save Space
		protected bool CanShowInNeedsStatusFilter;

		/// <summary>
		/// Not serialized, so it is false again after loading.
		/// </summary>
		[JsonIgnore]
		protected bool WasCheckCanShowInNeedsStatusFilter;

		public PCStructureInstance GetStructureInstance()
		{
			return StructureInstance;
		}

		public EStructureType GetStructureType()
		{
			return StructureType;
		}

		public bool IsBuilding()
		{
			return StructureType == EStructureType.Building;
		}

		public bool WillBeBuilding()
		{
			return StructureType == EStructureType.BuildingBuildCommand;
		}

		public bool WillBeDeconstructed()
		{
			return StructureType == EStructureType.DeconstructionCommand;
		}

		public bool WasDisposed()
		{
			return Disposed;
		}

		[SerializeField]
		[JsonProperty(PropertyName = "CD")]
		private DateTime createdDate;

		public void InitializeContent(EStructureType structureType, PCStructureInstance structureInstance, bool isThisBuildingOverrideCommand = false)
		{
			StructureType = structureType;
			StructureInstance = structureInstance;

			createdDate = DateTime.UtcNow;

			StructureInstance.SetStructureContent(StructureType, this, isThisBuildingOverrideCommand);
		}

		/// <summary>
		/// Only this sets the disposed flag; the base Dispose is empty and does not set it.
		/// </summary>
		public virtual void OnDisposed()
		{
			Disposed = true;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
		}

		public virtual void Dispose()
		{
			
		}

		public virtual bool CheckCanShowInNeedsStatusFilter()
		{
			return CanShowInNeedsStatusFilter;
		}

		public virtual bool CanUpgradeStructure(IBuildableArchetype buildable, bool logError = false)
		{
			return false;
		}

		public virtual bool CanAdaptOrUpgrade()
		{
			return false;
		}

		public virtual IBuildableArchetype GetBuildableArchetype()
		{
			return null;
		}

		public virtual List<GameObject> GetAllAvailablePrefabs()
		{
			// Null when there is no archetype, which is always the case in this base class.
			return GetBuildableArchetype()?.GetAllAvailablePrefabs();
		}

		public DateTime GetCreatedDate()
		{
			return createdDate;
		}
	}
}
