/*
 * Spawns resource pile objects into slot transforms to show a resource deposit. It works in two
 * modes. As a preview, it reads a ResourcesBlockComponent's raw deposit asset keyed by resource ID
 * strings. Live, it reads a PCResourceDepositInstance keyed by PCResource. Both paths clear
 * existing piles, build a position-seeded slot picker in CreateSlots, split amounts over slots in
 * SetupSlots, and then create and tint one pile per assigned slot. The live path then follows
 * resource value changes to shrink or remove piles, and ties pile activity to the related
 * structure's visibility.
 */
namespace PC.WorldView
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Sirenix.OdinInspector;
    using Sirenix.Utilities;
    using UnityEngine;
    using PC.Buildings;
    using PC.TerrainGrid;
    using IXRANEX;
    using Zenject;
    using Random = UnityEngine.Random;
    
    /// <summary>
    /// Runs in edit mode too, which is why pile destruction and material tinting branch on
    /// Application.isPlaying.
    /// </summary>
    [ExecuteInEditMode]
    public class PCWorldViewDeposit : SerializedMonoBehaviour
    {
        /// <summary>
        /// Candidate parent transforms for piles; only those active in the hierarchy when
        /// CreateSlots runs are used.
        /// </summary>
        [SerializeField] 
        private Transform[] ResourceSlots = new Transform[0];

        /// <summary>
        /// Every pile created by CreatePile. ClearAllPiles, SetColor, OnResourceChanged and the
        /// layer and color methods all work off this list, so a pile missing from it is out of
        /// their reach.
        /// </summary>
        [SerializeField]
        private List<ResourcePile> spawnedResourcePiles = new List<ResourcePile>();
        
        /// <summary>
        /// Built by CreateSlots from each slot's PreferredResourceID. SetupSlots removes one entry
        /// for each preferred slot it fills, so these lists shrink during setup, and ClearAllPiles
        /// empties the map.
        /// </summary>
        [SerializeField]
        private Dictionary<string, List<PCResourcePileSlot>> ResourceIDToPreferredSlots =
            new Dictionary<string, List<PCResourcePileSlot>>();
        
        /// <summary>
        /// Free/busy slot picker seeded from the deposit position; null between ClearAllPiles and
        /// the next CreateSlots.
        /// </summary>
        private IBusySet<Transform> slots;
        private PCResourceDepositInstance DepositInstance;
        private PCBuildingAsset BuildingAsset;
        private PCResourceDepositAsset ResourceDepositAsset;
        [Inject] [SerializeField]
        private IGameManager GameManager;
        /// <summary>
        /// Keeps OnEnable from subscribing to EventGameReadyToPlay more than once before the
        /// handler has run.
        /// </summary>
        [JsonIgnore]
        private bool BindedToEventGameReadyToPlay;
        [Inject] [SerializeField]
        private PCBuildingManager BuildingManager;
        [Inject] [SerializeField]
        private PCDepositDefaultsAsset DepositDefaults;
        /// <summary>
        /// Starts at -1 so the first SetLayer call always applies, whatever layer is requested.
        /// </summary>
        [HideInInspector] 
        public int CurrentLayerIndex = -1;
        
        
        public ResourcesBlockComponent ParentResourcesBlockComponent;
        
        [SerializeField]
        private PCStructureInstance RelatedStructureInstance;
        
        /// <summary>
        /// Rebuilds preview piles from the parent block's raw deposit asset. With no parent block
        /// it returns before clearing, leaving old piles in place. A missing building asset or raw
        /// deposit leaves no piles at all.
        /// </summary>
        private void PreviewInitialize()
        {
            BuildingAsset = null;
            ResourceDepositAsset = null;
            
            var resourceBlockComponent = ParentResourcesBlockComponent;
            if (!resourceBlockComponent)
            {
                // The lookup result is stored in the public field so later calls skip
                // GetComponentInParent.
                resourceBlockComponent = ParentResourcesBlockComponent = GetComponentInParent<ResourcesBlockComponent>();
            }

            if (!resourceBlockComponent) return;
            BuildingAsset = resourceBlockComponent.BuildingAsset;
            ResourceDepositAsset = resourceBlockComponent.ResourceDepositAsset;
            
            ClearAllPiles();
            
            if (resourceBlockComponent.BuildingAsset == null) return;

            PCResourceDepositAsset rawDeposit = resourceBlockComponent.ResourceDepositManager
                .GetRawAssetByBuildingID(resourceBlockComponent.BuildingAsset.Data.ID);

            if (!rawDeposit) return;
            
            CreateSlots(resourceBlockComponent.SnappedPosition);
            
            // Keys are cast to object because SetupSlots is shared with the live path, where keys
            // are PCResource.
            Dictionary<string, int> resourceToAmountCopy = PCResourceSet.GetParsedResources(rawDeposit.Data.DepositResourcesList);

            foreach (var pair in SetupSlots(resourceToAmountCopy.ToDictionary(pair => (object)pair.Key, pair => pair.Value)))
            {
                // Keys on this path are strings, so the `as string` cast yields the resource ID.
                PreviewSpawnResourceVisualisation(pair.Key, pair.Value.Key as string, pair.Value.Value);
            }
        }

        /// <summary>
        /// Play-mode-only setup for preview deposits that were not injected. It always stores the
        /// passed dependencies, but rebuilds only when the parent block changed or that block's
        /// assets differ from the cached ones. Calling it repeatedly with unchanged input does
        /// nothing beyond SetInjects.
        /// </summary>
        public void InGame_LazySetupPreview(PCDepositDefaultsAsset depositDefaults, PCBuildingManager buildingManager,
            ResourcesBlockComponent parentResourcesBlockComponent)
        {
            if (!Application.isPlaying) return;
            
            SetInjects(depositDefaults, buildingManager);

            // && binds tighter than ||: rebuild if the parent differs, or if a parent exists and
            // its building or deposit asset no longer matches the cached pair.
            if (ParentResourcesBlockComponent != parentResourcesBlockComponent ||
                ParentResourcesBlockComponent &&
                (BuildingAsset != ParentResourcesBlockComponent.BuildingAsset ||
                 ResourceDepositAsset != ParentResourcesBlockComponent.ResourceDepositAsset))
            {
                ParentResourcesBlockComponent = parentResourcesBlockComponent;
                PreviewInitialize();
            }
        }

        /// <summary>
        /// Seeds the slot picker from the position so the same spot gets the same slot choices
        /// every time. It then registers the active slots and their preferred resource IDs.
        /// </summary>
        private void CreateSlots(Vector3 position)
        {
            // The global Random state is saved and restored around the seeding so other users of
            // UnityEngine.Random keep their sequence.
            var oldState = Random.state;
            var size = PCTerrainGridManager.TerrainSizeForRandInitState;
            // Adding size*100 keeps coordinates positive above -size*100, and *100, rounding and
            // integer /100 keep roughly the whole-unit part. Example with size 64 and x = 3.456:
            // |3.456+6400|*100 = 640345.6, rounded 640346, /100 = 6403, %64 = 3, *137 = 411.
            var param = size * 100;
            var baceState = Mathf.Abs(position.x + param) * 100f;
            int x = Mathf.RoundToInt(baceState) / 100 % size * 137;
            baceState = Mathf.Abs(position.z + param) * 100f;
            int y = Mathf.RoundToInt(baceState) / 100 % size * 167;
            Random.InitState(x + y);
            // BusyRandom is given the freshly seeded state, so its picks depend only on the
            // position.
            slots = new BusyRandom<Transform>(Random.state);
            Random.state = oldState;
            foreach (var child in ResourceSlots)
            {
                if (child.gameObject.activeInHierarchy)
                {
                    slots.AddNewFree(child);

                    PCResourcePileSlot pileSlot = child.GetComponent<PCResourcePileSlot>();
                    
                    // Slots without a PCResourcePileSlot or a preferred ID are still added as free
                    // slots that any resource may use.
                    if (!pileSlot || pileSlot.PreferredResourceID.IsNullOrEmpty()) continue;
                    
                    if (!ResourceIDToPreferredSlots.TryGetValue(pileSlot.PreferredResourceID, out var slotList))
                    {
                        slotList = new List<PCResourcePileSlot>();
                        ResourceIDToPreferredSlots.Add(pileSlot.PreferredResourceID, slotList);
                    }
                    
                    slotList.Add(pileSlot);
                }
            }
        }

        /// <summary>
        /// Rebinds the view to a live deposit. It detaches handlers from the previous structure and
        /// deposit, rebuilds slots at the structure's visual position, and spawns one pile per
        /// assigned slot. It then tints the piles black, subscribes to value changes and applies
        /// the structure's visibility. Calling it again with the same instance rebuilds everything.
        /// </summary>
        public void SetDepositInstance(PCResourceDepositInstance depositInstance)
        {
            if (RelatedStructureInstance != null)
            {
                RelatedStructureInstance.EventVisibilityFirstRevealed -= RefreshPilesVisibility;
            }

            if (DepositInstance != null)
            {
                DepositInstance.ResourceDepositsCollection.EventResourceValueChanged -= OnResourceChanged;
            }

            ClearAllPiles();
            DepositInstance = depositInstance;
            RelatedStructureInstance = DepositInstance.GetStructureInstance();
            CreateSlots(depositInstance.GetStructureInstance().VisualPosition);

            DepositInstance = depositInstance;
            BuildingAsset = depositInstance.GetBuildingInstance().Building.Asset;
            ResourceDepositAsset = depositInstance.GetResourceDeposit().Asset;

            // A copy is needed because SetupSlots rewrites and removes entries while distributing
            // amounts.
            Dictionary<object, int> resourceToAmountCopy = depositInstance.ResourceDepositsCollection.ValueByResource
                .ToDictionary(pair => (object)pair.Key, pair => pair.Value);

            foreach (var pair in SetupSlots(resourceToAmountCopy))
            {
                SpawnResourceVisualisation(pair.Key, pair.Value.Key as PCResource, pair.Value.Value);
            }

            SetMeshColor(Color.black);
            
            // Removing before adding leaves exactly one subscription even if this instance was
            // already bound.
            DepositInstance.ResourceDepositsCollection.EventResourceValueChanged -= OnResourceChanged;
            DepositInstance.ResourceDepositsCollection.EventResourceValueChanged += OnResourceChanged;
            
            RefreshPilesVisibility();
        }

        /// <summary>
        /// Assigns each resource's amount to slots and returns slot → (resource key, amount). A
        /// positive amount first fills free slots whose preferred ID matches, each taking
        /// floor(remaining / preferred slots left), or 1 once that list is empty. For example, 10
        /// over three preferred slots gives 3, 3, then 4. A negative amount goes whole into one
        /// matching slot. Anything left over, including resources with no preferred slot, goes
        /// whole into one more free slot of any kind; if none is free, it gets no pile.
        /// </summary>
        private Dictionary<Transform, KeyValuePair<object, int>> SetupSlots(Dictionary<object, int> resourceToAmountCopy)
        {
            var slotTransformToResourceAndAmount = new Dictionary<Transform, KeyValuePair<object, int>>();
            // Keys are copied to an array because the loop writes back to and removes from
            // resourceToAmountCopy.
            var resources = resourceToAmountCopy.Keys.ToArray();
            
            Transform slot = null;
            for (int i = 0; i < resources.Length; i++)
            {
                var resource = resources[i];
                string resourceID = resource is PCResource r ? r.GetId() : resource as string;
                if (resourceID == null)
                {
                    Debug.LogError("resourceID == null");
                    continue;
                }
                
                int amount = resourceToAmountCopy[resource];

                // Zero amounts get no pile in either pass.
                if (amount == 0) continue;
                
                
                // This is the same list object stored in ResourceIDToPreferredSlots, so RemoveAt
                // below consumes it until ClearAllPiles and CreateSlots rebuild it.
                ResourceIDToPreferredSlots.TryGetValue(resourceID, out List<PCResourcePileSlot> preferredPileSlots);

                do
                {
                    slots.TryGetFree(ref slot, (t) => IsPreferredSlot(t, resourceID));
                    
                    if (slot != null)
                    {
                        slots.SetBusy(slot);
                        
                        int splitAmount = 1;
                        if (amount < 0)
                        {
                            splitAmount = amount;
                            // Removing the entry keeps the leftover pass from placing this
                            // resource again; the loop then ends because amount is not positive.
                            resourceToAmountCopy.Remove(resource);
                        }
                        else
                        {
                            if (preferredPileSlots != null && preferredPileSlots.Count > 0)
                            {
                                splitAmount = Mathf.FloorToInt(amount / preferredPileSlots.Count);
                                preferredPileSlots.RemoveAt(0);
                            }
                            // The copy tracks what is still unplaced, so the leftover pass below
                            // sees only the remainder.
                            resourceToAmountCopy[resource] = amount - splitAmount;
                            amount -= splitAmount;
                        }
                        
                        slotTransformToResourceAndAmount.Add(slot,
                            new KeyValuePair<object, int>(resource, splitAmount));
                    }
                } while (amount > 0 && slot != null);
            }
            
            // Leftover pass: each remaining nonzero entry gets one unrestricted free slot holding
            // its whole amount.
            Transform freeSlot = null;
            foreach (var pair in resourceToAmountCopy)
            {
                if (pair.Value == 0) continue;
                
                slots.TryGetFree(ref freeSlot, null);
                if (freeSlot != null)
                {
                    slots.SetBusy(freeSlot);
                    slotTransformToResourceAndAmount
                        .Add(freeSlot, new KeyValuePair<object, int>(pair.Key, pair.Value));
                }
            }

            return slotTransformToResourceAndAmount;
        }

        private bool IsPreferredSlot(Transform t, string resourceID)
        {
            PCResourcePileSlot slot = t.GetComponent<PCResourcePileSlot>();
            return slot && slot.PreferredResourceID.Equals(resourceID);
        }

        /// <summary>
        /// Finds the structure on this object's tile if none is cached, then activates the piles
        /// unless that structure is Hidden. While hidden, it subscribes to the first-reveal event
        /// so it runs again once revealed. If no structure is found, nothing changes.
        /// </summary>
        private void RefreshPilesVisibility()
        {
            if (RelatedStructureInstance != null || PCTerrainGridController.Instance.GetTileAtPos(transform.position)
                    .TryGetStructure(out RelatedStructureInstance))
            {
                // Unsubscribing first keeps the handler from being added twice across repeated
                // calls.
                RelatedStructureInstance.EventVisibilityFirstRevealed -= RefreshPilesVisibility;
            
                bool pilesEnabled = RelatedStructureInstance.Visibility != PCTerrainGridTileVisibilityController.Visibility.Hidden;
                foreach (ResourcePile pile in spawnedResourcePiles)
                {
                    pile.gameObject.SetActive(pilesEnabled);
                }

                if (!pilesEnabled)
                {
                    RelatedStructureInstance.EventVisibilityFirstRevealed += RefreshPilesVisibility;
                }
            }
        }

        /// <summary>
        /// Applies a value change to this resource's piles in list order, carrying any deficit on
        /// to the next pile. Example: piles 3, 3, 4 and change -5. The first pile becomes -2 and is
        /// destroyed, carrying -5+3 = -2; the second becomes 1 and the loop stops. A positive
        /// change goes entirely to the first pile. A total of zero or less destroys every pile of
        /// the resource, and a resource with no pile ignores changes.
        /// </summary>
        private void OnResourceChanged(PCResource resource, int valueChange)
        {
            int newValue = DepositInstance.ResourceDepositsCollection.ValueByResource[resource];
            // FindAll returns a separate list, so DestroyPile removing entries from
            // spawnedResourcePiles does not disturb this loop.
            var resourcePiles = spawnedResourcePiles.FindAll(a => a.Resource == resource);
            int change = valueChange;
            foreach (var pile in resourcePiles)
            {
                if (!pile) continue;
                int oldAmount = pile.CurrentAmount;
                int newAmount = oldAmount + change;
                
                if (newValue <= 0 || newAmount <= 0)
                {
                    DestroyPile(pile);
                    change += oldAmount;
                }
                else
                {
                    pile.UpdateAmount(newAmount);
                    change = 0;
                    break;
                }
            }
        }

        /// <summary>
        /// Live-path pile: initialized with the PCResource and its amount, then tinted with that
        /// resource's color.
        /// </summary>
        public void SpawnResourceVisualisation(Transform slot, PCResource resource, int amount)
        {
            CreatePile(slot, resource.GetId()).Initialize(this, DepositDefaults, resource, amount);

            SetColor(resource, slot);
        }
        
        /// <summary>
        /// Preview-path counterpart keyed by resource ID string, used by PreviewInitialize.
        /// </summary>
        public void PreviewSpawnResourceVisualisation(Transform slot, string resourceID, int amount)
        {
            CreatePile(slot, resourceID).PreviewInitialize(this, DepositDefaults, resourceID, amount);

            SetColor(resourceID, slot);
        }

        /// <summary>
        /// Piles are parented to their slot, which is how SetColor later finds a slot's pile;
        /// adding to spawnedResourcePiles lets every other method reach it.
        /// </summary>
        private ResourcePile CreatePile(Transform slot, string resourceID)
        {
            var newPile = new GameObject("Resource Pile - " + resourceID);
            newPile.SetParent(slot);
            var pile = newPile.AddComponent<ResourcePile>();
            spawnedResourcePiles.Add(pile);
            return pile;
        }

        private void SetColor(PCResource resource, Transform slot)
        {
            SetColor(resource.GetId(), slot);
        }

        /// <summary>
        /// Tints the renderers of the first tracked pile under the slot, or all MeshRenderers under
        /// the slot if it holds no tracked pile. A pile that disallows renderer updates ends the
        /// method with no tinting. Play mode swaps in materials from BuildingManager's instance
        /// lookup; edit mode also makes and colors its own copy when that lookup returns null.
        /// </summary>
        private void SetColor(string resourceID, Transform slot)
        {
            MeshRenderer[] renderers = null;

            foreach (var pile in spawnedResourcePiles)
            {
                if (pile != null && pile.transform.parent == slot)
                {
                    if (!pile.AllowToUpdateMeshRenderers) return;
                    renderers = pile.MeshRenderers;
                    break;
                }
            }

            if (renderers == null)
            {
                renderers = slot.GetComponentsInChildren<MeshRenderer>();
            }

            if (Application.isPlaying)
            {
                foreach (var renderer in renderers)
                {
                    if (renderer == null) continue;
                
                    Color resourceColor = DepositDefaults.GetResourceColor(resourceID);
                
                    // sharedMaterials returns an array copy, so edits take effect only when the
                    // array is assigned back below.
                    var mats = renderer.sharedMaterials;

                    int length = mats.Length;
                    bool hasModified = false;
                    for (int j = 0; j < length; j++)
                    {
                        var mat = mats[j];
                        Material instanceMat = BuildingManager.TryGetOrCreateMaterialInstance(mat, resourceColor);

                        if (mat != instanceMat)
                        {
                            mat = mats[j] = instanceMat;
                            hasModified = true;
                        }
                    }

                    // Assigning only when something changed avoids writing the renderer's
                    // materials for nothing.
                    if (hasModified)
                    {
                        renderer.sharedMaterials = mats;
                    }
                }
            }
            else
            {
                foreach (var renderer in renderers)
                {
                    if (renderer == null) continue;
                
                    Color resourceColor = DepositDefaults.GetResourceColor(resourceID);
                
                    var mats = renderer.sharedMaterials;

                    int length = mats.Length;
                    for (int j = 0; j < length; j++)
                    {
                        var mat = mats[j];
                        if (!mat) continue;
                        Material newMaterial = BuildingManager.TryGetOrCreateMaterialInstance(mat, resourceColor);

                        if (newMaterial == null)
                        {
                            // Edit-mode fallback: the original material stays untouched, and the
                            // copy gets the resource color on both the base and unlit color
                            // properties.
                            newMaterial = Instantiate(mat);

                            var color = resourceColor;
                            
                            newMaterial.SetColor(ShaderPropertyIDs.BaseColor, color);
                            newMaterial.SetColor(ShaderPropertyIDs.UnlitColor, color);
                        }

                        mats[j] = newMaterial;
                    }

                    renderer.sharedMaterials = mats;
                }
            }
        }

        /// <summary>
        /// Moves every tracked pile's mesh objects to the layer; a call with the current layer
        /// returns at once.
        /// </summary>
        public void SetLayer(int layer)
        {
            if (CurrentLayerIndex == layer) return;
            
            CurrentLayerIndex = layer;
            
            foreach (var pile in spawnedResourcePiles)
            {
                if (pile == null || pile.MeshRendererObjects == null) continue;
                foreach (var meshGo in pile.MeshRendererObjects)
                {
                    if (!meshGo.SafeIsUnityNull()) meshGo.layer = layer;
                }
            }
        }

        public void RefreshLayer(bool active)
        {
            // Because SetLayer skips unchanged values, repeating the same flag costs nothing.
            SetLayer(active ? 11 : 0);
        }

        /// <summary>
        /// Builds each pile's PCChangeMeshColor list once, from its mesh renderers and their
        /// MeshFilter meshes (null where a renderer has no filter). It then activates every entry
        /// and applies the color. A non-empty list is reused as is, so renderers added to a pile
        /// afterwards are not covered.
        /// </summary>
        public void SetMeshColor(Color newColor)
        {
            foreach (var pile in spawnedResourcePiles)
            {
                if (pile == null) continue;

                if (pile.ChangeMeshColorList == null || pile.ChangeMeshColorList.Count <= 0)
                {
                    if (pile.ChangeMeshColorList == null)
                    {
                        pile.ChangeMeshColorList = new List<PCChangeMeshColor>();
                    }
    
                    if (pile.MeshRenderers != null)
                    {
                        foreach (var child in pile.MeshRenderers)
                        {
                            if (!child) continue;
                            PCChangeMeshColor change = new PCChangeMeshColor();
                            change.Initialize(child, child.GetComponent<MeshFilter>()?.sharedMesh);
                            pile.ChangeMeshColorList.Add(change);
                        }
                    }
                }
    
                foreach (var meshColor in pile.ChangeMeshColorList)
                {
                    if (!meshColor.Active) meshColor.Active = true;
                    meshColor.SetColor(newColor);
                }
            }
        }
        
        /// <summary>
        /// Undoes SetMeshColor; only active entries are reset and then marked inactive, so repeated
        /// calls reset each entry once.
        /// </summary>
        public void ResetMeshColor()
        {
            foreach (var pile in spawnedResourcePiles)
            {
                if (pile.ChangeMeshColorList != null)
                {
                    foreach (var meshColor in pile.ChangeMeshColorList)
                    {
                        if (meshColor == null || !meshColor.Active) continue;
                        meshColor.Reset();
                        meshColor.Active = false;
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the emission update unchanged to each tracked pile.
        /// </summary>
        public void ImmediateUpdateRenderersEmission(bool active, Color color, Color ignoredColor,
            List<PCResource> onlyResources)
        {
            foreach (var pile in spawnedResourcePiles)
            {
                pile.ImmediateUpdateRenderersEmission(active, color, ignoredColor, onlyResources);
            }
        }

        /// <summary>
        /// The pile leaves the list before the null check, so entries already destroyed are still
        /// dropped. In play mode Destroy is deferred to the end of the frame, so renderers are
        /// disabled first to hide the pile at once. Edit mode uses DestroyImmediate instead.
        /// </summary>
        private void DestroyPile(ResourcePile pile)
        {
            spawnedResourcePiles.Remove(pile);
            if (!pile) return;
            if (Application.isPlaying)
            {
                if (pile.MeshRenderers != null)
                {
                    foreach (var child in pile.MeshRenderers)
                    {
                        if (child.SafeIsUnityNull()) continue;
                        child.enabled = false;
                    }
                }
                Destroy(pile.gameObject);
            }
            else
            {
                DestroyImmediate(pile.gameObject);
            }
        }
        
        /// <summary>
        /// Walks backwards because DestroyPile removes each pile from this list. Slots and
        /// preferred-slot lists are dropped too, so CreateSlots must run before SetupSlots is used
        /// again.
        /// </summary>
        private void ClearAllPiles()
        {
            slots = null;
            for (int i = spawnedResourcePiles.Count - 1; i >= 0; i--)
            {
                DestroyPile(spawnedResourcePiles[i]);
            }
            
            ResourceIDToPreferredSlots.Clear();
        }

        /// <summary>
        /// In play mode, if the game has not started yet, subscribes once to EventGameReadyToPlay
        /// so pile visibility is refreshed when it fires.
        /// </summary>
        private void OnEnable()
        {
            if (Application.isPlaying)
            {
                if (!BindedToEventGameReadyToPlay && GameManager != null && !GameManager.IsGameStarted())
                {
                    BindedToEventGameReadyToPlay = true;
                    GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
                }
            }
        }

        /// <summary>
        /// One-shot handler: it removes itself, clears the flag so a later OnEnable may subscribe
        /// again, and refreshes pile visibility.
        /// </summary>
        private void OnGameReadyToPlay()
        {
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            BindedToEventGameReadyToPlay = false;
            RefreshPilesVisibility();
        }

        /// <summary>
        /// Detaches handlers from the game manager and structure so they no longer call into this
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (GameManager != null)
            {
                GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
                GameManager.RemoveOnGameStartedListener(RefreshPilesVisibility);
            }
            if (RelatedStructureInstance != null)
            {
                RelatedStructureInstance.EventVisibilityFirstRevealed -= RefreshPilesVisibility;
            }
            
        }

        /// <summary>
        /// To manually inject values for Preview deposits
        /// </summary>
        public void SetInjects(PCDepositDefaultsAsset depositDefaults, PCBuildingManager buildingManager)
        {
            DepositDefaults = depositDefaults;
            BuildingManager = buildingManager;
        }
    }
}
