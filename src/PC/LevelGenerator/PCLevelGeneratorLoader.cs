/*
 * Builds a grid of map-square sections around a centre cell, turns it into terrain and object
 * containers in the scene, and tears that grid down again. Generation first reads ruleset strings
 * and the active map-square assets into per-type candidate lists. It then walks concentric rings,
 * one per map type, choosing an asset for each ring slot while respecting overlaps and the Include
 * and Exclude rules. Empty outer rows are trimmed, and the attempt is retried with a new seed
 * until all mandatory Include tags are used. FinalizeGenerateTerrainSections must run afterwards
 * to load each square's scene and place its terrains and objects at the stored positions.
 * TerrainSections and the static cache of loaded scenes are the state shared across these steps.
 */
using PC;
using System;
using System.Collections.Generic;
using System.Linq;
using Nanomesh;
using PC.TerrainGrid;
using PC.WorldView;
using UnityEngine;
using UnityEngine.SceneManagement;
using IXRANEX;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;
using Sirenix.Utilities;
using ModestTree;
using Sirenix.OdinInspector;
using Zenject;

namespace PC.LevelGenerator
{
    /// <summary>
    /// Scriptable object that owns the generated section layout (TerrainSections) plus the
    /// per-attempt candidate lists and rule counters. Its injected terrain-grid manager,
    /// level-generator manager and defaults supply tile size, square size, map types, seeds and the
    /// active ruleset.
    /// </summary>
    [IXRANEX.JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "PCLevelGeneratorLoader", menuName = "PC/Level Generator/PCLevelGeneratorLoader")]
    public class PCLevelGeneratorLoader : IXRANEX.VMScriptableObject
    {
        [Inject][SerializeField] private TerrainGrid.PCTerrainGridManager TerrainGridManager;
        [Inject][SerializeField] private PCLevelGeneratorManager LevelGeneratorManager;
        [Inject][SerializeField] private PCDefaults Defaults;

        /// <summary>
        /// Prefix joined with a map-square ID and ".unity" in GetMapSquareScenePath to find that
        /// square's scene.
        /// </summary>
        public static string ScenesPath = "Assets/Scenes/LevelGenerator/MapSquares/";
        public static string TerrainsDataPath = "Assets/Scenes/LevelGenerator/MapSquaresTerrainData/";

        /// <summary>
        /// Set by PrepareTerrainSectionsFromLoad to report whether TrimEmptyEdges removed any rows
        /// or columns from the loaded layout.
        /// </summary>
        public bool TerrainSectionsWasTrimmedDuringLoad = false;
        /// <summary>
        /// Each entry is one placed section: either a map-square asset, which may span several
        /// cells, or an empty 1x1 cell with a null asset that gets the default terrain.
        /// </summary>
        public List<SectionData> TerrainSections = new List<SectionData>();

        /// <summary>
        /// Sum of the shifts TrimEmptyEdges applied for trimmed bottom rows (y) and left columns
        /// (x), each one subtracting a whole square width; set only when loading with gameplay
        /// bounds.
        /// </summary>
        public Vector2Int TerrainSectionsOffsetAfterTrim = Vector2Int.zero;

        /// <summary>
        /// Map type to candidate assets for the current attempt. An asset may appear several times,
        /// once per remaining allowed use, and a copy is removed each time the asset is placed.
        /// </summary>
        [JsonIgnore] private SerializableDictionary<string, List<PCMapSquareAsset>> AvailableMapTypeToMapSquareAssets = new SerializableDictionary<string, List<PCMapSquareAsset>>();
        /// <summary>
        /// Map type to the assets actually placed in the current attempt, filled by the success
        /// callback built in ChooseMapType.
        /// </summary>
        [JsonIgnore] private SerializableDictionary<string, List<PCMapSquareAsset>> UsedMapTypeToMapSquareAssets = new SerializableDictionary<string, List<PCMapSquareAsset>>();
        /// <summary>
        /// Rule type to map type to (Count, Tag) pairs parsed from the ruleset. Include counts are
        /// decremented in place as squares are placed, so the dictionary is rebuilt at the start of
        /// every attempt.
        /// </summary>
        [JsonIgnore] private RulesetRulesDictionary RulesetRulesDict = new RulesetRulesDictionary();
        /// <summary>
        /// For Include rules Count is a number stored as text and Tag may end in '!' to mark it
        /// mandatory. For the Exclude rules both parts are tag names matched against each other.
        /// </summary>
        public class RuleParams : List<(string Count, string Tag)>{}
        public class MapTypeToRuleParams : SerializableDictionary<string, RuleParams>{}
        public class RulesetRulesDictionary : SerializableDictionary<PCMapRulesetAsset.ERuleType, MapTypeToRuleParams>{}
        
        /// <summary>
        /// Global switch read from the manager. When true, terrains and object containers are
        /// always instantiated as copies, and the one-list-per-asset duplicate resolution is
        /// skipped.
        /// </summary>
        private bool AllowDuplicates => PCLevelGeneratorManager.AllowDuplicates;
        private void SetDirty() { }

        /// <summary>
        /// Serializable record of one section. Position is the world-space corner in x/z, RectArea
        /// is its footprint in the x/z plane, and Size counts map squares on each axis.
        /// </summary>
        [Serializable] public class SectionData
        {
            /// <summary>
            /// The asset reference and the scene objects below are JsonIgnore, so after a JSON load
            /// only MapSquareID and the layout values remain and the references must be found or
            /// rebuilt again.
            /// </summary>
            [JsonIgnore] public PCMapSquareAsset MapSquareAsset;
            public string MapSquareID;
            public string MapType;
            /// <summary>
            /// Index of MapType in the defaults' type list, which is also the ring number counted
            /// outward from the centre.
            /// </summary>
            public int TypeIndex;
            /// <summary>
            /// Slot number along the ring walk. It also advances past slots that ended up empty, so
            /// neighbouring slots differ by one; ExcludeNearby relies on this.
            /// </summary>
            public int IndexInType;
            public Vector3 Position;
            public Rect RectArea;
            public Vector2Int Size;

            [JsonIgnore] public Transform ObjectsContainer = null;
            [JsonIgnore] public PCTerrainGridSectionController[] TerrainGridSectionControllers = null;

            public SectionData(PCMapSquareAsset mapSquareAsset, string mapType, int typeIndex, int indexInType, Vector3 position, Rect rectArea, Vector2Int size)
            {
                MapSquareAsset = mapSquareAsset;
                // A null asset yields an empty ID, which marks the section as a plain
                // default-terrain cell.
                MapSquareID = MapSquareAsset ? MapSquareAsset.Data.ID : "";
                MapType = mapType;
                TypeIndex = typeIndex;
                IndexInType = indexInType;
                Position = position;
                RectArea = rectArea;
                Size = size;
            }

            /// <summary>
            /// Tells whether this section's terrain objects must be rebuilt.
            /// </summary>
            public bool ShouldRegenerateTerrainSections()
            {
                // Squares that are flagged to have no terrain never need terrain controllers, so
                // they never force a rebuild.
                if (MapSquareAsset && !MapSquareAsset.ShouldHaveTerrain) return false;
                if (TerrainGridSectionControllers.IsNullOrEmpty()) return true;
                // A partly filled array, for example after some terrains were destroyed, also
                // forces a rebuild.
                return TerrainGridSectionControllers.Contains(null);
            }
        }

        /// <summary>
        /// Rebuilds only the scene objects from the existing layout; the layout itself is not
        /// regenerated. Everything already present is destroyed first so that rebuilt terrains do
        /// not pile up on top of old ones.
        /// </summary>
        public void OnLevelGeneratorScenePreinstall(PCLevelGeneratorController levelGeneratorController)
        {
            if (!ShouldRegenerateTerrainSections()) return;
            DestroySectionsInScene();
            FinalizeGenerateTerrainSections(levelGeneratorController);
        }
        
        /// <summary>
        /// An empty layout counts as needing work, so the scene gets rebuilt even when nothing was
        /// generated yet.
        /// </summary>
        public bool ShouldRegenerateTerrainSections()
        {
            if (TerrainSections.Count <= 0) return true;
            return TerrainSections.Any(s => s.ShouldRegenerateTerrainSections());
        }

        /// <summary>
        /// Re-links each section's terrain controller slots to controllers already in the scene,
        /// for example after those references were lost in serialization. Slots that already hold a
        /// live controller are left untouched.
        /// </summary>
        public void FixGridSections()
        {
            if (TerrainSections.Count <= 0) return;
            // Looked up once and then searched per slot, rather than querying the scene once per
            // cell.
            var pcTerrainGridSectionControllers = FindObjectsOfType<PCTerrainGridSectionController>();
            foreach (SectionData terrainSection in TerrainSections)
            {
                // A 2x3 section needs 6 slots; an array of any other length is replaced, which
                // drops all of its existing links.
                int terrainSectionControllersNumber = terrainSection.Size.x * terrainSection.Size.y;
                if (terrainSection.TerrainGridSectionControllers == null || terrainSection.TerrainGridSectionControllers.Length != terrainSectionControllersNumber)
                    terrainSection.TerrainGridSectionControllers = new PCTerrainGridSectionController[terrainSectionControllersNumber];
                for (int y = 0; y < terrainSection.Size.y; y++)
                {
                    for (int x = 0; x < terrainSection.Size.x; x++)
                    {
                        // Row-major layout shared with GetOrCreateAndApplyTerrainSection: in a 2x2
                        // square, cell (1,1) maps to 1 + 1*2 = 3.
                        int index = x + y * terrainSection.Size.x;
                        if (!terrainSection.TerrainGridSectionControllers[index])
                        {
                            Vector2Int indexPos = new Vector2Int(x, y);
                            // Asset sections match a controller by source asset and cell index
                            // within the asset. Empty sections have no asset to compare, so they
                            // match any controller whose terrain sits at the section's position.
                            terrainSection.TerrainGridSectionControllers[index] = pcTerrainGridSectionControllers
                                .FirstOrDefault(s => 
                                    (terrainSection.MapSquareAsset && s.SourceMapSquareAsset == terrainSection.MapSquareAsset && s.SourceMapSquareIndex == indexPos) ||
                                    (!terrainSection.MapSquareAsset && s.ThisTerrain && s.ThisTerrain.GetPosition().IsAlmostEqual(terrainSection.Position)));
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Resets all layout and rule state for a new attempt. In edit mode with
        /// disableLoadingScenes set, existing scene objects are kept and only the data is cleared.
        /// </summary>
        public void ClearTerrainSections(bool disableLoadingScenes = false)
        {
            // In play mode the scene objects are always destroyed, whatever the flag says.
            if (Application.isPlaying || !disableLoadingScenes) DestroySectionsInScene();
            TerrainSections.Clear();
            TerrainSectionsOffsetAfterTrim = Vector2Int.zero;
            TerrainSectionsWasTrimmedDuringLoad = false;
            AvailableMapTypeToMapSquareAssets.Clear();
            UsedMapTypeToMapSquareAssets.Clear();
            RulesetRulesDict.Clear();
            SetDirty();
        }

        /// <summary>
        /// Removes every object generated for the layout: the object containers and terrains the
        /// sections reference, then any stray grid controllers in the "LevelGenerator" scene, and
        /// finally asks the scene's generator controller to clear itself. TerrainSections itself is
        /// not changed.
        /// </summary>
        public void DestroySectionsInScene()
        {
            foreach (SectionData terrainSection in TerrainSections)
            {
                if (terrainSection.ObjectsContainer)
                    DestroyImmediate(terrainSection.ObjectsContainer.gameObject);
                if (terrainSection.TerrainGridSectionControllers.IsNullOrEmpty()) continue;
                foreach (PCTerrainGridSectionController terrainGridSectionController in terrainSection.TerrainGridSectionControllers)
                {
                    if (terrainGridSectionController) DestroyImmediate(terrainGridSectionController.gameObject);
                }
            }

            // Sweeps controllers that no section references any more, for example ones left from a
            // layout whose references were already cleared.
            void DestroyAllInScene()
            {
                var pcTerrainGridSectionControllers = FindObjectsOfType<PCTerrainGridSectionController>();
                foreach (PCTerrainGridSectionController pcTerrainGridSectionController in pcTerrainGridSectionControllers)
                {
                    // Restricted by scene name so that terrains still in loaded map-square scenes,
                    // which are the sources for copies, are kept.
                    if(pcTerrainGridSectionController.gameObject.scene.name.Equals("LevelGenerator"))
                        DestroyImmediate(pcTerrainGridSectionController.gameObject);
                }
            }

            DestroyAllInScene();
            var objectPlacement = FindObjectOfType<PCLevelGeneratorController>();
            if (objectPlacement) objectPlacement.TryClearScene();
        }


        /// <summary>
        /// Installs a saved layout in place of the current one. When the game recorded gameplay
        /// bounds, empty border rows that lie outside those bounds are trimmed and the resulting
        /// shift is kept.
        /// </summary>
        public void PrepareTerrainSectionsFromLoad(List<SectionData> terrainSections)
        {
            // Clears before copying, so the previous layout's scene objects are destroyed while
            // their references are still held.
            ClearTerrainSections(false);
            // Refreshes the manager's map-square data before loaded section data is used.
            LevelGeneratorManager.CheckAllMapSquares();
            // ToList gives the loader its own list, so trimming never changes the caller's list.
            TerrainSections = terrainSections.ToList();
            if (PCGameController.hasLoadLastGameplayBounds)
            {
                // Keeps only types that some loaded section uses, in the defaults' order.
                // TrimEmptyEdges walks this array from last to first, treating the last entry as
                // the outermost ring.
                var availableMapSquareTypes = Defaults.MapSquaresTypes.ToList();
                foreach (var mapType in Defaults.MapSquaresTypes)
                {
                    if (TerrainSections.All(s => s.MapType != mapType))
                        availableMapSquareTypes.Remove(mapType);
                }
                TerrainSectionsWasTrimmedDuringLoad = TrimEmptyEdges(availableMapSquareTypes.ToArray(), PCGameController.loadLastGameplayBounds, out TerrainSectionsOffsetAfterTrim);
            }
            else
            {
                TerrainSectionsWasTrimmedDuringLoad = false;
            }
        }


        /// <summary>
        /// Runs generation attempts until the ruleset's mandatory tags are satisfied, raising the
        /// base seed after each failed attempt. Only one attempt is made in edit mode or when
        /// loading a save from an older revision, so that loaded games rebuild the layout their
        /// seed produced.
        /// </summary>
        public void GenerateTerrainSections(PCLevelGeneratorController levelGeneratorController, bool disableLoadingScenes = false)
        {
            bool isLoadingGame = CheckIsLoadingGameBeforeUpdate();
            bool isLoadSuccess = false;
            int tryNumber = 0;
            do
            {
                // Every attempt starts from an empty layout and freshly parsed rule counters, so a
                // failed attempt leaves no decremented counts behind.
                ClearTerrainSections(disableLoadingScenes);
                isLoadSuccess = PerformGenerateTerrainSections();
                if (isLoadingGame || !Application.isPlaying)
                    break;
                tryNumber++;
                // tryNumber reaches 1001 on the 1001st attempt, which then logs and returns with
                // whatever layout that attempt produced.
                if (tryNumber > 1000)
                {
                    Debug.LogError("Too many GenerateTerrainSections trys! Ruleset need some fixes!");
                    return;
                }

                if (!isLoadSuccess) 
                    LevelGeneratorManager.IncreaseBaseSeed();
            } while (!isLoadSuccess);
        }

        /// <summary>
        /// Wraps a single attempt so its exception is logged here before being rethrown to the
        /// caller.
        /// </summary>
        private bool PerformGenerateTerrainSections()
        {
            bool isLoadSuccess = false;
            try
            {
                isLoadSuccess = TryGenerateTerrainSections();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                throw;
            }
            SetDirty();
            return isLoadSuccess;
        }

        /// <summary>
        /// Second phase after generation or load: it creates or moves the terrain and object
        /// containers for every stored section. Any section that throws stops the loop after the
        /// error is logged.
        /// </summary>
        public void FinalizeGenerateTerrainSections(PCLevelGeneratorController levelGeneratorController)
        {
            try
            {
                foreach (SectionData terrainSection in TerrainSections)
                    TryGetOrCreateAndApplyTerrainSection(terrainSection, levelGeneratorController);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                throw;
            }
            SetDirty();
        }

        /// <summary>
        /// True only in play mode for a save whose recorded revision is positive and below the
        /// threshold; a revision of 0 means no save is being loaded.
        /// </summary>
        private bool CheckIsLoadingGameBeforeUpdate()
        {
            int loadGameRevision = PCGameController.loadGameRevision; //0: no load, >0: revision
            if (Application.isPlaying && loadGameRevision > 0 && loadGameRevision < 21852)
                return true;
            return false;
        }

        /// <summary>
        /// One generation attempt. It fills TerrainSections ring by ring from the centre outward
        /// and returns false if a mandatory Include tag still has unused count. The candidate lists
        /// and rule counters are rebuilt here and then consumed while the slots are filled.
        /// </summary>
        private bool TryGenerateTerrainSections()
        {
            LevelGeneratorManager.CheckAllMapSquares();

            // Size of one map square in world units, reused below to scale ring coordinates and
            // build overlap rectangles.
            float terrainTileWidth = TerrainGridManager.UnitsPerTile;
            float terrainWidth = terrainTileWidth * Defaults.MapSquaresSize.x;
            float terrainHeight = terrainTileWidth * Defaults.MapSquaresSize.y;
            AvailableMapTypeToMapSquareAssets.Clear();
            UsedMapTypeToMapSquareAssets.Clear();
            RulesetRulesDict.Clear();

            string[] defaultsMapSquareTypes = Defaults.MapSquaresTypes;
            var choosedMapRuleset = LevelGeneratorManager.CurrentMapRulesetAsset;
            // For older saves this is false, which turns off removing empty cells to make room for
            // multi-cell squares (see below).
            bool randomMirroring = CheckIsLoadingGameBeforeUpdate() == false;
            GetAllAvailableMapSquares(LevelGeneratorManager, choosedMapRuleset, AllowDuplicates, ref RulesetRulesDict, ref AvailableMapTypeToMapSquareAssets, out Dictionary<PCMapSquareAsset, List<List<PCMapSquareAsset>>> duplicates);
            // Without duplicates, an asset that qualified for several map types is kept in exactly
            // one of those type lists, picked at random. Each asset uses its own seed index, so
            // the picks follow the dictionary's enumeration order.
            if (!AllowDuplicates && !duplicates.IsNullOrEmpty())
            {
                int seedIndex = 0;
                foreach (var duplicate in duplicates)
                {
                    var possibleChoices = duplicate.Value;
                    LevelGeneratorManager.SetRandomInitStateBySeed(seedIndex, -1);
                    int choosedListIndex = Random.Range(0, possibleChoices.Count);
                    for (int i = possibleChoices.Count - 1; i >= 0 ; i--)
                    {
                        if(i == choosedListIndex) continue;
                        // List.Remove drops only the first occurrence. Non-duplicable assets are
                        // added once per list, so this removes the asset entirely from every list
                        // except the chosen one.
                        possibleChoices[i].Remove(duplicate.Key);
                    }

                    seedIndex++;
                }
            }

            int sectionIndex = 0;
            // With a ruleset, only the ruleset's type hierarchy is generated, in that order.
            // Without one, every default type is used.
            string[] mapSquaresTypes = choosedMapRuleset
                ? choosedMapRuleset.TypeHierarchyByRevision
                : defaultsMapSquareTypes;
            foreach (string mapType in mapSquaresTypes)
            {
                int mapTypeIndex = Defaults.MapSquaresTypes.IndexOf(mapType);
                // Ring k around a (2k+1)x(2k+1) block holds 8k cells: type index 0 gives the
                // single centre cell, 1 gives 8, 2 gives 16.
                int sectionsInTypeCount = Mathf.Max(1, mapTypeIndex * 8);
                int sectionInTypeIndex = 0;
                // A random starting slot and walk direction make each ring begin at a seeded
                // position and go either way round.
                ChooseStartPositionAndDirection(sectionIndex, mapTypeIndex, sectionsInTypeCount, out int firstPlace, out int direction);
                List<Vector3> possiblePositions = GetPossiblePositions(firstPlace, sectionsInTypeCount);
                if (direction < 0)
                    possiblePositions.Reverse();
                for (int i = 0; i < sectionsInTypeCount; i++)
                {
                    // Ring positions are in map-square units; with a square 100 units wide,
                    // (-1,0,1) becomes (-100,0,100).
                    Vector3 defaultSectionPosition = possiblePositions[sectionInTypeIndex];
                    defaultSectionPosition.x *= terrainWidth;
                    defaultSectionPosition.z *= terrainHeight;

                    // May return null when no candidate fits. The callback it produces commits the
                    // rule counts and list changes, and it is called only if the square is
                    // actually placed.
                    PCMapSquareAsset mapSquareAsset = ChooseMapType(sectionIndex, sectionInTypeIndex, mapTypeIndex,
                        sectionsInTypeCount, defaultSectionPosition, out Action onSuccessMethod);
                    // A null asset is treated as a single empty cell.
                    Vector2Int mapSquareSize = mapSquareAsset ? mapSquareAsset.Size : Vector2Int.one;
                    var isSectionBiggerThanOne = mapSquareSize.x > 1 || mapSquareSize.y > 1;
                    // Multi-cell squares on the negative side are shifted so that they grow
                    // outward, away from the centre.
                    var sectionPosition = FixPositionBySize(defaultSectionPosition, mapSquareSize, sectionIndex == 0);
                    var overlap = false;
                    var sizeRectArea = CalculateRectArea(sectionPosition, mapSquareSize);
                    List<SectionData> overlapTerrainSections = new List<SectionData>();
                    // Once any overlapped section holds an asset, nothing more is collected,
                    // because that asset cannot be displaced.
                    var canRemoveOverlapingSections = true;
                    foreach (SectionData otherSection in TerrainSections)
                    {
                        // Rect.Overlaps uses strict comparisons, so sections that only share an
                        // edge do not count as overlapping.
                        var otherRectArea = new Rect(otherSection.Position.x, otherSection.Position.z, otherSection.Size.x * terrainWidth, otherSection.Size.y * terrainHeight);
                        if (otherRectArea.Overlaps(sizeRectArea))
                        {
                            overlap = true;
                            if (otherSection.MapSquareAsset != null)
                                canRemoveOverlapingSections = false;
                            if(canRemoveOverlapingSections)
                                overlapTerrainSections.Add(otherSection);
                        }
                    }

                    // A multi-cell square may replace the empty cells under it, but only when
                    // every section it covers is empty and random mirroring is enabled.
                    if (randomMirroring && overlap && isSectionBiggerThanOne && canRemoveOverlapingSections)
                    {
                        foreach (SectionData overlapTerrainSection in overlapTerrainSections)
                            TerrainSections.Remove(overlapTerrainSection);
                        overlap = false;
                    }

                    // Otherwise a multi-cell square that collides falls back to an empty 1x1 cell
                    // at the slot's unshifted position. The overlap check is repeated because an
                    // earlier multi-cell square may already cover that cell.
                    if (overlap && isSectionBiggerThanOne)
                    {
                        mapSquareAsset = null;
                        onSuccessMethod = null;
                        mapSquareSize = Vector2Int.one;
                        sectionPosition = defaultSectionPosition;
                        overlap = false;
                        sizeRectArea = CalculateRectArea(sectionPosition, mapSquareSize);
                        foreach (SectionData otherSection in TerrainSections)
                        {
                            var otherRectArea = new Rect(otherSection.Position.x, otherSection.Position.z, otherSection.Size.x * terrainWidth, otherSection.Size.y * terrainHeight);
                            if (otherRectArea.Overlaps(sizeRectArea))
                            {
                                overlap = true;
                            }
                        }
                    }

                    // A slot that still overlaps, including a 1x1 asset landing on an earlier
                    // multi-cell square, adds nothing and never runs the callback, so its rule
                    // counts and candidate lists stay untouched.
                    if (!overlap)
                    {
                        onSuccessMethod?.Invoke();
                        TryGenerateMapSquare(mapSquareAsset, mapType, mapTypeIndex, sectionInTypeIndex, sectionPosition, sizeRectArea, mapSquareSize);
                    }

                    sectionInTypeIndex++;
                    // Both counters advance even for skipped slots, keeping the seeds and ring
                    // indices of later slots stable.
                    sectionIndex++;
                }
            }
            TrimEmptyEdges(mapSquaresTypes, null, out Vector2Int offsetAfterTrim);
            // This result drives the retry loop in GenerateTerrainSections.
            return CheckRulesetIncludeAllNeededChunks();
        }

        /// <summary>
        /// Removes full outer rows and columns made only of empty cells, moving inward ring by ring
        /// on each side until a side reaches a row that is not fully empty or is protected by
        /// gameplay bounds. Returns whether anything was removed.
        /// </summary>
        private bool TrimEmptyEdges(string[] mapTypes, Tuple<int, int, int, int> gameplayBounds, out Vector2Int offsetAfterTrim)
        {
            offsetAfterTrim = Vector2Int.zero;
            int mapSquaresWidth = Defaults.MapSquaresSize.x;
            int mapSquaresHeight = Defaults.MapSquaresSize.y;
            // The square's width is used as the step on both axes here, for row positions and for
            // offsets alike.
            float terrainWidth = TerrainGridManager.UnitsPerTile * mapSquaresWidth;

            int gameplayRulesLeft = 0;
            int gameplayRulesBottom = 0;
            int gameplayRulesRight = 0;
            int gameplayRulesTop = 0;
            bool hasProvidedGameplayBounds = gameplayBounds != null;
            if (hasProvidedGameplayBounds)
            {
                gameplayRulesLeft = gameplayBounds.Item1;
                gameplayRulesBottom = gameplayBounds.Item2;
                gameplayRulesRight = gameplayBounds.Item3;
                gameplayRulesTop = gameplayBounds.Item4;
            }

            HashSet<SectionData> sectionsToRemove = new HashSet<SectionData>();

            bool canTrim_Top = true;
            bool canTrim_Bottom = true;
            bool canTrim_Left = true;
            bool canTrim_Right = true;
            // Full side length of the outermost ring; it is set on the first loop pass because the
            // types are walked from last to first.
            var maxSideNumber = -1;

            // A row counts as empty only if it holds exactly maxSideNumber sections, all without
            // an asset. Such a row's sections are queued for removal.
            bool HasEmptyRow(Vector3 mask, int typeIndex)
            {
                // The mask picks an axis and a sign. For (0,0,1) with typeIndex 2 and width 100,
                // the x term is always 0 and z must be near 200, which is the top row. For
                // (-1,0,0), x must be near -200, which is the left column.
                var sectionsInRow = TerrainSections
                    .Where(t => t.MapSquareAsset == null && (t.Position.x * Math.Abs(mask.x)).IsAlmostEqual(typeIndex * mask.x * terrainWidth) && (t.Position.z * Math.Abs(mask.z)).IsAlmostEqual(typeIndex * mask.z * terrainWidth)).ToArray();
                if (sectionsInRow.Count() == maxSideNumber)
                {
                    sectionsToRemove.AddRange(sectionsInRow);
                    return true;
                }
                return false;
            }

            // Starts at the outermost type so that trimming proceeds inward. A side stops for good
            // at its first row that cannot be trimmed.
            for (int i = mapTypes.Length - 1; i >= 0; i--)
            {
                var mapType = mapTypes[i];
                int mapTypeIndex = Defaults.MapSquaresTypes.IndexOf(mapType);
                // Side length of the square that ends at ring mapTypeIndex: index 2 gives 5.
                int sectionsInTypeCount = (mapTypeIndex + 1) * 2 - 1;
                if (maxSideNumber == -1)
                    maxSideNumber = sectionsInTypeCount;

                if (canTrim_Top)
                {
                    // && binds tighter than ||, so when the bounds reach into this ring the side
                    // stops without calling HasEmptyRow, and that row is never queued. With a
                    // square height of 10 and type index 2, bounds top above 20 block trimming at
                    // the top.
                    if (hasProvidedGameplayBounds && gameplayRulesTop > mapTypeIndex * mapSquaresHeight || !HasEmptyRow(new Vector3(0, 0, 1), mapTypeIndex))
                    {
                        canTrim_Top = false;
                    }
                }

                // Bottom and left test against (mapTypeIndex - 1) times the negative square size;
                // for index 2 and size 10, bottom bounds below -10 block trimming.
                if (canTrim_Bottom && (hasProvidedGameplayBounds && gameplayRulesBottom < (mapTypeIndex - 1) * -mapSquaresHeight || !HasEmptyRow(new Vector3(0, 0, -1), mapTypeIndex)))
                {
                    canTrim_Bottom = false;
                }
                else if (canTrim_Bottom)
                {
                    // Each trimmed bottom row subtracts one square width from the reported y
                    // offset, and each trimmed left column below does the same for x.
                    offsetAfterTrim.y -= (int)terrainWidth;
                }

                if (canTrim_Left && (hasProvidedGameplayBounds && gameplayRulesLeft < (mapTypeIndex - 1) * -mapSquaresWidth || !HasEmptyRow(new Vector3(-1, 0, 0), mapTypeIndex)))
                {
                    canTrim_Left = false;
                }
                else if (canTrim_Left)
                {
                    offsetAfterTrim.x -= (int)terrainWidth;
                }

                if (canTrim_Right)
                {
                    if (hasProvidedGameplayBounds && gameplayRulesRight > mapTypeIndex * mapSquaresWidth || !HasEmptyRow(new Vector3(1, 0, 0), mapTypeIndex))
                    {
                        canTrim_Right = false;
                    }
                }
            }

            // Removal waits until every side is checked, so the row counts above still see all
            // sections, including those already queued.
            foreach (SectionData section in sectionsToRemove)
                TerrainSections.Remove(section);
            return sectionsToRemove.Count > 0;
        }

        /// <summary>
        /// Parses the ruleset's rule strings into rulesetRulesDict and builds, for each map type,
        /// the list of assets that may fill it. Each asset is repeated as many times as it may be
        /// used. With duplicates disallowed, it also reports every non-duplicable asset that ended
        /// up in more than one type list.
        /// </summary>
        public static void GetAllAvailableMapSquares(PCLevelGeneratorManager levelGeneratorManager, PCMapRulesetAsset choosedMapRuleset, bool allowDuplicates, ref RulesetRulesDictionary rulesetRulesDict, ref SerializableDictionary<string, List<PCMapSquareAsset>> availableMapTypeToMapSquareAssets, out Dictionary<PCMapSquareAsset, List<List<PCMapSquareAsset>>> duplicates)
        {
            string[] defaultsMapSquareTypes = PCDefaults.Instance.MapSquaresTypes;
            if (choosedMapRuleset)
            {
                // Each rule reads "RuleType:MapType:count*tag,count*tag". Missing parts make the
                // indexing below throw.
                foreach (string rule in choosedMapRuleset.RulesByRevision)
                {
                    string[] splitedRule = rule.Split(':');
                    // An unknown rule name leaves ruleType at the enum's default value, and the
                    // rule is filed under that value.
                    Enum.TryParse(splitedRule[0], out PCMapRulesetAsset.ERuleType ruleType);
                    if (!rulesetRulesDict.TryGetValue(ruleType, out MapTypeToRuleParams mapTypeToRuleParams))
                    {
                        mapTypeToRuleParams = new MapTypeToRuleParams();
                        rulesetRulesDict.Add(ruleType, mapTypeToRuleParams);
                    }
                    var mapType = splitedRule[1];
                    if (!mapTypeToRuleParams.TryGetValue(mapType, out RuleParams ruleParamsList))
                    {
                        ruleParamsList = new RuleParams();
                        mapTypeToRuleParams.Add(mapType, ruleParamsList);
                    }

                    var tags = splitedRule[2].Split(',');
                    foreach (string tag in tags)
                    {
                        var splittedTag = tag.Split('*');
                        var countString = splittedTag[0];
                        var tagString = splittedTag[1];
                        ruleParamsList.Add((countString, tagString));
                    }
                }
            }
            // Null when there is no ruleset, which disables the type filter and the Include tag
            // filter below.
            var mapSquaresTypes = choosedMapRuleset
                ? choosedMapRuleset.TypeHierarchyByRevision
                : null; 
            duplicates = new Dictionary<PCMapSquareAsset, List<List<PCMapSquareAsset>>>();
            // Local copies exist because the local function below cannot capture ref or out
            // parameters.
            var duplicatesResult = duplicates;
            var availableResult = availableMapTypeToMapSquareAssets;
            // An asset is considered once per map type it belongs to, so one asset can feed
            // several type lists.
            foreach (PCMapSquareAsset mapSquareAsset in levelGeneratorManager.GetActiveInGameByRevisionMapSquareAssets())
            {
                if (!mapSquareAsset) continue;
                foreach (string mapType in mapSquareAsset.TypeByRevision)
                {
                    // Defaults to a single entry per type. Only duplicable assets can get more,
                    // taken from their Include counts.
                    int countInTypePossibility = 1;
                    if (mapSquaresTypes != null)
                    {
                        // Types outside the ruleset's hierarchy are never generated, so their
                        // assets are not listed.
                        if (!mapSquaresTypes.Contains(mapType)) continue;
                        if (rulesetRulesDict.TryGetValue(PCMapRulesetAsset.ERuleType.Include, out MapTypeToRuleParams mapTypeToRuleParams))
                        {
                            if (mapTypeToRuleParams.TryGetValue(mapType, out RuleParams ruleParamsList))
                            {
                                // When several of the asset's tags match, the smallest count wins:
                                // counts 3 and 2 give 2 copies.
                                var highestInListCountInTypePossibility = int.MaxValue;
                                var mapSquareTagsFound = false;
                                foreach (string mapSquareTag in mapSquareAsset.TagByRevision)
                                {
                                    (string Count, string Tag) foundTag = ruleParamsList.Find(p => p.Tag.TrimEnd('!').Equals(mapSquareTag));
                                    // List.Find returns a default tuple with a null Count when no
                                    // entry matches, so that tag is skipped.
                                    if (foundTag.Count.IsNullOrEmpty()) continue;
                                    mapSquareTagsFound = true;
                                    var stringAsInt = int.Parse(foundTag.Count);
                                    if (highestInListCountInTypePossibility > stringAsInt)
                                        highestInListCountInTypePossibility = stringAsInt;
                                }

                                // With Include rules for this type, an asset carrying none of
                                // their tags is not a candidate for the type.
                                if (!mapSquareTagsFound) continue;
                                if (mapSquareAsset.CanBeDuplicated && highestInListCountInTypePossibility != int.MaxValue)
                                    countInTypePossibility = highestInListCountInTypePossibility;
                            }
                        }
                    }
                    bool canAdd = true;
                    var size = mapSquareAsset.Size;
                    // A multi-cell square must fit inside the outermost generated ring. A 2x2
                    // asset of type index 1 needs index 1 + 1 = 2, so the hierarchy must reach
                    // index 2; at index 2 with index 2 as the last ring it needs 3 and is
                    // rejected.
                    if (size.x > 1 || size.y > 1)
                    {
                        var indexOfType = defaultsMapSquareTypes.IndexOf(mapType);
                        if (indexOfType >= 0)
                        {
                            int maxIndexOfType = defaultsMapSquareTypes.Length - 1;
                            if (mapSquaresTypes != null)
                            {
                                // The last entry of the hierarchy is taken as the outermost ring.
                                var indexOfOoutermost = defaultsMapSquareTypes.IndexOf(mapSquaresTypes.Last());
                                if (indexOfOoutermost >= 0)
                                    maxIndexOfType = indexOfOoutermost;
                            }

                            int sizeMaxOneSide = Mathf.Max(mapSquareAsset.Size.x, mapSquareAsset.Size.y);
                            if (indexOfType + (sizeMaxOneSide - 1) > maxIndexOfType)
                                canAdd = false;
                        }
                    }

                    if (canAdd)
                    {
                        if (!availableResult.TryGetValue(mapType, out List<PCMapSquareAsset> sameTypeMapSquareAssets))
                        {
                            sameTypeMapSquareAssets = new List<PCMapSquareAsset>();
                            availableResult.Add(mapType, sameTypeMapSquareAssets);
                        }

                        // Adds one copy of the asset to this type's list, first recording every
                        // list that already contains a non-duplicable asset. This includes the
                        // current list if an earlier type added to it.
                        void AddMapSquareAssetToSameTypeMapSquareAssets()
                        {
                            // Only non-duplicable assets are tracked, and only when duplicates are
                            // globally disallowed; TryGenerateTerrainSections later keeps each of
                            // them in one list only.
                            if (!allowDuplicates && !mapSquareAsset.CanBeDuplicated)
                            {
                                foreach (var availableTypeToMapSquareAsset in availableResult)
                                {
                                    if (availableTypeToMapSquareAsset.Value.Contains(mapSquareAsset))
                                    {
                                        if (!duplicatesResult.TryGetValue(mapSquareAsset, out List<List<PCMapSquareAsset>> duplicatesList))
                                        {
                                            duplicatesList = new List<List<PCMapSquareAsset>>();
                                            duplicatesResult.Add(mapSquareAsset, duplicatesList);
                                        }

                                        if (!duplicatesList.Contains(sameTypeMapSquareAssets))
                                            duplicatesList.Add(sameTypeMapSquareAssets);
                                        if (!duplicatesList.Contains(availableTypeToMapSquareAsset.Value))
                                            duplicatesList.Add(availableTypeToMapSquareAsset.Value);
                                    }
                                }
                            }
                            sameTypeMapSquareAssets.Add(mapSquareAsset);
                        }

                        for (int i = 0; i < countInTypePossibility; i++)
                        {
                            AddMapSquareAssetToSameTypeMapSquareAssets();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a multi-cell square's corner so that it extends away from the centre on each axis
        /// with a size above 1. A 2-wide square at x = -100, with a width of 100, moves to -200 and
        /// covers -200 to 0, while one at +100 stays and covers 100 to 300.
        /// </summary>
        private Vector3 FixPositionBySize(Vector3 sectionPosition, Vector2 size, bool isStartChunk)
        {
            float terrainTileWidth = TerrainGridManager.UnitsPerTile;
            float terrainWidth = terrainTileWidth * Defaults.MapSquaresSize.x;
            float terrainHeight = terrainTileWidth * Defaults.MapSquaresSize.y;
            Vector3 correctedSectionPosition = sectionPosition;
            var sizeBiggerThanOneUnit = size.x > 1 || size.y > 1;
            if (sizeBiggerThanOneUnit)
            {
                if (size.x > 1)
                {
                    float xAdd = 0;
                    // For the centre chunk with an even width, a seeded coin sets the cut-off to 0
                    // or 1, so the square at x = 0 is shifted left or not and lands on either side
                    // of the centre.
                    if (isStartChunk && Mathf.RoundToInt(size.x) % 2 == 0)
                    {
                        LevelGeneratorManager.SetRandomInitStateBySeed(0, 0, false, true, false);
                        xAdd += Random.value >= 0.5f ? 1 : 0;
                    }
                    if(correctedSectionPosition.x < xAdd)
                        correctedSectionPosition.x -= (size.x - 1) * terrainWidth;
                }

                if (size.y > 1)
                {
                    float yAdd = 0;
                    if (isStartChunk && Mathf.RoundToInt(size.y) % 2 == 0)
                    {
                        LevelGeneratorManager.SetRandomInitStateBySeed(1, 0, false, true, true);
                        yAdd += Random.value >= 0.5f ? 1 : 0;
                    }
                    if (correctedSectionPosition.z < yAdd) 
                        correctedSectionPosition.z -= (size.y - 1) * terrainHeight;
                }
            }
            return correctedSectionPosition;
        }

        /// <summary>
        /// Footprint in the x/z plane. z is used as the rect's y, matching the rectangles built
        /// from stored sections.
        /// </summary>
        private Rect CalculateRectArea(Vector3 fixedPositionBySize, Vector2 size)
        {
            float terrainTileWidth = TerrainGridManager.UnitsPerTile;
            float terrainWidth = terrainTileWidth * Defaults.MapSquaresSize.x;
            float terrainHeight = terrainTileWidth * Defaults.MapSquaresSize.y;
            return new Rect(fixedPositionBySize.x, fixedPositionBySize.z, size.x * terrainWidth, size.y * terrainHeight);
        }



        /// <summary>
        /// Prepares a loaded square's objects before they are moved: it turns off random rotation
        /// on structure blocks and forces visual modifiers to refresh.
        /// </summary>
        public void FixLoadedObjectsBeforeTerrainReposition(GameObject targetObject)
        {
            foreach (StructureBlockComponent structureBlockComponent in targetObject.GetComponentsInChildren<StructureBlockComponent>(true).ToHashSet())
            {
                structureBlockComponent.RandomRotation = false;
            }

            foreach (var visualObjectsModificatorComponent in targetObject.GetComponentsInChildren<VisualObjectsModificatorComponent>(true).ToHashSet())
            {
                visualObjectsModificatorComponent.ForceRefresh();
            }
        }

        /// <summary>
        /// Needs the square's scene to be loaded by the time the lookup runs; otherwise the
        /// controller comes back null.
        /// </summary>
        public static PCMapSquareController LoadMapSquareSceneAndGetController(PCMapSquareAsset mapSquareAsset)
        {
            var mapSquareScene = LoadMapSquareScene(mapSquareAsset);
            return GetMapSquareControllerFromScene(mapSquareScene);
        }
        
        /// <summary>
        /// Returns the first root object carrying the controller, or null when the scene is not
        /// loaded or has none.
        /// </summary>
        public static PCMapSquareController GetMapSquareControllerFromScene(Scene scene)
        {
            if (scene.isLoaded)
            {
                var rootGameObjects = scene.GetRootGameObjects();
                foreach (GameObject rootGameObject in rootGameObjects)
                {
                    PCMapSquareController mapSquareController = rootGameObject.GetComponent<PCMapSquareController>();
                    if (mapSquareController)
                    {
                        return mapSquareController;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Cache of map-square scenes opened through this class, shared by all callers and emptied
        /// by UnloadLoadedMapSquareScenes.
        /// </summary>
        public static HashSet<Scene> LoadedMapSquareScenes = new HashSet<Scene>();
        public static Scene LoadMapSquareScene(PCMapSquareAsset mapSquareAsset)
        {
            return LoadMapSquareScene(mapSquareAsset.Data.ID);
        }
        
        /// <summary>
        /// Returns a cached scene whose name matches the ID first. Otherwise it loads the scene
        /// additively by ID and looks it up by path.
        /// </summary>
        public static Scene LoadMapSquareScene(string mapSquareID)
        {
            string scenePath = GetMapSquareScenePath(mapSquareID);
            if (!LoadedMapSquareScenes.IsNullOrEmpty())
            {
                foreach (var loadedMapSquareScene in LoadedMapSquareScenes)
                {
                    if (mapSquareID.Equals(loadedMapSquareScene.name))
                        return loadedMapSquareScene;
                }
            }
            var scene = SceneManager.GetSceneByPath(scenePath);
            if (!scene.isLoaded)
            {
                // Loads by name (the ID) but looks the result up by path, so the scene file name
                // must equal the ID.
                SceneManager.LoadScene(mapSquareID, LoadSceneMode.Additive);
                scene = SceneManager.GetSceneByPath(scenePath);
            }

            if (!scene.IsValid())
            {
                Debug.LogError($"LoadMapSquareScene - there is no scene {scenePath}");
            }
            else if (!scene.isLoaded)
            {
                Debug.LogError($"LoadMapSquareScene - scene wasn't loaded {scenePath}");
            }

            if (LoadedMapSquareScenes == null) LoadedMapSquareScenes = new HashSet<Scene>();
            // The scene is cached even after an error was logged, so later calls with the same ID
            // skip the load attempt.
            LoadedMapSquareScenes.Add(scene);
            return scene;
        }

        /// <summary>
        /// Deactivates every root object of an already loaded map-square scene; an invalid scene is
        /// only logged.
        /// </summary>
        public static void HideAllObjectsInMapSquareScene(string mapSquareID)
        {
            string scenePath = GetMapSquareScenePath(mapSquareID);
            var scene = SceneManager.GetSceneByPath(scenePath);
            if (!scene.IsValid())
            {
                Debug.LogError($"HideAllObjectsInMapSquareScene - there is no scene {scenePath}");
                return;
            }

            if (scene.isLoaded)
            {
                var rootGameObjects = scene.GetRootGameObjects();
                foreach (GameObject rootGameObject in rootGameObjects)
                    rootGameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Starts an asynchronous unload for every cached scene and empties the cache at once,
        /// without waiting for the unloads to finish.
        /// </summary>
        public static void UnloadLoadedMapSquareScenes()
        {
            if (LoadedMapSquareScenes.IsNullOrEmpty()) return;
            Debug.Log("UnloadLoadedMapSquareScenes");
            foreach (Scene loadedMapSquareScene in LoadedMapSquareScenes)
            {
                UnloadMapSquareScene(loadedMapSquareScene);
            }
            LoadedMapSquareScenes.Clear();
        }
        
        public static void UnloadMapSquareScene(string mapSquareID)
        {
            string scenePath = GetMapSquareScenePath(mapSquareID);
            var scene = SceneManager.GetSceneByPath(scenePath);
            UnloadMapSquareScene(scene);
        }
        
        /// <summary>
        /// Scenes that are invalid or not loaded are skipped silently.
        /// </summary>
        public static void UnloadMapSquareScene(Scene mapSquareScene)
        {
            if (mapSquareScene.IsValid() && mapSquareScene.isLoaded)
            {
                SceneManager.UnloadSceneAsync(mapSquareScene);
            }
        }

        public static string GetMapSquareScenePath(PCMapSquareAsset mapSquareAsset)
        {
            return GetMapSquareScenePath(mapSquareAsset.Data.ID);
        }

        public static string GetMapSquareScenePath(string mapSquareID)
        {
            // For an ID "Abc" this gives "Assets/Scenes/LevelGenerator/MapSquares/Abc.unity".
            return PCLevelGeneratorLoader.ScenesPath+mapSquareID + ".unity";
        }

        /// <summary>
        /// Lists the cells of one ring in square units, walking clockwise from the top-left corner
        /// starting at slot offset; callers scale and may reverse the list. Only the first
        /// sectionsInTypeCount slots from the offset are produced, wrapping round the ring.
        /// </summary>
        private List<Vector3> GetPossiblePositions(int offset, int sectionsInTypeCount)
        {
            List<Vector3> possiblePositions = new List<Vector3>();
            if (sectionsInTypeCount == 1)
            {
                possiblePositions.Add(Vector3.zero);
                return possiblePositions;
            }

            // For an 8-cell ring: 3 cells per layer side, 2 steps per side and a centring shift of
            // 1. For 16: 5, 4 and 2.
            int sectionNumberInLayer = sectionsInTypeCount / 4 + 1;
            int sectionNumberInSide = (sectionNumberInLayer - 1);
            int offsetAdjustment = (sectionNumberInLayer/2);
            var startIndex = sectionsInTypeCount + offsetAdjustment + offset;
            var finishIndex = sectionsInTypeCount + offsetAdjustment + offset + sectionsInTypeCount;
            
            for (int startingPlace = startIndex; startingPlace < finishIndex; startingPlace++)
            {
                // Side 0 runs along the top, 1 down the right, 2 along the bottom and 3 up the
                // left; place mod 4 lets indices past one lap wrap back to side 0.
                int place = (int)Mathf.Floor((float)startingPlace/sectionNumberInSide);
                int sideIndex = place * sectionNumberInSide;
                int sideNumber = place - (int)Mathf.Floor(place/4f) * 4;
                int indexInSide = startingPlace - sideIndex;

                int x = -10;
                int z = -10;

                if (sideNumber == 0)
                {
                    x = indexInSide;
                    z = 0;
                }
                else if (sideNumber == 1)
                {
                    x = sectionNumberInSide;
                    z = -indexInSide;
                }
                else if (sideNumber == 2)
                {
                    x = sectionNumberInSide - indexInSide;
                    z = -sectionNumberInSide;
                }
                else if (sideNumber == 3)
                {
                    x = 0;
                    z = -sectionNumberInSide + indexInSide;
                }

                // Trace with 8 cells and offset 0: startIndex is 9, giving place 4, side 0 and
                // index 1, so (1,0) shifted by 1 becomes (0,0,1), the cell above the centre.
                Vector3 position = new Vector3(x - offsetAdjustment, 0, z + offsetAdjustment);
                possiblePositions.Add(position);
            }

            return possiblePositions;
        }

        /// <summary>
        /// Both values are seeded from the section and type indices with different flags, so start
        /// and direction are drawn independently.
        /// </summary>
        private void ChooseStartPositionAndDirection(int sectionIndex, int mapTypeIndex, int sectionsInTypeCount, out int firstPlace, out int direction)
        {
            LevelGeneratorManager.SetRandomInitStateBySeed(sectionIndex, mapTypeIndex, false, true, false);
            firstPlace = Random.Range(0, sectionsInTypeCount);
            LevelGeneratorManager.SetRandomInitStateBySeed(sectionIndex, mapTypeIndex, false, false, true);
            direction = Random.value >= 0.5f ? 1 : -1;
        }
        
        /// <summary>
        /// Picks a random candidate for the slot from the type's list after the ruleset checks. It
        /// returns null when nothing fits, and hands back a callback that commits the choice.
        /// </summary>
        private PCMapSquareAsset ChooseMapType(int sectionIndex, int sectionInTypeIndex, int mapTypeIndex, int sectionsInTypeCount, Vector3 sectionPosition, out Action onSuccessMethod)
        {
            onSuccessMethod = null;
            string mapType = Defaults.MapSquaresTypes[mapTypeIndex];
            // The type is taken from the defaults by index, so mapTypeIndex must be a valid index
            // into that list.
            if (!AvailableMapTypeToMapSquareAssets.TryGetValue(mapType, out List<PCMapSquareAsset> mapSquareAssetsList) || mapSquareAssetsList.Count <= 0)
            {
                return null;
            }

            var choosedMapRuleset = LevelGeneratorManager.CurrentMapRulesetAsset;
            // Filters a copy so that rejected candidates stay available for other slots.
            List<PCMapSquareAsset> availableMapSquareAssetsList = mapSquareAssetsList.ToList();
            if (choosedMapRuleset)
            {
                for (int i = availableMapSquareAssetsList.Count - 1; i >= 0; i--)
                {
                    PCMapSquareAsset currentMapSquareAsset = availableMapSquareAssetsList[i];
                    if (!CheckCanChooseMapSquareAsset(currentMapSquareAsset ,mapType, mapTypeIndex, sectionIndex, sectionInTypeIndex, sectionsInTypeCount, sectionPosition))
                    {
                        availableMapSquareAssetsList.RemoveAt(i);
                    }
                }
            }

            if (availableMapSquareAssetsList.Count <= 0)
            {
                return null;
            }

            LevelGeneratorManager.SetRandomInitStateBySeed(sectionIndex, mapTypeIndex, mapSquareChoiceSeed:true);
            PCMapSquareAsset choosedMapSquareAsset = availableMapSquareAssetsList.GetRandomElement();
            if (choosedMapSquareAsset)
            {
                // Run only when the square is actually placed. It decrements Include counts,
                // removes one copy from the type's candidate list, so a single-copy asset cannot
                // be picked again for this type, and records the asset as used.
                onSuccessMethod = () =>
                {
                    if (choosedMapRuleset)
                    {
                        ApplyMapSquareAssetToRuleset(choosedMapSquareAsset, mapType, mapTypeIndex, sectionIndex, sectionInTypeIndex, sectionsInTypeCount, sectionPosition);
                    }
                    mapSquareAssetsList.Remove(choosedMapSquareAsset);
                    if (!UsedMapTypeToMapSquareAssets.TryGetValue(mapType,
                        out List<PCMapSquareAsset> sameTypeMapSquareAssets))
                    {
                        sameTypeMapSquareAssets = new List<PCMapSquareAsset>();
                        UsedMapTypeToMapSquareAssets.Add(mapType, sameTypeMapSquareAssets);
                    }

                    sameTypeMapSquareAssets.Add(choosedMapSquareAsset);
                };
            }
            return choosedMapSquareAsset;
        }

        /// <summary>
        /// Same checks as for choosing, but with onlyCheck false so matching Include counts are
        /// decremented. The Exclude checks never change state.
        /// </summary>
        private bool ApplyMapSquareAssetToRuleset(PCMapSquareAsset mapSquareAsset, string mapType, int mapTypeIndex, int sectionIndex, int sectionInTypeIndex, int sectionsInTypeCount, Vector3 sectionPosition)
        {
            return CheckCanChooseMapSquareAsset(mapSquareAsset, mapType, mapTypeIndex, sectionIndex, sectionInTypeIndex, sectionsInTypeCount, sectionPosition, false);
        }

        /// <summary>
        /// Decides whether an asset may fill a slot under the three rule types, checked in order;
        /// the first failing rule rejects it. With onlyCheck false, passing Include entries also
        /// consume one use each.
        /// </summary>
        private bool CheckCanChooseMapSquareAsset(PCMapSquareAsset mapSquareAsset, string mapType, int mapTypeIndex, int sectionIndex, int sectionInTypeIndex, int sectionsInTypeCount, Vector3 sectionPosition, bool onlyCheck = true)
        {
            if (RulesetRulesDict.TryGetValue(PCMapRulesetAsset.ERuleType.ExcludeNearby, out MapTypeToRuleParams mapTypeToRuleParamsExcludeNearby))
            {
                if (mapTypeToRuleParamsExcludeNearby.TryGetValue(mapType, out RuleParams ruleParamsListExcludeNearby))
                {
                    var nearbyTags = new HashSet<string>();
                    foreach (string mapSquareAssetTag in mapSquareAsset.TagByRevision)
                    {
                        for (int i = 0; i < ruleParamsListExcludeNearby.Count; i++)
                        {
                            (string Count, string Tag) ruleTag = ruleParamsListExcludeNearby[i];
                            // Exclude pairs are symmetric: for a rule "A*B", an asset tagged A
                            // must avoid B, and one tagged B must avoid A.
                            if (ruleTag.Count == mapSquareAssetTag)
                            {
                                nearbyTags.Add(ruleTag.Tag);
                            }
                            else if (ruleTag.Tag == mapSquareAssetTag)
                            {
                                nearbyTags.Add(ruleTag.Count);
                            }
                        }
                    }

                    if (nearbyTags.Count > 0)
                    {
                        foreach (var section in TerrainSections)
                        {
                            if (section.MapSquareAsset && section.MapSquareAsset.TypeByRevision.Contains(mapType))
                            {
                                // Neighbour means the slot just before this one in the same ring,
                                // or slot 0 when this is the ring's last slot, which closes the
                                // loop.
                                if (section.IndexInType == sectionInTypeIndex - 1 || (section.IndexInType == 0 && sectionInTypeIndex == (sectionsInTypeCount - 1)))
                                {
                                    // A neighbour matches on either its tags or its type names.
                                    if (nearbyTags.Any(t => section.MapSquareAsset.TagByRevision.Contains(t) || section.MapSquareAsset.TypeByRevision.Contains(t)))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }


            if (RulesetRulesDict.TryGetValue(PCMapRulesetAsset.ERuleType.ExcludeAllNearby, out MapTypeToRuleParams mapTypeToRuleParamsExcludeAllNearby))
            {
                if (mapTypeToRuleParamsExcludeAllNearby.TryGetValue(mapType, out RuleParams ruleParamsListExcludeAllNearby))
                {
                    var nearbyTags = new HashSet<string>();
                    foreach (string mapSquareAssetTag in mapSquareAsset.TagByRevision)
                    {
                        for (int i = 0; i < ruleParamsListExcludeAllNearby.Count; i++)
                        {
                            (string Count, string Tag) ruleTag = ruleParamsListExcludeAllNearby[i];
                            if (ruleTag.Count == mapSquareAssetTag)
                            {
                                nearbyTags.Add(ruleTag.Tag);
                            }
                            else if (ruleTag.Tag == mapSquareAssetTag)
                            {
                                nearbyTags.Add(ruleTag.Count);
                            }
                        }
                    }

                    if (nearbyTags.Count > 0)
                    {
                        float terrainTileWidth = TerrainGridManager.UnitsPerTile;
                        float terrainWidth = terrainTileWidth * Defaults.MapSquaresSize.x;
                        float terrainHeight = terrainTileWidth * Defaults.MapSquaresSize.y;
                        var mapSquareSize = mapSquareAsset.Size;
                        // The candidate's real footprint is computed as it would be placed,
                        // including the shift for multi-cell squares.
                        var fixedPositionBySize = FixPositionBySize(sectionPosition, mapSquareSize, sectionIndex == 0);
                        Rect sizeRectArea = CalculateRectArea(fixedPositionBySize, mapSquareSize);
                        // Growing the footprint by one square on every side makes edge and corner
                        // neighbours overlap, since Overlaps ignores rectangles that only touch. A
                        // 1x1 at (0,0) with width 100 grows to -100..200 and catches a square at
                        // (100,100), but not one at (200,0).
                        sizeRectArea.xMin -= terrainWidth;
                        sizeRectArea.yMin -= terrainHeight;
                        sizeRectArea.xMax += terrainWidth;
                        sizeRectArea.yMax += terrainHeight;
                        foreach (SectionData section in TerrainSections)
                        {
                            if (section.MapSquareAsset)
                            {
                                // Compares against the stored RectArea, which for asset sections
                                // is the footprint used when they were placed.
                                if(sizeRectArea.Overlaps(section.RectArea))
                                {
                                    if (nearbyTags.Any(t => section.MapSquareAsset.TagByRevision.Contains(t) || section.MapSquareAsset.TypeByRevision.Contains(t)))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (RulesetRulesDict.TryGetValue(PCMapRulesetAsset.ERuleType.Include, out MapTypeToRuleParams mapTypeToRuleParamsInclude))
            {
                if (mapTypeToRuleParamsInclude.TryGetValue(mapType, out RuleParams ruleParamsListInclude))
                {
                    bool foundTag = false;
                    foreach (string mapSquareAssetTag in mapSquareAsset.TagByRevision)
                    {
                        for (int i = 0; i < ruleParamsListInclude.Count; i++)
                        {
                            (string Count, string Tag) ruleTag = ruleParamsListInclude[i];
                            // The trailing '!' is ignored when matching, so mandatory and optional
                            // entries match tags the same way.
                            if (ruleTag.Tag.TrimEnd('!').Equals(mapSquareAssetTag))
                            {
                                int left = int.Parse(ruleTag.Count);
                                // Entries with no count left do not qualify; int.Parse throws if
                                // the count text is not a number.
                                if (left > 0)
                                {
                                    foundTag = true;
                                    if (!onlyCheck)
                                    {
                                        // Every matching entry with a count left is decremented,
                                        // so an asset with two matching tags uses up one from
                                        // each.
                                        int newValue = left - 1;
                                        ruleParamsListInclude[i] = (newValue.ToString(), ruleTag.Tag); 
                                    }
                                }
                            }
                        }
                    }

                    // With Include rules for the type, the asset needs at least one matching entry
                    // that still has count left.
                    if (!foundTag)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fails the attempt when any mandatory Include entry, one whose tag ends in '!', still has
        /// a positive count. It logs all of them with the ruleset name and seed.
        /// </summary>
        private bool CheckRulesetIncludeAllNeededChunks()
        {
            string not = "";
            if (RulesetRulesDict.TryGetValue(PCMapRulesetAsset.ERuleType.Include, out MapTypeToRuleParams mapTypeToRuleParamsInclude))
            {
                foreach (var mapType in mapTypeToRuleParamsInclude)
                {
                    var mapTypeName = mapType.Key;
                    var ruleParamsListInclude = mapType.Value;
                    for (int i = 0; i < ruleParamsListInclude.Count; i++)
                    {
                        (string Count, string Tag) ruleTag = ruleParamsListInclude[i];
                        if (ruleTag.Tag.EndsWith("!"))
                        {
                            int left = int.Parse(ruleTag.Count);
                            if (left > 0)
                            {
                                if(!not.IsNullOrEmpty())
                                    not += ", ";
                                not += mapTypeName + ":" + ruleTag.Tag + " ("+left+" unused)";
                            }
                        }
                    }
                }
            }
            if (!not.IsNullOrEmpty())
            {
                var rulesetName = LevelGeneratorManager.CurrentMapRulesetAsset ? LevelGeneratorManager
                    .CurrentMapRulesetAsset.name : "Unknown";
                Debug.LogWarning("Ruleset "+rulesetName+" with seed {"+LevelGeneratorManager.CurrentBaseSeed+"} unhandle tags: "+ not);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records the section in the layout only; scene objects are created later by
        /// FinalizeGenerateTerrainSections.
        /// </summary>
        private void TryGenerateMapSquare(PCMapSquareAsset mapSquareAsset, string mapType, int mapTypeIndex, int indexInType, Vector3 position, Rect rectArea, Vector2Int size)
        {
            TerrainSections.Add(new SectionData(mapSquareAsset, mapType, mapTypeIndex, indexInType, position, rectArea, size));
        }
        
        public void TryGetOrCreateAndApplyTerrainSection(SectionData targetSectionData, PCLevelGeneratorController levelGeneratorController)
        {
            try
            {
                GetOrCreateAndApplyTerrainSection(targetSectionData, levelGeneratorController);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                throw;
            }
        }
        
        /// <summary>
        /// Loads the section's map-square scene and places its terrains and object container under
        /// the generator's transform at the section's position. Copies are made when duplicates are
        /// allowed or the asset is duplicable; otherwise the original objects are moved out of the
        /// square's scene.
        /// </summary>
        private void GetOrCreateAndApplyTerrainSection(SectionData targetSectionData, PCLevelGeneratorController levelGeneratorController)
        {
            var levelBuilderTransform = levelGeneratorController ? levelGeneratorController.transform : null;
            var terrainTileWidth = TerrainGridManager.UnitsPerTile;
            PCMapSquareAsset mapSquareAsset = targetSectionData.MapSquareAsset;
            PCMapSquareController mapSquareController = mapSquareAsset ? LoadMapSquareSceneAndGetController(mapSquareAsset) : null;
            // Runs before any moving or copying, so copies already carry the fixed settings.
            if (mapSquareController)
                FixLoadedObjectsBeforeTerrainReposition(mapSquareController.gameObject);
            
            // Follows the asset's current size rather than the stored Size; empty sections get a
            // single cell.
            Vector2Int size = mapSquareAsset ? mapSquareAsset.Size : Vector2Int.one;
            int terrainSectionControllersNumber = size.x * size.y;
            if (targetSectionData.TerrainGridSectionControllers == null || targetSectionData.TerrainGridSectionControllers.Length != terrainSectionControllersNumber)
                targetSectionData.TerrainGridSectionControllers = new PCTerrainGridSectionController[terrainSectionControllersNumber];

            var mapSquareDataID = mapSquareAsset ? mapSquareAsset.Data.ID : "UnknownMapSquare";
            // Empty sections always get terrain; asset sections only if the asset asks for it.
            if (mapSquareAsset ? mapSquareAsset.ShouldHaveTerrain : true)
            {
                for (int y = 0; y < size.y; y++)
                {
                    for (int x = 0; x < size.x; x++)
                    {
                        int index = x + y * size.x;
                        // A cell with no source terrain in the square's scene falls back to an
                        // instance of the default terrain.
                        Terrain sourceTerrain = mapSquareController ? mapSquareController.GetMapTerrain(x, y) : null;
                        Terrain tempTerrain = null;
                        if (sourceTerrain)
                        {
                            // A copy keeps the source in the square's scene for later placements;
                            // moving the original allows a single use only.
                            tempTerrain = AllowDuplicates || (mapSquareAsset && mapSquareAsset.CanBeDuplicated)
                                ? Object.Instantiate(sourceTerrain)
                                : sourceTerrain;
                        }
                        else
                        {
                            tempTerrain = Instantiate(LevelGeneratorManager.DefaultMapSquareTerrain);
                        }
                        
                        
                        Vector3 terrainSize = new Vector3(
                            terrainTileWidth * Defaults.MapSquaresSize.x,
                            tempTerrain.terrainData.size.y,
                            terrainTileWidth * Defaults.MapSquaresSize.y);
                        // Brings the terrain's horizontal extent to exactly one map square while
                        // keeping its height, so cells line up edge to edge.
                        if (!tempTerrain.terrainData.size.IsAlmostEqual(terrainSize))
                        {
                            tempTerrain.terrainData.size = terrainSize;
                        }

                        tempTerrain.name = mapSquareDataID+"_Terrain_["+x+","+y+"]";
                        if (tempTerrain.transform.parent != levelBuilderTransform)
                            tempTerrain.transform.SetParent(levelBuilderTransform, true);
                        if (mapSquareController)
                        {
                            mapSquareController.FixTerrainGrouping(tempTerrain);
                        }
                        // Cells are laid out from the section corner: cell (1,0) of a square 100
                        // units wide sits 100 units further along x.
                        tempTerrain.transform.localPosition = targetSectionData.Position + new Vector3(terrainSize.x * x, 0, terrainSize.z * y);
                        tempTerrain.gameObject.SetActive(true);
                        var pcTerrainGridSectionController = tempTerrain.GetComponent<PCTerrainGridSectionController>();
                        // Stored at the same row-major index that FixGridSections and
                        // ShouldRegenerateTerrainSections use.
                        targetSectionData.TerrainGridSectionControllers[index] = pcTerrainGridSectionController;
                    }
                }
            }

            // Objects are placed only when the square has a container and the generator
            // controller, if there is one, has not disabled containers.
            if (mapSquareController && mapSquareController.ObjectsContainer && (!levelGeneratorController || !levelGeneratorController.ObjectsContainerDisabled))
            {
                Transform objectsContainer = null;
                var containerName = mapSquareDataID+"_"+mapSquareController.ObjectsContainer.name;
                var pcMapSquareObjectsContainer = mapSquareController.ObjectsContainer
                    .GetComponent<PCMapSquareObjectsContainer>();
                if (pcMapSquareObjectsContainer)
                {
                    // Called on the source container before any copy is made, so a copy inherits
                    // the result.
                    pcMapSquareObjectsContainer.CheckPosition();
                }
                objectsContainer = AllowDuplicates || (mapSquareController.MapSquareAsset && mapSquareController.MapSquareAsset.CanBeDuplicated) 
                    ? Object.Instantiate(mapSquareController.ObjectsContainer) 
                    : mapSquareController.ObjectsContainer;
                objectsContainer.name = containerName;
                pcMapSquareObjectsContainer = objectsContainer.GetComponent<PCMapSquareObjectsContainer>();
                if (pcMapSquareObjectsContainer)
                {
                    // Variants are chosen from the current base seed, so the same seed shows the
                    // same variants.
                    pcMapSquareObjectsContainer.ActivateVariantsBySeed(LevelGeneratorManager.CurrentBaseSeed); 
                    foreach (PCMapSquareObjectsVariant targetVariant in objectsContainer.GetComponentsInChildren<PCMapSquareObjectsVariant>(true))
                    {
                        // Children of inactive variants are destroyed so that unchosen content is
                        // not kept in the level. Nested variant objects are skipped and remain.
                        if (targetVariant && !targetVariant.gameObject.activeSelf)
                        {
                            foreach (Transform gameObjectTransform in targetVariant.gameObject.GetComponentsInChildren<Transform>(true))
                            {
                                if (gameObjectTransform && gameObjectTransform.parent == targetVariant.transform && !gameObjectTransform.gameObject.GetComponent<PCMapSquareObjectsVariant>())
                                {
                                    DestroyImmediate(gameObjectTransform.gameObject);
                                }
                            }
                        }
                    }
                }
                // The local position is set only when the container had to be reparented here.
                if (objectsContainer.transform.parent != levelBuilderTransform)
                {
                    objectsContainer.transform.SetParent(levelBuilderTransform, false);
                objectsContainer.transform.localPosition = targetSectionData.Position;
                }
                targetSectionData.ObjectsContainer = objectsContainer;
            }
        }
    }
}
