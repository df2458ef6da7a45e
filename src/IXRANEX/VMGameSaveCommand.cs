/*
 * Saves the game state as JSON. It walks a graph of serializable scriptable objects outward from
 * the roots, serializes them on thread-pool workers, and writes the result to a save file. Run
 * puts the roots in a work queue (ToSerialize), moves batches into Serialized and hands each batch
 * to a worker. While a worker serializes, the reference resolver writes nested objects as their
 * serialization IDs and queues ones not yet taken, so the queue grows until the whole graph is
 * covered. Each object's JSON and type name collect in SaveData. SaveDataToFile then groups the
 * IDs by type and SaveFile writes the data through a temporary file. The contract resolver and the
 * converter list are kept in static fields and reused by later saves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using I2.Loc;
using ModestTree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PC;
using PC.TerrainGrid;
using UnityEngine;
using Zenject;
using Sirenix.Utilities;
using Sirenix.Serialization;
using System.Threading;
using System.Diagnostics;
using UnityEngine.Profiling;
using PC.Logistics;
using PC.Citizens;
using Debug = UnityEngine.Debug;

namespace IXRANEX
{
    /// <summary>
    /// Run sets ToSerialize, Serialized and ObjectToSerializeByThread to null when it ends, so each
    /// instance carries out a single save.
    /// </summary>
    public class VMGameSaveCommand : VMSaveLoadCommandAbstract
    {
        [Inject] public VMSerializationManager SerializationManager;
        /// <summary>
        /// Resolved only when CreateSettings reads Value, then handed to the terrain tile
        /// converter; OnDestroy sets the field to null.
        /// </summary>
        [InjectOptional] private LazyInject<PCTerrainGridController> TerrainGridController;

        /// <summary>
        /// Objects already handed to a worker; GetReference queues an object only if it is not
        /// here, so an object referenced from many places is serialized once. Every lock pair takes
        /// this set before ToSerialize.
        /// </summary>
        private HashSet<VMSerializableScriptableObject> Serialized = new HashSet<VMSerializableScriptableObject>();
        /// <summary>
        /// Objects found but not yet taken: the roots at first, then the referenced objects that
        /// workers add through GetReference.
        /// </summary>
        private HashSet<VMSerializableScriptableObject> ToSerialize = new HashSet<VMSerializableScriptableObject>();
        /// <summary>
        /// Count of taken objects a worker has finished with, whether written, skipped or failed;
        /// Run's loop ends when it equals Serialized.Count.
        /// </summary>
        private int SerializationCounter;
        /// <summary>
        /// Batches queued but not finished: Run increments it before queuing a batch and
        /// SerializeObject decrements it after the whole batch.
        /// </summary>
        private int UsedThreads;
        /// <summary>
        /// Key-value pairs from Run's metas; SaveFile adds the checksum to its JSON when meta is
        /// saved.
        /// </summary>
        private VMSerializationSaveDataMeta MetaData = new VMSerializationSaveDataMeta();
        /// <summary>
        /// Receives the root IDs, each object's JSON and type name, and asset descriptions, from
        /// several threads under locks on its dictionaries.
        /// </summary>
        private VMSerializationSaveData SaveData = new VMSerializationSaveData();

        [SerializeField] [JsonIgnore] private Dictionary<string, int> Type2Size = new Dictionary<string, int>();
        private VMSerializedData SerializedData = null;
        /// <summary>
        /// Name of an older save that SaveFile deletes once the new file is written; set by
        /// ScheduleRemoveOldSaveAfterSaveNewOne and cleared after use.
        /// </summary>
        public static string OldSaveToRemoveAfterSaveNewOne = null;

        /// <summary>
        /// These types drive CreateProperty's filters: members on MonoBehaviour instances, of
        /// MonoBehaviour type, or of the Sirenix serialization data type are skipped.
        /// </summary>
        public static readonly Type IgnoredTypeForSerialization_MonoBehaviour = typeof(MonoBehaviour);

        public static readonly Type IgnoredTypeForSerialization_SirenixSerializationData =
            typeof(SerializationData);

        public static readonly Type TypeForSerialization_IEnumerable = typeof(IEnumerable);

        public static readonly string IgnoredMemberName_serializationData = "serializationData";
        /// <summary>
        /// Static, so the converter list built on the first CreateSettings call is carried into the
        /// settings of every later save.
        /// </summary>
        private static JsonSerializerSettings SerializerSettings;
        private static IContractResolver ContractResolver;
        /// <summary>
        /// For each worker thread's managed ID: the object it is currently serializing and whether
        /// IsReferenced has already let that object through once.
        /// </summary>
        private Dictionary<int, (VMSerializableScriptableObject, bool wasSerialized)> ObjectToSerializeByThread = new Dictionary<int, (VMSerializableScriptableObject, bool)>();
        private object SerializationCounterLockObject = new object();
        private object UsedThreadsLockObject = new object();

        /// <summary>
        /// Workers add messages under a lock on this list; Run logs and clears them after all
        /// objects are done.
        /// </summary>
        public static List<string> SerializationErrors = new List<string>();
        protected static bool SaveProfilerSamples => false;

        /// <summary>
        /// Reference resolver for Json.NET. When the serializer asks it, every VMScriptableObject
        /// except the top-level object of the current thread counts as a reference, and its
        /// serialization ID is written in place of its body.
        /// </summary>
        [JsonIgnoreSerializationAttribute]
        private class ReferenceResolver : IReferenceResolver
        {
            private VMGameSaveCommand GameSaveCommand;

            public ReferenceResolver(VMGameSaveCommand gameSaveCommand)
            {
                GameSaveCommand = gameSaveCommand;
            }

            public object ResolveReference(object context, string reference)
            {
                return null;
            }

            /// <summary>
            /// Gives the ID written for a referenced object. Assets are recorded in
            /// SerializeId2AssetDescription and are not serialized. Other serializable objects are
            /// queued for their own entry. Anything else gets an empty string.
            /// </summary>
            public string GetReference(object context, object value)
            {
                var serializableAsset = value as VMScriptableObject;
                if (!serializableAsset)
                {
                    return string.Empty;
                }

                var assetGuid = serializableAsset.GetSerializationID();
                bool isAsset = false;
                lock (GameSaveCommand.AssetDatabase)
                {
                    isAsset = GameSaveCommand.AssetDatabase.IsAsset(serializableAsset);
                }

                if (isAsset)
                {
                    // Only the first sighting of an asset ID stores its name and full type name;
                    // later ones return the same ID without changes.
                    lock (GameSaveCommand.SaveData.SerializeId2AssetDescription)
                    {
                        if (!GameSaveCommand.SaveData.SerializeId2AssetDescription.ContainsKey(assetGuid))
                        {
                            GameSaveCommand.SaveData.SerializeId2AssetDescription.Add(assetGuid,
                                new VMSerializationSaveData.AssetDescription(serializableAsset.GameObjectName,
                                    serializableAsset.GetType().FullName));
                        }
                    }

                    return assetGuid;
                }


                // Not an asset: only a VMSerializableScriptableObject gets its own entry; any
                // other VMScriptableObject reaches this point and gets an empty reference.
                var serializableScriptableObject = value as VMSerializableScriptableObject;
                if (serializableScriptableObject == null)
                {
                    return string.Empty;
                }

                lock (GameSaveCommand.Serialized)
                {
                    lock (GameSaveCommand.ToSerialize)
                    {
                        // Taken objects are no longer in ToSerialize, so the check against
                        // Serialized stops a finished or running object from being queued again;
                        // re-adding an object already queued leaves the HashSet unchanged.
                        if (!GameSaveCommand.Serialized.Contains(serializableScriptableObject))
                        {
                            GameSaveCommand.ToSerialize.Add(serializableScriptableObject);
                        }
                    }
                }

                return assetGuid;
            }

            /// <summary>
            /// The first time a thread meets its own top-level object, this returns false once so
            /// the body is written. After that, any VMScriptableObject, including that same object
            /// met again, counts as a reference.
            /// </summary>
            public bool IsReferenced(object context, object value)
            {
                if (value is VMSerializableScriptableObject o)
                {
                    lock (GameSaveCommand.ObjectToSerializeByThread)
                    {
                        var threadId = Thread.CurrentThread.ManagedThreadId;
                        // The indexer throws if this thread has no entry; SerializeObject sets the
                        // entry before each serialize call.
                        var (serializingObjectOfThisThread,wasSerialized) = GameSaveCommand.ObjectToSerializeByThread[threadId];
                        if (o == serializingObjectOfThisThread && wasSerialized == false)
                        {
                            GameSaveCommand.ObjectToSerializeByThread[threadId] =
                                (serializingObjectOfThisThread, true);
                            return false;
                        }
                    }
                }

                return value is VMScriptableObject;
            }

            public void AddReference(object context, string reference, object value)
            {
            }
        }

        /// <summary>
        /// Turns auto-property backing-field names into the property name, since the resolver also
        /// reads non-public fields; for example "&lt;Health&gt;k__BackingField" becomes "Health".
        /// </summary>
        [JsonIgnoreSerializationAttribute]
        public class DefaultNamingStrategy : NamingStrategy
        {
            private const char prefix = '<';
            private const string regexString = "<(.+?)>k__BackingField";

            private string GetAutoPropertyName(string fieldName)
            {
                Match match = Regex.Match(fieldName, regexString);
                return !match.Success ? null : match.Groups[1].Value;
            }

            protected override string ResolvePropertyName(string name)
            {
                string value = name;
                if (value[0] == '<')
                {
                    value = this.GetAutoPropertyName(name);
                    // A name that starts with '<' but does not match the pattern is kept
                    // unchanged.
                    if (value.IsNullOrEmpty())
                    {
                        value = name;
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Contract resolver: it assigns converters to particular types and decides which fields
        /// and properties are written.
        /// </summary>
        [JsonIgnoreSerializationAttribute]
        public class CustomResolver : DefaultContractResolver
        {
            public VMSerializationDictConverter SerializationDictConverter;
            public VMSerializationVector2IntConverter SerializationVector2IntConverter;
            public PCTerrainGridTileConverter TerrainGridTileConverter;
            public PCBuildingCategoryStatusSampleConverter BuildingCategoryStatusSampleConverter;
            public PCBuildingCategoryStatusSampleDataConverter BuildingCategoryStatusSampleDataConverter;
            public VMSerializationDelegateConverter SerializationDelegateConverter;

            public CustomResolver(PCTerrainGridController terrainGridController)
            {
                SerializationDictConverter = new VMSerializationDictConverter();
                SerializationVector2IntConverter = new VMSerializationVector2IntConverter();
                TerrainGridTileConverter = new PCTerrainGridTileConverter(terrainGridController);
                BuildingCategoryStatusSampleConverter = new PCBuildingCategoryStatusSampleConverter();
                BuildingCategoryStatusSampleDataConverter = new PCBuildingCategoryStatusSampleDataConverter();
                SerializationDelegateConverter = new VMSerializationDelegateConverter();

                // custom NamingStrategy
                this.NamingStrategy = new VMGameSaveCommand.DefaultNamingStrategy();
                // Types marked [Serializable] are not forced to field-only handling, and
                // non-public members are included so that CreateProperty can filter them.
                this.IgnoreSerializableAttribute = false;
                this.DefaultMembersSearchFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            }

            /// <summary>
            /// The first matching check wins: dictionary, then Vector2Int, then terrain tile, then
            /// any delegate type.
            /// </summary>
            protected override JsonContract CreateContract(Type objectType)
            {
                var defaultSerialization = base.CreateContract(objectType);

                if (SerializationDictConverter.CanConvert(objectType))
                {
                    defaultSerialization.Converter = SerializationDictConverter;
                }
                else if (SerializationVector2IntConverter.CanConvert(objectType))
                {
                    defaultSerialization.Converter = SerializationVector2IntConverter;
                }
                else if (objectType == typeof(PCTerrainGridTile))
                {
                    defaultSerialization.Converter = TerrainGridTileConverter;
                }
                else if (objectType.InheritsFrom(typeof(Delegate)))
                {
                    defaultSerialization.Converter = SerializationDelegateConverter;
                }

                return defaultSerialization;
            }

            /// <summary>
            /// Member rules: skip [JsonIgnore] and hideFlags, read-only properties, Sirenix
            /// serialization data, non-public fields without [SerializeField], and members whose
            /// type or generic arguments are MonoBehaviours.
            /// </summary>
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var prop = base.CreateProperty(member, memberSerialization);
                SetupProperty();
                return prop;

                void SetupProperty()
                {
                    // Set before any rule returns, so even a kept member is skipped whenever the
                    // object that owns it is a MonoBehaviour.
                    prop.ShouldSerialize = o => !o.GetType().InheritsFrom(IgnoredTypeForSerialization_MonoBehaviour);

                    if (member.HasAttribute<JsonIgnoreAttribute>(true))
                    {
                        prop.Ignored = true;
                        return;
                    }

                    if (member.Name == "hideFlags")
                    {
                        prop.Ignored = true;
                        return;
                    }

                    // Stays null for members that are neither property nor field; for those only
                    // the rules above apply.
                    Type memberType = null;

                    if (member is PropertyInfo propertyInfo)
                    {
                        prop.Ignored = propertyInfo.CanWrite == false;
                        if (prop.Ignored)
                        {
                            return;
                        }

                        prop.Writable = propertyInfo.CanWrite;
                        memberType = propertyInfo.PropertyType;
                    }
                    else if (member is FieldInfo fieldInfo)
                    {
                        memberType = fieldInfo.FieldType;

                        if (memberType.InheritsFrom(IgnoredTypeForSerialization_SirenixSerializationData))
                        {
                            prop.Ignored = true;
                            return;
                        }

                        if (fieldInfo.IsPublic == false && fieldInfo.HasAttribute<SerializeField>(true) == false)
                        {
                            prop.Ignored = true;
                            return;
                        }
                    }

                    if (memberType == null)
                    {
                        return;
                    }

                    if (memberType.InheritsFrom(IgnoredTypeForSerialization_MonoBehaviour))
                    {
                        prop.Ignored = true;
                        return;
                    }

                    // Checks the generic arguments, so List<T> or Dictionary<K,V> with a
                    // MonoBehaviour T, K or V is dropped.
                    if (memberType.InheritsFrom(TypeForSerialization_IEnumerable))
                    {
                        foreach (var type in memberType.GetGenericArguments())
                        {
                            if (type.InheritsFrom(IgnoredTypeForSerialization_MonoBehaviour))
                            {
                                prop.Ignored = true;
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each call binds a new ReferenceResolver to this instance and reads
        /// TerrainGridController.Value. The first call ever creates the converter list, and later
        /// calls reuse the same list from the previous settings.
        /// </summary>
        public JsonSerializerSettings CreateSettings()
        {
            var settings = new JsonSerializerSettings()
            {
                ReferenceResolver = new ReferenceResolver(this),
                ContractResolver = GetContractResolver(TerrainGridController.Value),
            };
            if (SerializerSettings == null)
            {
                settings.Converters.Add(new VMSerializationDictConverter());
                settings.Converters.Add(new VMSerializationVector2IntConverter());
                settings.Converters.Add(new VMSerializationDelegateConverter());

                settings.Converters.Add(new PCBuildingCategoryStatusSampleConverter());
                settings.Converters.Add(new PCBuildingCategoryStatusSampleDataConverter());
            }
            else
            {
                settings.Converters = SerializerSettings.Converters;
            }

            SerializerSettings = settings;
            return SerializerSettings;
        }

        /// <summary>
        /// Keeps one CustomResolver for all saves. Contracts it has built hold its tile converter,
        /// so on reuse the converter is pointed at the given grid controller instead of being
        /// recreated.
        /// </summary>
        public static IContractResolver GetContractResolver(PCTerrainGridController gridController)
        {
            if (ContractResolver != null)
            {
                var customResolver = ((ContractResolver as CustomResolver));
                customResolver.TerrainGridTileConverter.SetTerrain (gridController);
                return ContractResolver;
            }

            ContractResolver = new CustomResolver(gridController);
            return ContractResolver;
        }

        /// <summary>
        /// Runs on the calling thread until every object is serialized. Only the file write happens
        /// later on a pool thread, so onSaved runs before the file exists and onSavedToFile runs on
        /// that pool thread.
        /// </summary>
        public void Run(string saveName, Action onSaved, Action onSavedToFile, Stopwatch stopwatch = null,
            (string, string)[] metas = null, int threadObjectsPool = 200)
        {
            if (saveName.IsNullOrEmpty())
            {
                Debug.LogError("Save name is null or empty");
                return;
            }

            Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.High;

            // Errors are cleared before the overlap check, so a call rejected below still empties
            // the shared list.
            lock (SerializationErrors)
            {
                SerializationErrors.Clear();
            }

            // Saving is set here and cleared by SaveDataToFile after the file write, so a new Run
            // is refused until the previous file is written.
            if (SerializationManager.Saving)
            {
                Debug.LogError("Previous saving is not finished yet!");
                return;
            }

            // SaveDataToFile uses LoadFile as the file name.
            Settings.LoadFile = saveName;
            ObjectToSerializeByThread.Clear();
            SerializationManager.Saving = true;

            // Settings are built before any root is queued, so the resolver exists before workers
            // start.
            var settings = CreateSettings();

            PrepareMeta(metas);
            // Root IDs go into RootsId in the order the provider gives them.
            foreach (var root in RootsProvider.GetRoots())
            {
                SaveData.RootsId.Add(root.GetSerializationID());
                ToSerialize.Add(root);
            }

            SerializationCounter = 0;

            // threadsCount sets both the batch size below and the limit on batches running at
            // once.
            SetThreads(out var threadsCount);

            // The loop runs until nothing is queued and every taken object has been counted.
            // Worker threads increment the counter even for skipped or failed objects, so the loop
            // can finish.
            // The counter is read first: a worker queues what its object references before it
            // counts the object, so once the counts agree the queue read after is complete.
            while (Serialized.Count != SerializationCounter || ToSerialize.Count > 0)
            {
                // A batch is sent when at least a pool's worth is queued, or when every taken
                // object is done, so the last, smaller batch still goes out; otherwise the loop
                // spins until one of these holds.
                if (ToSerialize.Count >= threadObjectsPool || Serialized.Count == SerializationCounter)
                {
                    // With threadsCount 8, a new batch starts only while fewer than 4 run;
                    // UsedThreads 0 always lets one start.
                    if (UsedThreads == 0 || UsedThreads < threadsCount * 0.5f)
                    {
                        lock (UsedThreadsLockObject)
                        {
                            UsedThreads++;
                        }

                        // With pool 200 and 8 threads: 4000 queued gives 500 per batch and 600
                        // queued gives 200, so a batch is never smaller than the pool unless the
                        // queue runs out.
                        var oneThreadObjectsCount = Mathf.Max (threadObjectsPool, ToSerialize.Count / threadsCount);
                        var objectsList = new List<VMSerializableScriptableObject>(oneThreadObjectsCount);

                        for (int i = 0; i < oneThreadObjectsCount; ++i)
                        {
                            VMSerializableScriptableObject serObject = null;
                            // The unlocked Count is only a hint; a null element ends the batch.
                            if (ToSerialize.Count > 0)
                            {
                                lock (ToSerialize)
                                {
                                    serObject = ToSerialize.ElementAtOrDefault(0);
                                }
                            }

                            if (serObject == null)
                            {
                                break;
                            }

                            objectsList.Add(serObject);

                            // The object moves between the sets under both locks, taken in the
                            // same order as in GetReference.
                            lock (Serialized)
                            {
                                lock (ToSerialize)
                                {
                                    ToSerialize.Remove(serObject);
                                    Serialized.Add(serObject);
                                }
                            }
                        }

                        // Nothing could be taken: stop when every taken object is done, otherwise
                        // keep polling while workers may queue more.
                        if (objectsList.Count == 0)
                        {
                            if (Serialized.Count == SerializationCounter)
                            {
                                break;
                            }
                            continue;
                        }

                        // Each closure captures its own list, so batches never share one.
                        ThreadPool.QueueUserWorkItem((asd) => { SerializeObject(objectsList, settings); });
                    }
                }
            }

            Debug.Log("STOPWATCH:before Save file [" + VMSaveLoadSettings.GetFormattedElapsedTime(stopwatch) + "]");
            // Reached only when every taken object has been counted and the queue is empty, so
            // SaveData is complete before the file write starts.
            ThreadPool.QueueUserWorkItem((asd) => { SaveDataToFile(onSavedToFile); });

            Debug.Log("onSaved: " + onSaved?.ToDebugString());
            onSaved?.Invoke();

            lock (SerializationErrors)
            {
                foreach (var error in SerializationErrors)
                {
                    Debug.LogError(error);
                }

                SerializationErrors.Clear();
            }

            // All workers have finished, so nothing reads these sets any more.
            ToSerialize.Clear();
            ToSerialize = null;
            Serialized.Clear();
            Serialized = null;
            ObjectToSerializeByThread.Clear();
            ObjectToSerializeByThread = null;

            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// The resolver is static and outlives this command, so its tile converter is cleared here
        /// to drop the grid controller.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            if (ContractResolver != null)
            {
                ((ContractResolver as CustomResolver)).TerrainGridTileConverter.SetTerrain(null);
            }
            TerrainGridController = null;
        }

        /// <summary>
        /// Runs on a pool thread after all objects are done. It inverts SerializeId2Type, so {a:T1,
        /// b:T1, c:T2} becomes {T1:[a,b], T2:[c]}, then serializes meta and save data with
        /// Json.NET's default settings.
        /// </summary>
        private void SaveDataToFile(Action onSavedToFile)
        {
            Debug.Log("SaveDataToFile...");
            SerializedData = new VMSerializedData();
            SaveData.Type2SerializeIds = new Dictionary<string, List<string>>();

            foreach (var kvp in SaveData.SerializeId2Type)
            {
                List<string> typeList = null;
                if (SaveData.Type2SerializeIds.TryGetValue(kvp.Value, out typeList) == false)
                {
                    typeList = new List<string>();
                    SaveData.Type2SerializeIds.Add(kvp.Value, typeList);
                }

                typeList.Add(kvp.Key);
            }

            SerializedData.MetaData = JsonConvert.SerializeObject(MetaData);
            SerializedData.SaveData = JsonConvert.SerializeObject(SaveData);

            try
            {
                SaveFile(Settings, SerializedData, Settings.LoadFile, Settings.SaveFileExtension);
            }
            finally
            {
                // Saving is cleared only after the file write, also when SaveFile throws.
                SerializationManager.Saving = false;
            }
            // Reached only when SaveFile returns normally, so onSavedToFile is not called after a
            // failed write.
            Debug.Log("onSavedToFile: " + onSavedToFile?.ToDebugString());
            onSavedToFile?.Invoke();

            SerializedData.Dispose();
            SerializedData = null;
        }

        /// <summary>
        /// Runs one batch on a worker thread. Classes marked JsonIgnoreClassSerialization are
        /// skipped, and every other object is written under its ID; the skip, success and failure
        /// paths each count the object so that Run's loop can end.
        /// </summary>
        private void SerializeObject(List<VMSerializableScriptableObject> objectsToSerialize, JsonSerializerSettings settings)
        {
            foreach (var objectToSerialize in objectsToSerialize)
            {
                if (objectToSerialize.GetType().HasAttribute<JsonIgnoreClassSerializationAttribute>())
                {
                    IncrementSerializationCounter();
                    continue;
                }

                // Set before serializing so that IsReferenced lets this object through once as the
                // top-level body.
                lock (ObjectToSerializeByThread)
                {
                    ObjectToSerializeByThread[Thread.CurrentThread.ManagedThreadId] = (objectToSerialize, false);
                }
 
                string result = "";
                try
                {
                    result = JsonConvert.SerializeObject(objectToSerialize, settings);
                    var serId = objectToSerialize.GetSerializationID();
                    // Dictionary Add throws on a repeated ID, and the catch then records the error
                    // and counts the object.
                    lock (SaveData.SerializeId2Json) {SaveData.SerializeId2Json.Add(serId, result);}
                    lock (SaveData.SerializeId2Type) {SaveData.SerializeId2Type.Add(serId, objectToSerialize.GetType().FullName);}
     
                    IncrementSerializationCounter();
                    // An object without a Parent is still saved, but it is reported as an error
                    // unless it is a PCLogisticPath.
                    if (!objectToSerialize.Parent || objectToSerialize.Parent == null)
                    {
                        if (!(objectToSerialize is PCLogisticPath))
                        {
                            lock (SerializationErrors)
                            {
                                var objectDescription = objectToSerialize.GameObjectName + " (" +objectToSerialize.GetType().FullName + ")";
                                var details = ""; 
                                SerializationErrors.Add(objectDescription + " will be serialized without Parent!" + details);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    IncrementSerializationCounter();
                    lock (SerializationErrors)
                    {
                        var exceptionTypeName = e.GetType().Name;
                        var exceptionMessage = e.Message;
                        var details = "";

                        if (objectToSerialize != null)
                        {
                            details += " in " + objectToSerialize.GetType().FullName + ".";
                        }

                        if (e.InnerException != null)
                        {
                            details += " " + e.InnerException.Message;
                        }

                        var stackTrace = e.StackTrace;
                        SerializationErrors.Add(exceptionTypeName + ": " + exceptionMessage + details + " (" + stackTrace + ")");
                    }
                }
            }

            // Decremented only after the whole batch, which lets Run start another batch.
            lock (UsedThreadsLockObject)
            {
                UsedThreads--;
            }
        }

        /// <summary>
        /// Workers increment this at the same time, so the lock keeps increments from being lost;
        /// Run reads the value without the lock.
        /// </summary>
        private void IncrementSerializationCounter()
        {
            lock (SerializationCounterLockObject)
            {
                SerializationCounter++;
            }

        }

        /// <summary>
        /// A null or empty array leaves MetaData unchanged.
        /// </summary>
        private void PrepareMeta((string, string)[] metaTuples)
        {
            if (metaTuples.IsNullOrEmpty())
            {
                return;
            }

            foreach (var tuple in metaTuples)
            {
                MetaData.Meta.Add(tuple.Item1, tuple.Item2);
            }
        }

        /// <summary>
        /// Writes only SaveData, as plain JSON, to a fixed project-relative path, replacing any
        /// existing file.
        /// </summary>
        private void SaveFile()
        {
            Debug.Log("-------------------------SAVE--------------------");
            var saveFile = new StreamWriter(new FileStream("Assets/Tests/Gyms/SaveLoad/save.json", FileMode.Create,
                FileAccess.ReadWrite, FileShare.ReadWrite));
            saveFile.Write(JsonConvert.SerializeObject(SaveData));
            saveFile.Flush();
            saveFile.Close();
        }


        public static void SaveFile(VMSaveLoadSettings settings, VMSerializedData serializedData, string saveFileName,
            string extension)
        {
            Debug.Log("Begin SaveFile... " + saveFileName);
            var filesDirectory = GetSaveDirectory(settings);

            if (!System.IO.Directory.Exists(filesDirectory))
            {
                Debug.Log("CreateDirectory: " + filesDirectory);
                System.IO.Directory.CreateDirectory(filesDirectory);
            }

            // The same separator as the reader (GetSerializedDataFromFile), valid on every platform.
            var filePath = filesDirectory + "/" + saveFileName + extension;
            var tmpSaveFilePath = filesDirectory + "/" + saveFileName + "@tmp" + extension;

            using (var file = CreateFile(tmpSaveFilePath))
            {
                var bytesData = ChangeToBytes(settings, serializedData.SaveData);

                if (settings.SaveMeta)
                {
                    StringBuilder metaDataSb = new StringBuilder();
                    metaDataSb.Append(serializedData.MetaData);
                    // The checksum of the save bytes goes in front of the last two characters of
                    // the meta JSON. For text ending in two closing braces, such as
                    // {"Meta":{"a":"1"}}, it becomes one more pair inside the inner object.
                    metaDataSb.Insert(serializedData.MetaData.Length - 2,
                        ",\"" + settings.Checksum + "\":\"" + GetSaveLoadChecksum(bytesData) + "\"");

                    var metaData = ChangeToBytes(settings, metaDataSb.ToString());
                    // The header length counts the meta after ChangeToBytes, so a reader knows how
                    // many bytes follow the "!".
                    var metaInsertFirstpart =
                        new System.Text.UTF8Encoding(true).GetBytes(settings.MetaTag + metaData.Length + "!");
                    file.Write(metaInsertFirstpart, 0, metaInsertFirstpart.Length);
                    file.Write(metaData, 0, metaData.Length);
                }

                file.Write(bytesData, 0, bytesData.Length);
            }

            // The old file at the target path is removed only after the temporary file is fully
            // written and closed.
            DeleteFile(filePath);

            // If the save being written is the one scheduled for removal, the schedule is
            // cancelled so the new file is not deleted.
            if (saveFileName.Equals(OldSaveToRemoveAfterSaveNewOne))
            {
                OldSaveToRemoveAfterSaveNewOne = null;
            }
            
            if (!OldSaveToRemoveAfterSaveNewOne.IsNullOrEmpty())
            {
                DeleteFile(filesDirectory + Path.DirectorySeparatorChar + OldSaveToRemoveAfterSaveNewOne + extension);
                OldSaveToRemoveAfterSaveNewOne = null;
            }

            RenameFile(tmpSaveFilePath, filePath);
        }

        public static void ScheduleRemoveOldSaveAfterSaveNewOne(string oldSaveName)
        {
            if (!OldSaveToRemoveAfterSaveNewOne.IsNullOrEmpty())
            {
                Debug.LogError(
                    "SetOldSaveToRemoveAfterSave(). There is already scheduled old save that wasn't removed: " +
                    OldSaveToRemoveAfterSaveNewOne);
            }
            if (oldSaveName.EndsWith("@old"))
            {
                OldSaveToRemoveAfterSaveNewOne = oldSaveName;
            }
            else
            {
                OldSaveToRemoveAfterSaveNewOne = oldSaveName + "@old";
            }
        }
    }
}
