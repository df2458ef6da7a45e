/*
 * Keeps serialized references describing a structure block's visual: the asset names, the prefab
 * and its transforms, renderers, child prefab properties, collider with its default center, and
 * modificator components. Dispose drops every reference and resets the flag and center, but it
 * destroys no objects itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PC.WorldView
{
	[Serializable]
	public class StructureBlockVisualData : MonoBehaviour, IDisposable
	{
		[SerializeField] public string LastAssetName = "";
		[SerializeField] public string LastUpdatedAssetName = "";

		[SerializeField] public Transform VisualObjectTransform = null;
		[SerializeField] public Transform VisualObjectRoot = null;
		[SerializeField] public GameObject VisualPrefab = null;
		[SerializeField] public bool IsPrimitive = false;
		

        [SerializeField]
		public List<MeshRenderer> VisualObjectRenderers = new List<MeshRenderer>();
      
        [SerializeField]
        public List<PCVisibleObjectPrefabProperties> ChildVisualObjectPrefabs = new List<PCVisibleObjectPrefabProperties>();  
    

        [SerializeField] public BoxCollider VisualObjectCollider = null;
		[SerializeField] public Vector3 DefaultVisualObjectColliderCenter = Vector3.zero;



		[SerializeField] public PrefabModificatorComponent PrefabModificator = null;
		[SerializeField] public VisualObjectsModificatorComponent VisualObjectModificator = null;
		[SerializeField] public string VisualPrefabInstanceName = "";

		/// <summary>
		/// After this runs, both lists are null rather than empty, so code that iterates
		/// VisualObjectRenderers or ChildVisualObjectPrefabs must check for null.
		/// </summary>
		public void Dispose()
		{
			// Strings become null here, unlike their empty-string initial values.
			this.LastAssetName = null;
			this.LastUpdatedAssetName = null;
			this.VisualObjectTransform = null;
			this.VisualObjectRoot = null;
			this.VisualPrefab = null;
			this.IsPrimitive = false;
			this.VisualObjectRenderers = null;
			this.ChildVisualObjectPrefabs = null;
			this.VisualObjectCollider = null;
			
			this.DefaultVisualObjectColliderCenter = Vector3.zero;
			this.PrefabModificator = null;
			this.VisualObjectModificator = null;
			this.VisualPrefabInstanceName = null;
        }
	}
}
