/*
 * Finds mods on disk, keeps a queue of mods to activate and, on activation, resets the game to its
 * defaults before loading each queued mod's sprites, sheet data, text icon atlas patches, building
 * asset bundles and localization overrides. A mod lives either under the Documents mods folder as
 * name/version or under the Steam Workshop root as steamId/name/version, and a version folder's
 * name must parse as a float. Callers fill the queue through SetModToActivate,
 * LoadModsFromSaveData or LoadAllAvailableMods, and then ActivateMods compares the queue with the
 * active set and reloads only when they differ. The first time a mod touches a sheet asset set, a
 * localization category or the icon atlas texture, the original is cached so SetDefaultData can
 * put it back. These caches are shared by every mod loaded in one activation. The active set is
 * written into saves as a compact string and read back to check and reload a save's mods.
 */
using ModsToolkit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using IXRANEX;
using PC.Utils;
using PC.WorldView;
using I2.Loc;
using VM.Sheets;
using Zenject;

namespace PC.Mods
{
    /// <summary>
    /// Lives as a ScriptableObject asset; the static Instance property finds it among loaded
    /// objects, so static lookups such as TryGetSprite work only once the asset is in memory.
    /// </summary>
    [CreateAssetMenu(fileName = "PCModsManager", menuName = "PC/PCModsManager")]
    public class PCModsManager : PCManagerWithState<PCModsManagerState>
    {
        #region Serialized

        /// <summary>
        /// Relative to the user's Documents folder, which FullPath prepends; each local mod is a
        /// folder directly below it, holding one folder per version.
        /// </summary>
        [SerializeField] private string FolderPath = "Floodland/Mods";
        /// <summary>
        /// Description and icon names are given without extension; CreateModData appends ".txt" and
        /// ".png" and looks inside the mod's latest version folder.
        /// </summary>
        [SerializeField] private string DescriptionName = "Description";
        [SerializeField] private string IconName = "Icon";
        /// <summary>
        /// Every top-level .png in this folder becomes a sprite keyed by its file name, and the
        /// text icon atlas image and coordinate file are read from here too.
        /// </summary>
        [SerializeField] private string GraphicsFolderName = "Gfx";
        [SerializeField] private string AssetBundlesFolderName = "AssetBundles";
        /// <summary>
        /// This is the only bundle file LoadAssetBundles reads from a mod's AssetBundles folder.
        /// </summary>
        [SerializeField] private string BuildingsBundleName = "buildings";
        [SerializeField] private string LocalizationsFolderName = "Localizations";
        /// <summary>
        /// Holds .tsv sheets whose base names are sheet categories; the same names decide whether
        /// two mods conflict in CheckDataCompatibility.
        /// </summary>
        [SerializeField] private string DataFolderName = "Data";
        /// <summary>
        /// Base names of the atlas image (.png) and its coordinate list (.txt); LoadTextIconAtlas
        /// does nothing unless both exist.
        /// </summary>
        [SerializeField] private string TextIconsAtlas = "TextIconAtlas";
        [SerializeField] private string TextIconAtlasCoords = "TextIconAtlasCoords";

        #endregion

        /// <summary>
        /// A data file whose name contains this label marks its sheet as additive, and the label is
        /// stripped to get the category, so "Buildings_Additive.tsv" becomes category "Buildings"
        /// with additive true.
        /// </summary>
        private const string AdditiveLabel = "_Additive";
        /// <summary>
        /// Save string example: "Boats:1.2|Rafts:2:123456" holds a local mod and a workshop mod
        /// whose steam id is the third field; nothing is escaped, so names, versions and ids must
        /// not contain '|' or ':'.
        /// </summary>
        private const char SaveModSeparator = '|';
        private const char SaveVersionSeparator = ':';

        // lib.id - sprite
        private Dictionary<string, Sprite> SpritesLibrary = new Dictionary<string, Sprite>();
        // lib.id - GameObject
        private Dictionary<string, GameObject> GameObjectsLibrary = new Dictionary<string, GameObject>();
        /// <summary>
        /// Stored separated for every VMAbstractAssetSet to allow undloading mods without reloading the whole manager.
        /// </summary>
        private Dictionary<VMAbstractAssetSet, List<object>> CachedAssetSets = new Dictionary<VMAbstractAssetSet, List<object>>();
        /// <summary>
        /// For unloading localizations. Key is cached full category path.
        /// </summary>
        private Dictionary<string, string> CachedLocalisations = new Dictionary<string, string>();

        // key asset bundle path; value ids of loaded objects
        private Dictionary<string, HashSet<string>> ObjectIDsByAssetBundles = new Dictionary<string, HashSet<string>>();
        private readonly char[] LocalizationCategorySeparator = { '/' };
        /// <summary>
        /// Localization rows are split into columns on tabs, and cached exports are split into
        /// lines on "\n".
        /// </summary>
        private readonly string[] LocalizationColumnSeprarator = { "\t" };
        private readonly string[] LocalizationLineSeprarator = { "\n" };
        private readonly char LocalizationExportColumnSeprarator = '\t';

        /// <summary>
        /// Its modable managers own the asset sets that mod data replaces in LoadData and restores
        /// in UnloadAllData.
        /// </summary>
        [Inject] private IGameManager GameManager;
        /// <summary>
        /// For example &lt;MyDocuments&gt;/Floodland/Mods with the default FolderPath.
        /// </summary>
        public string FullPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), FolderPath);
        public string SteamWorkshopPath => SteamHandler.GetAppsWorkshopRootFolderPath();
        /// <summary>
        /// Supplies the two shaders that LoadBuildingsBundle hands to each loaded prefab, so it
        /// must be assigned before a mod with a buildings bundle is loaded.
        /// </summary>
        public PCBuildingManager BuildingManager;

        #region TextIcons

        /// <summary>
        /// The TMP sprite asset whose sheet texture LoadTextIconAtlas patches; while a clone is in
        /// place, DefaultIconAtlas holds the original.
        /// </summary>
        [SerializeField] private TMP_SpriteAsset IconAtlasAsset;
        private Texture DefaultIconAtlas;

        /// <summary>
        /// Must be cached before (by replacement operation)
        /// </summary>
        private void CacheDefaultIconAtlas()
        {
            // Only the first mod that patches the atlas in an activation swaps in a clone; later
            // mods write into that same clone, and SetDefaultData puts the original back and
            // clears this field.
            if (DefaultIconAtlas != null)
                return;

            DefaultIconAtlas = IconAtlasAsset.spriteSheet;
            // Working on a clone keeps SetPixels edits off the original texture, which
            // SetDefaultData restores by reference.
            var textureClone = Instantiate(IconAtlasAsset.spriteSheet);
            IconAtlasAsset.spriteSheet = textureClone;
        }

        #endregion

        #region ModData

        // Dictionary<ModName, Tuple<Version, SteamID>>
        private Dictionary<string, Tuple<string, string>> ModsToActivate = new Dictionary<string, Tuple<string, string>>();
        /// <summary>
        /// Filled by LoadModData in queue order and cleared by SetDefaultData; the tuple holds the
        /// version folder name, then a steam id or "".
        /// </summary>
        private Dictionary<string, Tuple<string, string>> _ActiveMods = new Dictionary<string, Tuple<string, string>>();
        public IReadOnlyDictionary<string, Tuple<string, string>> ActiveMods => _ActiveMods;
        /// <summary>
        /// Used both for localization files and for Data sheets, in LoadData and GetModDataFiles.
        /// </summary>
        private const string LocalizationFileSearchPattern = "*.tsv";
        /// <summary>
        /// A mod is compatible when it has a valid latest version and none of its data sheet names
        /// are already used by a queued mod.
        /// </summary>
        public bool IsModCompatible(string modName, string modSteamId)
        {
            // No mods to load
            if (ModsToActivate.Count == 0) return true;

            var version = GetModLatestVersion(modName, modSteamId);
            // GetModLatestVersion returns null when the mod folder or a parseable version folder
            // is missing.
            if (version.IsNullOrEmpty()) return false;

            return CheckDataCompatibility(modName, new Tuple<string, string>(version, modSteamId));
        }
        /// <summary>
        /// Checks only that the exact version folder exists; its contents are not examined.
        /// </summary>
        public bool IsModAvailable(string modName, Tuple<string, string> version) => Directory.Exists(GetModPath(modName, version));

        /// <summary>
        /// Compares lowercased sheet names, so a new mod with Data/Buildings.tsv conflicts with a
        /// queued mod that has buildings.tsv; a clash with any one queued mod rejects the new one.
        /// </summary>
        private bool CheckDataCompatibility(string modName, Tuple<string, string> version)
        {
            var modDataFiles = GetModDataFiles(modName, version);

            // A mod with no Data sheets never conflicts, whatever the other mods hold.
            if (modDataFiles.Count == 0) return true;

            foreach (var mod in ModsToActivate)
            {
                var dataAlreadyAdded = GetModDataFiles(mod.Key, mod.Value);

                if (dataAlreadyAdded.Count != 0 && modDataFiles.Any(f => dataAlreadyAdded.Contains(f)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Item1 is the version folder name and Item2 the steam id; a non-empty id selects the
        /// workshop layout.
        /// </summary>
        public string GetModPath(string modName, Tuple<string, string> version)
        {
            if (!version.Item2.IsNullOrEmpty())
            {
                return GetSteamModPath(modName, version);
            }

            return Path.Combine(FullPath, modName, version.Item1);
        }
        /// <summary>
        /// Workshop layout is root/steamId/modName/version, so the id folder sits above the mod
        /// name.
        /// </summary>
        public string GetSteamModPath(string modName, Tuple<string, string> version) => Path.Combine(SteamWorkshopPath, version.Item2, modName, version.Item1);
        public string GetDataPath(string modName, Tuple<string, string> version) => Path.Combine(GetModPath(modName, version), DataFolderName);
        public string GetAssetBundlePath(string modName, Tuple<string, string> version) => Path.Combine(GetModPath(modName, version), AssetBundlesFolderName);
        public string GetGraphicsPath(string modName, Tuple<string, string> version) => Path.Combine(GetModPath(modName, version), GraphicsFolderName);
        /// <summary>
        /// For example &lt;mod version folder&gt;/Gfx/TextIconAtlas.png with the default names.
        /// </summary>
        public string GetTextIconAtlasPath(string modName, Tuple<string, string> version) => Path.Combine(GetGraphicsPath(modName, version), TextIconsAtlas) + ".png";
        public string GetTextIconAtlasCoordPath(string modName, Tuple<string, string> version) => Path.Combine(GetGraphicsPath(modName, version), TextIconAtlasCoords) + ".txt";
        public string GetLocalizationPath(string modName, Tuple<string, string> version) => Path.Combine(GetModPath(modName, version), LocalizationsFolderName);

        /// <summary>
        /// Scans the disk and builds ModData, icon textures included, each time it is read.
        /// </summary>
        public bool IsAnyModAvailable => ListMods().Count > 0;
        /// <summary>
        /// Workshop mods are collected first, then local ones; a mod found in both places appears
        /// twice, once with its steam id and once without.
        /// </summary>
        public List<ModData> ListMods()
        {
            List<ModData> mods = new List<ModData>();
            string path = FullPath;

            // The workshop scan comes after this check, so when the local mods folder is missing
            // the list is empty even if workshop mods exist.
            if (!Directory.Exists(path))
            {
                return mods;
            }

            string steamModsPath = SteamWorkshopPath;

            if (Directory.Exists(steamModsPath))
            {
                foreach (string modFolder in Directory.GetDirectories(steamModsPath, "*", SearchOption.TopDirectoryOnly))
                {
                    // Inside each workshop item folder only the first subdirectory is taken as the
                    // mod; its name becomes the mod name and the item folder's name the steam id.
                    var modIDFolder = Directory.GetDirectories(modFolder, "*", SearchOption.TopDirectoryOnly).FirstOrDefault();

                    if (modIDFolder.IsNullOrEmpty()) continue;

                    var data = CreateModData(modIDFolder, Path.GetFileName(modFolder));

                    if (data != null)
                        mods.Add(data);
                }
            }

            // Local mods get the default empty steam id, which later routes their paths to
            // FullPath.
            foreach (string modFolder in Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly))
            {
                var data = CreateModData(modFolder);

                if (data != null)
                    mods.Add(data);
            }

            return mods;
        }


        /// <summary>
        /// Builds the list entry from the latest version folder; a mod without a valid version
        /// folder yields null and is left out of the list.
        /// </summary>
        private ModData CreateModData(string modFolder, string steamModId = "")
        {
            string version = GetModLatestVersion(modFolder, steamModId);

            if (version == null)
            {
                return null;
            }

            var data = new ModData();

            data.Name = Path.GetFileName(modFolder);
            data.SteamId = steamModId;

            // Description and icon are optional; when missing the fields stay null.
            string descriptionPath = Path.Combine(modFolder, version, DescriptionName) + ".txt";

            if (File.Exists(descriptionPath))
            {
                data.Description = File.ReadAllText(descriptionPath);
            }

            string iconPath = Path.Combine(modFolder, version, IconName) + ".png";

            if (File.Exists(iconPath))
            {
                // Each call loads a fresh texture, so every listing creates new icon sprites.
                data.Icon = CreateSpriteFromFile(iconPath);
            }

            return data;
        }

        #endregion

    #region Mod

        /// <summary>
        /// Only the last path segment is parsed, in the invariant culture, so "…/1.25" gives 1.25
        /// on any system locale and "…/beta" fails.
        /// </summary>
        private bool TryParseVersionPathToVersion(string versionPath, out float version)
        {
            return float.TryParse(
                    Path.GetFileName(versionPath),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out version);
        }

        #endregion

        #region Activation

        /// <summary>
        /// Queues a mod for the next ActivateMods; without a version it picks the latest folder
        /// after a conflict check, and with a version, as from saves, it only checks the format.
        /// </summary>
        public void SetModToActivate(string modName, string steamModId, string version = "")
        {
            // A mod rejected here is dropped with no log, leaving the queue unchanged.
            if (version.IsNullOrEmpty() && IsModCompatible(modName, steamModId) == false)
            {
                return;
            }

            if (version.IsNullOrEmpty())
            {
                // GetModLatestVersion already returns the folder name as a string, so this keeps
                // it unchanged, e.g. "1.25".
                version = GetModLatestVersion(modName, steamModId).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // An explicit version skips both the conflict check and any check that the folder
                // exists; AreSaveModsAvailable covers existence for saves.
                if (float.TryParse(version,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out float _) == false)
                {
                    Debug.LogError($"Version [{version}] has incorrect format");
                    return;
                }
            }

            // Dictionary.Add throws if the name is already queued, for example the same mod name
            // from a local folder and a workshop item.
            ModsToActivate.Add(modName, new Tuple<string, string>(version, steamModId));
        }
        /// <summary>
        /// The active set is not touched; the removal takes effect at the next ActivateMods.
        /// </summary>
        public void RemoveModToActivate(string modName)
        {
            ModsToActivate.Remove(modName);
        }


        /// <summary>
        /// Raises EventLoadNotPossibleWithModsNeeded on failure, because callEvent defaults to
        /// true.
        /// </summary>
        public bool AreSaveModsAvailable(string saveName) => AreSaveModsAvailable(saveName, out _);

        /// <summary>
        /// Reads the save's metadata, parses its mod string and reports whether every required
        /// version folder exists; requiredMods always returns the parsed set, or an empty one when
        /// metadata is missing.
        /// </summary>
        public bool AreSaveModsAvailable(string saveName, out Dictionary<string, Tuple<string, string>> requiredMods, bool callEvent = true)
        {
            // The command object is created per call and destroyed on each of the three return
            // paths below.
            var readMetaCmd = GenericFactory.Create<VMReadMetaCommand>(this);
            var metaObject = readMetaCmd.Run(saveName);

            // Missing metadata or settings counts as not loadable: the event fires with an empty
            // set and the result is false.
            if (metaObject == null || metaObject.Meta == null || !readMetaCmd.Settings)
            {
                VMScriptableObject.DestroyImmediate(readMetaCmd);
                requiredMods = new Dictionary<string, Tuple<string, string>>();
                if (callEvent)
                {
                    EventLoadNotPossibleWithModsNeeded?.Invoke(requiredMods);
                }
                Debug.LogError($"AreSaveModsAvailable have missing reference! Save Name: {saveName}");
                //Cant have missing mod or settings!
                return false;
            }

            // The metadata entry keyed by Settings.Mods is parsed in the same format
            // GenerateModsSaveData writes.
            string rawSaveData = metaObject.Meta[readMetaCmd.Settings.Mods];
            requiredMods = ParseModsSaveData(rawSaveData);

            foreach (var mod in requiredMods)
            {
                // Stops at the first missing mod, but the event receives the whole required set,
                // not only the missing entries.
                if (!IsModAvailable(mod.Key, mod.Value))
                {
                    VMScriptableObject.DestroyImmediate(readMetaCmd);
                    if (callEvent)
                    {
                        EventLoadNotPossibleWithModsNeeded?.Invoke(requiredMods);
                    }
                    return false;
                }
            }
            VMScriptableObject.DestroyImmediate(readMetaCmd);
            return true;
        }

        /// <summary>
        /// Raised once for each building prefab that carries ModBuildingData; that component is
        /// destroyed right after, so handlers should take what they need during the call.
        /// </summary>
        public event Action<ModBuildingData> BuildingModDataLoaded;
        public event Action<Dictionary<string, Tuple<string, string>>> EventLoadNotPossibleWithModsNeeded;

        /// <summary>
        /// Replaces the queue with the save's mods and activates them; it returns true even when
        /// entries were rejected, as those are only logged.
        /// </summary>
        public bool LoadModsFromSaveData(string rawSaveData)
        {
            ModsToActivate.Clear();
            var mods = ParseModsSaveData(rawSaveData);
            foreach (var mod in mods)
            {
                // Passing the stored version makes SetModToActivate skip the latest-version lookup
                // and the conflict check.
                SetModToActivate(mod.Key, mod.Value.Item2, mod.Value.Item1);
            }
            
            ActivateMods();

            return true;
        }

        #endregion

        #region Private API

        /// <summary>
        /// Marks the mod active, then loads sprites, data, atlas patches, bundles and localizations
        /// in that order; each step returns early when its folder or files are missing, so a mod
        /// may supply any subset.
        /// </summary>
        private void LoadModData(string modName, Tuple<string, string> modVersion)
        {
            // ActiveMods is cleared by SetDefaultData before every reload, so this triggers only
            // when one activation loads the same name twice.
            if (ActiveMods.ContainsKey(modName))
            {
                Debug.LogError("Mod already loaded!");
                return;
            }

            _ActiveMods.Add(modName, modVersion);

            LoadSpritesLibrary(modName, modVersion);
            LoadData(modName, modVersion);
            LoadTextIconAtlas(modName, modVersion);
            LoadAssetBundles(modName, modVersion);
            LoadLocalizations(modName, modVersion);
        }

        /// <summary>
        /// Returns the game to its unmodded state: sprites and bundle objects are dropped, sheet
        /// assets and localizations are restored from the caches, the active set is emptied and the
        /// icon atlas gets its original texture back.
        /// </summary>
        private void SetDefaultData()
        {
            SpritesLibrary.Clear();

            UnloadAllData();
            UnloadAllAssetBundles();
            UnloadAllLocalizations();
            _ActiveMods.Clear();

            // When no mod cloned the atlas there is nothing to restore.
            if (DefaultIconAtlas == null) return;

            // The clone, with all mod pixels, is destroyed before the original texture is
            // reassigned.
            DestroyImmediate(IconAtlasAsset.spriteSheet);
            IconAtlasAsset.spriteSheet = DefaultIconAtlas;
            DefaultIconAtlas = null;
        }

        /// <summary>
        /// Re-imports each cached default export so every touched category gets its pre-mod texts
        /// back, then empties the cache for the next activation.
        /// </summary>
        private void UnloadAllLocalizations()
        {
            foreach (var fullCategory in CachedLocalisations)
            {
                var allLines = CachedLocalisations[fullCategory.Key].Split(LocalizationLineSeprarator, StringSplitOptions.None).ToList();

                // The export's header line stays as line 0, where HandleLocalizationFile reads it.
                // Trailing "" left by the final "\n" is dropped so no empty row is imported. An
                // Export_CSV result without that trailing newline keeps its last line.
                if (allLines.Last() == "")
                {
                    allLines.RemoveAt(allLines.Count - 1);
                }

                // The cached text goes through the same header-then-rows path as a mod file,
                // merged into the first language source.
                HandleLocalizationFile(fullCategory.Key, allLines.ToArray());
            }
            CachedLocalisations.Clear();
        }

        /// <summary>
        /// Applies the queue as a whole: either nothing changes, or every mod is unloaded and the
        /// queue is loaded again from scratch.
        /// </summary>
        public void ActivateMods()
        {
            // Tuples are compared by reference, so this matches only when the active entries are
            // the same instances a previous activation stored; re-queuing a mod with a new tuple
            // of equal values still leads to a full reload.
            if (ActiveMods.Count == ModsToActivate.Count &&
                ActiveMods.All(m => ModsToActivate.TryGetValue(m.Key, out var v) && m.Value == v))
            {
                return; // Mods already loaded
            }

            // Reset comes first so that caches and libraries hold only the defaults before any
            // queued mod loads.
            SetDefaultData();

            foreach (var mod in ModsToActivate)
            {
                // Mods load in the queue's enumeration order; a sprite file name used by two mods
                // makes SpritesLibrary.Add throw, while a duplicate bundle asset keeps the first
                // one loaded.
                LoadModData(mod.Key, mod.Value);
            }
        }

        /// <summary>
        /// Writes the active set, not the queue, e.g. "Boats:1.2|Rafts:2:123456"; an empty active
        /// set gives "".
        /// </summary>
        public string GenerateModsSaveData()
        {
            string saveData = "";

            int modCnt = 0;

            foreach (var mod in ActiveMods)
            {
                // The separator goes only between entries, never before the first one.
                if (modCnt > 0)
                {
                    saveData += SaveModSeparator;
                }

                saveData += $"{mod.Key}{SaveVersionSeparator}{mod.Value.Item1}";

                string modSteamID = mod.Value.Item2;

                // Local mods have no third field, which ParseModsSaveData reads as an empty steam
                // id.
                if (modSteamID.IsNullOrEmpty() == false)
                {
                    saveData += $"{SaveVersionSeparator}{modSteamID}";
                }

                modCnt++;
            }

            return saveData;
        }

        /// <summary>
        /// Reverses GenerateModsSaveData; null or empty input gives an empty dictionary.
        /// </summary>
        public Dictionary<string, Tuple<string, string>> ParseModsSaveData(string rawData)
        {
            Dictionary<string, Tuple<string, string>> mods = new Dictionary<string, Tuple<string, string>>();

            if (rawData.IsNullOrEmpty() == false)
            {
                string[] modStrs = rawData.Split(SaveModSeparator);

                foreach (string modStr in modStrs)
                {
                    string[] modStrContent = modStr.Split(SaveVersionSeparator);

                    int modStrContentLen = modStrContent.Length;

                    // An entry must have two fields (name, version) or three (plus steam id);
                    // "Boats" or "a:b:c:d" is logged and skipped.
                    if (modStrContentLen < 2 || modStrContentLen > 3)
                    {
                        Debug.LogError("Incorrect mod data!");
                        continue;
                    }

                    string modName = modStrContent[0];
                    string modVersion = modStrContent[1];
                    string modSteamID = modStrContentLen == 3 ? modStrContent[2] : "";

                    // A name appearing twice in the string makes Add throw.
                    mods.Add(modName, new Tuple<string, string>(modVersion, modSteamID));
                }
            }

            return mods;
        }

        /// <summary>
        /// Returns lowercased base names of the top-level .tsv sheets in the mod's Data folder, or
        /// an empty set when the folder is missing.
        /// </summary>
        private HashSet<string> GetModDataFiles(string modName, Tuple<string, string> version)
        {
            var files = new HashSet<string>();
            string path = GetDataPath(modName, version);

            if (!Directory.Exists(path))
            {
                return files;
            }

            foreach (string file in Directory.GetFiles(path, LocalizationFileSearchPattern, SearchOption.TopDirectoryOnly))
            {
                files.Add(Path.GetFileNameWithoutExtension(file).ToLower());
            }

            return files;
        }

        /// <summary>
        /// Looks under FullPath for local mods or under the workshop root by steam id, and returns
        /// the highest version folder name, or null when none parses.
        /// </summary>
        private string GetModLatestVersion(string modName, string steamId)
        {
            string path = steamId.IsNullOrEmpty() ? Path.Combine(FullPath, modName) : Path.Combine(SteamWorkshopPath, steamId, modName);

            if (Directory.Exists(path) == false)
            {
                Debug.LogError("Mod path not exists");
                return null;
            }

            // Unparseable folder names sort as 0, so among "1.0", "1.25" and "beta" the first item
            // is "1.25"; numeric order means "1.2" ranks above "1.10".
            string latestVersionPath =
                Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly)
                .OrderByDescending(v => TryParseVersionPathToVersion(v, out float version) ? version : 0.0f)
                .FirstOrDefault();

            // The first item is parsed again because it may be a non-numeric name, when no folder
            // parsed or every parsed value is at most 0.
            if (latestVersionPath == null || TryParseVersionPathToVersion(latestVersionPath, out float _) == false)
            {
                Debug.LogError("No valid mod version folder");
                return null;
            }

            // The folder name is returned as written, so "1.250" stays "1.250" in saves and paths.
            return Path.GetFileName(latestVersionPath);
        }

        /// <summary>
        /// Turns each top-level .png in Gfx into a sprite keyed by file name; the text icon atlas
        /// image, also a .png there, is added as well.
        /// </summary>
        private void LoadSpritesLibrary(string modName, Tuple<string, string> version)
        {
            string gfxPath = GetGraphicsPath(modName, version);

            if (!Directory.Exists(gfxPath))
            {
                return;
            }

            string[] filePaths = Directory.GetFiles(gfxPath, "*.png");
            int gfxPathLen = gfxPath.Length;
            foreach (string path in filePaths)
            {
                // Strips the folder and one separator before the extension, so ".../Gfx/Boat.png"
                // gives the id "Boat".
                string id = Path.GetFileNameWithoutExtension(path.Substring(gfxPathLen + 1));
                Sprite sprite = CreateSpriteFromFile(path);

                // Ids share one dictionary across all mods of an activation, and a repeated id
                // throws.
                SpritesLibrary.Add(id, sprite);
            }
        }

        /// <summary>
        /// Points the sheet manager at this mod's Data folder, then has every modable manager swap
        /// in cloned assets and rebuild them from the mod's sheets.
        /// </summary>
        private void LoadData(string modName, Tuple<string, string> version)
        {
            string dataPath = GetDataPath(modName, version);

            if (!Directory.Exists(dataPath))
            {
                return;
            }

            // Set before the file check, so the path is updated even when the folder holds no
            // sheets.
            IXRANEX.Sheets.VMGoogleSheetsManager.SetTSVFilePath(dataPath);
            try
            {
                string[] allFilePaths = Directory.GetFiles(dataPath, LocalizationFileSearchPattern);
                if (allFilePaths.Length == 0) return;

                var categories = allFilePaths.Select(path => Path.GetFileNameWithoutExtension(path)).ToArray();

                List <Tuple<string, bool>> categoriesToLoad = new List<Tuple<string, bool>>();
                foreach (var category in categories)
                {
                    // The label may sit anywhere in the name and every occurrence is removed.
                    var isAdditive = category.Contains(AdditiveLabel);
                    var correctedCategory = category.Replace(AdditiveLabel, "");
                    categoriesToLoad.Add(new Tuple<string, bool>(correctedCategory, isAdditive));
                }

                // Every manager receives every category; CacheDefaultData and the manager's own
                // lookup skip categories it does not have.
                foreach (var manager in GameManager.GetModableManagers())
                {
                    CacheDefaultData(manager, categories);

                    manager.RefreshAssetSet(categoriesToLoad);
                }
            }
            catch (Exception e)
            {
                // On failure, TSV reading is switched off and the exception is rethrown, so
                // ActivateMods does not load the remaining mods.
                IXRANEX.Sheets.VMGoogleSheetsManager.GetDataFromTSVFile = false;
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// For each category this manager owns, keeps the current assets as originals (first time
        /// only) and installs fresh clones, so the following RefreshAssetSet edits clones only.
        /// </summary>
        private void CacheDefaultData(IModableManager manager, string[] fileNames)
        {
            foreach (var file in fileNames)
            {
                // Raw file names are passed in, so the additive label is stripped here as well.
                var category = file.Replace(AdditiveLabel, "");
                var set = manager.GetAssetSet(category);

                if (set == null)
                    continue;

                var originalAssets = new List<object>();
                var newAssets = new List<object>();

                foreach (var asset in set.GetUntypedAssets())
                {
                    if (asset == null)
                        continue;

                    originalAssets.Add(asset);
                    // Every non-null asset must be a VMScriptableObject for this cast; null
                    // entries are dropped from both lists.
                    newAssets.Add(Instantiate((VMScriptableObject)asset));
                }

                // Only the first cache of a set is kept, so a later mod never replaces the true
                // originals with already-cloned assets.
                CachedAssetSets.TryAdd(set, originalAssets);

                // Runs on every call, so a second mod touching the same set clones the first mod's
                // edited clones and mod changes stack while the cache keeps the originals.
                set.SetAssetSet(newAssets);
            }
        }



        /// <summary>
        /// LoadImage resizes the 1x1 placeholder to the image's size; the sprite covers the whole
        /// texture with its pivot at the bottom-left corner, and each call creates a new texture.
        /// </summary>
        private Sprite CreateSpriteFromFile(string filePath)
        {
            byte[] data = File.ReadAllBytes(filePath);

            var tex = new Texture2D(1, 1);
            tex.LoadImage(data);
            return Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), Vector2.zero);
        }

        /// <summary>
        /// Copies rectangles listed in the coordinate file from the mod's atlas image into the same
        /// positions of the game's icon atlas, on a cloned texture.
        /// </summary>
        private void LoadTextIconAtlas(string modName, Tuple<string, string> version)
        {
            string atlasPath = GetTextIconAtlasPath(modName, version);
            string atlasCoordPath = GetTextIconAtlasCoordPath(modName, version);

            if (!File.Exists(atlasPath) || !File.Exists(atlasCoordPath))
            {
                return;
            }

            var atlasCoordLines = File.ReadLines(atlasCoordPath);

            var areasToOverwrite = new List<int[]>();

            foreach (string line in atlasCoordLines)
            {
                // Each line is "x|y|width|height"; lines with a different field count or a
                // non-integer field are skipped.
                string[] numbers = line.Split('|');

                if (numbers.Length != 4) continue;

                int[] areaToOverwrite = new int[4];
                bool allComponentsAreIntegers = true;

                for (int i = 0; i < numbers.Length; i++)
                {
                    if (int.TryParse(numbers[i], out int number))
                    {
                        areaToOverwrite[i] = number;
                    }
                    else
                    {
                        allComponentsAreIntegers = false;
                        break;
                    }
                }

                if (allComponentsAreIntegers)
                    areasToOverwrite.Add(areaToOverwrite);
            }

            // With no valid rectangle the atlas is not cloned and the image is never loaded.
            if (areasToOverwrite.Count == 0) return;

            // The clone must be in place before any SetPixels, so the original texture is left
            // intact.
            CacheDefaultIconAtlas();

            Sprite sprite = CreateSpriteFromFile(atlasPath);

            foreach (var areaToOverwrite in areasToOverwrite)
            {
                // For example "0|64|32|32" copies the 32x32 block whose bottom-left corner is at x
                // 0, y 64 (Unity counts y from the bottom); both textures must contain that block.
                var colors = sprite.texture.GetPixels(areaToOverwrite[0], areaToOverwrite[1], areaToOverwrite[2], areaToOverwrite[3]);

                ((Texture2D)IconAtlasAsset.spriteSheet).SetPixels(areaToOverwrite[0], areaToOverwrite[1], areaToOverwrite[2], areaToOverwrite[3], colors);
            }

            ((Texture2D)IconAtlasAsset.spriteSheet).Apply();

            // The Apply above uploads all patched areas in one go after the loop.
            Destroy(sprite);
        }


        #region AssetBundles

        /// <summary>
        /// Only the buildings bundle is read from the mod's AssetBundles folder.
        /// </summary>
        private void LoadAssetBundles(string mod, Tuple<string, string> version)
        {
            string assetBundlesPath = GetAssetBundlePath(mod, version);

            if (!Directory.Exists(assetBundlesPath))
            {
                return;
            }

            LoadBuildingsBundle(assetBundlesPath);

        }

        /// <summary>
        /// Loads the buildings bundle, then prepares each new prefab: fixes its materials with the
        /// manager's shaders and, when it carries ModBuildingData, copies that data into the
        /// world-view components.
        /// </summary>
        private void LoadBuildingsBundle(string bundlePath)
        {
            LoadAssetBundle(bundlePath, BuildingsBundleName);

            var fullPath = Path.Combine(bundlePath, BuildingsBundleName);

            // No entry exists when the bundle file is missing or failed to load, so there is
            // nothing to prepare.
            if (!ObjectIDsByAssetBundles.TryGetValue(fullPath, out var objectIDs)) return;

            foreach (var id in ObjectIDsByAssetBundles[fullPath])
            {
                var gameObject = GameObjectsLibrary[id];
                var visibleObject = gameObject.GetOrAddComponent<PCVisibleObjectPrefabProperties>();
                visibleObject.FixPrefabMaterials(BuildingManager.DefaultBuildingShader, BuildingManager.StandardLitShader);

                var modBuildingData = gameObject.GetComponent<ModBuildingData>();
                // Unity's object bool test, so a missing or destroyed component is skipped.
                if (modBuildingData)
                {
                    visibleObject.InitializeFromModData(modBuildingData);
                    gameObject.GetOrAddComponent<PCWorldViewBuilding>().InitializeFromModData(modBuildingData);
                    gameObject.GetOrAddComponent<PCWorldViewPhaseVisibilityController>().InitializeFromModData(modBuildingData);
                    BuildingModDataLoaded?.Invoke(modBuildingData);
                    // The data component is removed from the prefab once its values are in the
                    // world-view components and the event has run.
                    Destroy(modBuildingData);
                }
            }
        }

        /// <summary>
        /// Loads every GameObject in the bundle into GameObjectsLibrary and records their ids under
        /// the bundle's full path.
        /// </summary>
        private void LoadAssetBundle(string bundlePath, string bundleName)
        {
            string path = Path.Combine(bundlePath, bundleName);

            if (!File.Exists(path))
            {
                return;
            }

            AssetBundle assetBundle = AssetBundle.LoadFromFile(path);

            if (assetBundle == null)
            {
                return;
            }

            // The entry is registered before objects load, because LoadAssetBundleGameObjects adds
            // ids to it.
            if (!ObjectIDsByAssetBundles.ContainsKey(path))
            {
                ObjectIDsByAssetBundles.Add(path, new HashSet<string>());
            }
            else
            {
                // A path already registered since the last reset is not imported again.
                return; // We already loaded this bundle, skip reimporting
            }

            LoadAssetBundleGameObjects(assetBundle, path);

            // Unloading with false releases the bundle file but keeps the loaded prefabs usable.
            assetBundle.Unload(false);
        }

        /// <summary>
        /// Unity reports bundle asset names in lower case, so ids here are lower case, matching the
        /// ToLower lookup in TryGetGameObjectAsset.
        /// </summary>
        private void LoadAssetBundleGameObjects(AssetBundle bundle, string path)
        {
            string[] assets = bundle.GetAllAssetNames();

            var ids = ObjectIDsByAssetBundles[path];

            foreach (string objectPath in assets)
            {
                string id = Path.GetFileNameWithoutExtension(objectPath);

                // The first bundle to supply a name keeps it; later duplicates are warned about
                // and not recorded under their own bundle.
                if (GameObjectsLibrary.ContainsKey(id))
                {
                    Debug.LogWarning($"Asset with name: [{id}] already loaded");
                    continue;
                }

                GameObject gameObject = bundle.LoadAsset<GameObject>(objectPath);

                // Assets that are not GameObjects load as null and are ignored.
                if (gameObject != null)
                {
                    GameObjectsLibrary.Add(id, gameObject);

                    ids.Add(id);
                }
            }
        }

        #endregion

        #endregion

        #region Public API

        /// <param name="path">Location of the original PC AssetBundle from which the thing is loaded.</param>
        public void UnloadAssetBundleObjects(string path)
        {
            // The key is the bundle folder joined with the bundle name, as built in
            // LoadAssetBundle; an unknown path does nothing.
            if (!ObjectIDsByAssetBundles.TryGetValue(path, out var ids))
            {
                return;
            }

            foreach (var id in ids)
            {
                // Only ids recorded for this bundle are removed; a duplicate skipped here stays
                // with the bundle that loaded it first.
                GameObjectsLibrary.Remove(id);
            }

            ObjectIDsByAssetBundles.Remove(path);
        }

        /// <summary>
        /// Drops every prefab reference and bundle record, so the next activation imports bundles
        /// again.
        /// </summary>
        public void UnloadAllAssetBundles()
        {
            GameObjectsLibrary.Clear();
            ObjectIDsByAssetBundles.Clear();
        }

        /// <summary>
        /// Puts the original asset lists back into every cached set, switches TSV reading off and
        /// asks every manager to rebuild from the restored sets; PCDefaults managers also run
        /// UnloadMode.
        /// </summary>
        public void UnloadAllData()
        {
            foreach (var cachedSet in CachedAssetSets)
            {
                // The cached lists hold the objects present before the first mod touched each set.
                cachedSet.Key.SetAssetSet(cachedSet.Value);
            }

            // As after a mod's load, the managers build again what they build from these sheets,
            // also on assets that were not cached (a hub's choices), now from the game's own sheets.
            var restoredSheets = CachedAssetSets.Keys.Select(set => new Tuple<string, bool>(set.GetWorksheetName(), false)).ToList();
            CachedAssetSets.Clear();
            // Turned off before the refresh below, so managers read the game's own sheets again.
            IXRANEX.Sheets.VMGoogleSheetsManager.GetDataFromTSVFile = false;

            foreach (var manager in GameManager.GetModableManagers())
            {
                if (restoredSheets.Count > 0)
                {
                    manager.RefreshAssetSet(restoredSheets);
                }
                // Runs for every manager, even when nothing was cached.
                var defaultManager = manager as PCDefaults;
                if (defaultManager == null)
                    continue;

                defaultManager.UnloadMode();
            }
        }

        /// <summary>
        /// Treats each .tsv in the mod's Localizations folder as one category, caches its default
        /// export once, then merges the mod's rows into the first language source.
        /// </summary>
        private void LoadLocalizations(string modName, Tuple<string, string> version)
        {
            var localizationPath = GetLocalizationPath(modName, version);

            if (!Directory.Exists(localizationPath))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(localizationPath, LocalizationFileSearchPattern))
            {
                // The file name is the category, e.g. "Buildings.tsv" updates category
                // "Buildings".
                var categoryName = Path.GetFileNameWithoutExtension(file);
                var allLinesFromFile = File.ReadAllLines(file);

                // Only the first text read for a category is kept across every mod loaded in this
                // activation. A second mod touching the same category keeps that entry, so the
                // restore brings back the default text.
                if (!CachedLocalisations.ContainsKey(categoryName))
                    CachedLocalisations[categoryName] = LocalizationManager.Sources[0].Export_CSV(categoryName, LocalizationExportColumnSeprarator, true);

                HandleLocalizationFile(categoryName, allLinesFromFile);
            }
        }

        private void HandleLocalizationFile(string category, string[] allLinesFromFile)
        {
            var localizationData = new Dictionary<string, List<string[]>>();
            // The array must hold at least the header; with only the header no table is built and
            // nothing is imported.
            string localizationHeader = allLinesFromFile[0];

            // The header row is added once, ahead of the first data row.
            for (int i = 1; i < allLinesFromFile.Length; i++) //skipping header
            {
                if (!localizationData.ContainsKey(category))
                {
                    localizationData.Add(category, new List<string[]>() { localizationHeader.Split(LocalizationColumnSeprarator, StringSplitOptions.None) } );
                }

                var translationLine = allLinesFromFile[i];
                localizationData[category].Add(translationLine.Split(LocalizationColumnSeprarator, StringSplitOptions.None));
            }

            // Checked after parsing, so a file is read even when there is no source to import
            // into.
            if (LocalizationManager.Sources.Count == 0)
            {
                Debug.LogError("There is no language source data!");
                return;
            }

            if (LocalizationManager.Sources.Count > 1)
            {
                Debug.LogWarning("There are more than one language source data. Only the first one will be updated. Make sure this is desired behaviour.");
            }

            foreach (var entry in localizationData)
            {
                // Only the first language source is updated; others keep their texts.
                LocalizationManager.Sources[0].Import_CSV(entry.Key, entry.Value, eSpreadsheetUpdateMode.Merge);
            }
        }

        /// <summary>
        /// Returns false with a null sprite when no manager asset is loaded or the id is unknown;
        /// ids are matched exactly as file names, with no case change.
        /// </summary>
        public static bool TryGetSprite(string id, out Sprite sprite)
        {
            sprite = null;
            return Instance ? Instance.SpritesLibrary.TryGetValue(id, out sprite) : false;
        }

        /// <summary>
        /// Lowercases the query to match the lowercase bundle asset ids.
        /// </summary>
        public bool TryGetGameObjectAsset(string objectID, out GameObject gameObject)
        {
            return GameObjectsLibrary.TryGetValue(objectID.ToLower(), out gameObject);
        }

        /// <summary>
        /// Uses Unity's null test, so a destroyed cached instance is looked up again.
        /// </summary>
        public static PCModsManager Instance
        {
            get
            {
                if (!_Instance)
                {
                    // Picks the first loaded PCModsManager asset; the result stays null when none
                    // is in memory.
                    _Instance = Resources.FindObjectsOfTypeAll<PCModsManager>().FirstOrDefault();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Queues every listed mod at its latest version, in ListMods order, so a mod whose sheets
        /// clash with an earlier one is silently left out, then activates.
        /// </summary>
        private void LoadAllAvailableMods()
        {
            ModsToActivate.Clear();

            var mods = ListMods();

            foreach (var mod in mods)
            {
                // A mod name listed twice, local and workshop, passes the conflict check when it
                // has no sheets and then makes Add throw.
                SetModToActivate(mod.Name, mod.SteamId);
            }

            ActivateMods();
        }

        /// <summary>
        /// Checks the queue only, not what is currently active.
        /// </summary>
        public bool IsModSetToActivate(string mod)
        {
            return ModsToActivate.ContainsKey(mod);
        }

        /// <summary>
        /// Leaves the active mods loaded until the next ActivateMods.
        /// </summary>
        public void ClearModsToActivate()
        {
            ModsToActivate.Clear();
        }

        private static PCModsManager _Instance;

        #endregion

        /// <summary>
        /// One entry of ListMods: the folder name, the steam id or "", and the optional description
        /// text and icon sprite.
        /// </summary>
        public class ModData
        {
            public string Name;
            public string SteamId;
            public string Description;
            public Sprite Icon;
        }
    }

    /// <summary>
    /// Carries no fields; it only fills the state type parameter of the base manager.
    /// </summary>
    public class PCModsManagerState : VMSerializableScriptableObject
    {
    }
}
