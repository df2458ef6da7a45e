/*
 * Loads a save file and rebuilds its object graph. Run reads the file, optionally checks it,
 * parses it into VMSerializationSaveData and starts DeserializeCoroutine. The coroutine fills the
 * roots supplied by RootsProvider on the main thread, then gives batches of referenced objects to
 * thread-pool workers that populate them from their stored JSON. Id2Deserialized ties each
 * serialize id to one instance and the nested ReferenceResolver consults it for every reference.
 * Objects are created only on main-thread paths, so workers queue requests in ReferenceToCreate
 * for the coroutine loop. Success calls the caller's callback, failure goes through HandleError
 * once, and both paths clear the shared maps.
 */
using UnityEngine;
using System.Collections;
using Zenject;
using IXRANEX;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json.Serialization;
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using PC.TerrainGrid;
using PC;
using System.Linq;

namespace IXRANEX
{
    public class VMGameLoadCommand : VMSaveLoadCommandAbstract
    {
        /// <summary>
        /// Serialize id to its single instance, covering objects created but not yet populated as
        /// well as finished ones; the resolver and CreateReferencedObject lock it because workers
        /// read it too.
        /// </summary>
        private Dictionary<string, VMSerializableScriptableObject> Id2Deserialized = new Dictionary<string, VMSerializableScriptableObject>();
        /// <summary>
        /// Objects created but not yet handed to a worker; filled and drained only by main-thread
        /// code in the coroutine, so it is not locked.
        /// </summary>
        private Dictionary<string, VMSerializableScriptableObject> ToDeserialize = new Dictionary<string, VMSerializableScriptableObject>();
        /// <summary>
        /// Instances already populated by a worker, used to log an object populated a second time.
        /// </summary>
        private HashSet<VMSerializableScriptableObject> AlreadyDeserialized = new HashSet<VMSerializableScriptableObject>();
        private Dictionary<object, string> ObjectToString = new Dictionary<object, string>();
        /// <summary>
        /// Creation requests from worker threads, id to type, which the coroutine loop turns into
        /// objects on the main thread.
        /// </summary>
        private Dictionary<string, System.Type> ReferenceToCreate = new Dictionary<string, System.Type>();
        private object DeserializationCounterLockObject = new object();
        /// <summary>
        /// Serves both as the minimum batch size and as the queue length that lets a new batch
        /// start while others are still running.
        /// </summary>
        private int DeserializeThreadPool = 10;
        private object UsedThreadsLockObject = new object();

        /// <summary>
        /// Makes Json.NET resolve every reference in the save JSON to the shared instance for that
        /// serialize id; IsReferenced always answers true and AddReference records nothing, so the
        /// load command's id maps are the only lookup.
        /// </summary>
        [JsonIgnoreSerialization]
        private class ReferenceResolver : IReferenceResolver
        {
            private VMGameLoadCommand GameLoadCommand;
            public ReferenceResolver(VMGameLoadCommand gameLoadCommand)
            {
                this.GameLoadCommand = gameLoadCommand;
            }
            /// <summary>
            /// Lookup order: an asset description resolves to an existing asset by type and name;
            /// otherwise an instance already in Id2Deserialized; otherwise the id's type from
            /// SerializeId2Type is used to create a new, still empty instance. Unknown ids, unknown
            /// type names and missing assets yield null.
            /// </summary>
            public object ResolveReference(object context, string reference)
            {
                VMSerializationSaveData.AssetDescription assetDescription;
                bool isAssetReference;
                lock (GameLoadCommand.SaveData.SerializeId2AssetDescription)
                {
                    isAssetReference = GameLoadCommand.SaveData.SerializeId2AssetDescription.TryGetValue(reference, out assetDescription);
                }
                if (isAssetReference)
                {
                    var assetType = System.Type.GetType(assetDescription.Type);
                    if (assetType == null) return null;

                    lock (GameLoadCommand.AssetDatabase)
                    {
                        if (GameLoadCommand.AssetDatabase.TryGetAsset(assetType, assetDescription.Name, out var scriptableObject))
                        {
                            return scriptableObject;
                        }
                    }
                    return null;
                }

                VMSerializableScriptableObject deserialized;
                lock (GameLoadCommand.Id2Deserialized)
                {
                    if (GameLoadCommand.Id2Deserialized.TryGetValue(reference, out deserialized))
                    {
                        return deserialized;
                    }
                }

                System.Type serializeIdType;
                lock (GameLoadCommand.SaveData.SerializeId2Type)
                {
                    if (GameLoadCommand.SaveData.SerializeId2Type.TryGetValue(reference, out var serializeIdName))
                    {
                        serializeIdType = System.Type.GetType(serializeIdName);
                        if (serializeIdType == null) return null;
                    }
                    else
                        return null;
                }

                // On the main thread the object is created at once and returned empty; it is
                // populated later from ToDeserialize.
                if (GameLoadCommand.IsInMainThread)
                {
                    return GameLoadCommand.CreateReferencedObject(reference, serializeIdType);
                }

                // A worker only queues the request; the coroutine loop creates the object and adds
                // it to Id2Deserialized, which this thread then polls.
                lock (GameLoadCommand.ReferenceToCreate)
                {
                    GameLoadCommand.ReferenceToCreate[reference] = serializeIdType;
                }

                // Spins without sleeping until the object appears or a worker has failed, in which
                // case null is returned.
                while (deserialized == null && GameLoadCommand.ThreadError == false)
                {
                    lock (GameLoadCommand.Id2Deserialized)
                        GameLoadCommand.Id2Deserialized.TryGetValue(reference, out deserialized);
                }

                return deserialized;
            }

            public string GetReference(object context, object value)
            {
                return value.ToString();
            }

            public bool IsReferenced(object context, object value)
            {
                return true;
            }

            public void AddReference(object context, string reference, object value)
            {}
        }

        [Inject]
        private PCCoroutineManager CoroutineManager;
        [Inject]
        private LazyInject<PCTerrainGridController> TerrainGridController;
        [Inject]
        private IGameManager GameManager;

        [SerializeField]
        private VMSerializationSaveData SaveData;

        public event System.Action<float> EventLoadingProgress;
        public bool IsDone { get; private set; } = false;

        private int ToDeserializeCounter = 0;
        private bool IsInMainThread = false;
        private System.Action OnGameLoaded;
        private System.Diagnostics.Stopwatch LoadStopwatch;
        private int UsedThreads;

        private bool Error = false;
        private bool ThreadError = false;

        /// <summary>
        /// Sets SaveData, which DeserializeCoroutine reads, so it has to run first. The file read
        /// sits outside the try block, so only checksum, JSON parsing and coroutine start failures
        /// reach HandleError.
        /// </summary>
        public void Run(string saveName, System.Action onGameLoaded, Stopwatch stopwatch = null)
        {
            OnGameLoaded = onGameLoaded;

            this.LoadStopwatch = stopwatch;

            Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.High;

            this.IsDone = false;

            UnityEngine.Debug.Log("STOPWATCH: start loading file [" + VMSaveLoadSettings.GetFormattedElapsedTime(this.LoadStopwatch) + "]");

            // Replace removes every occurrence of the extension text from the name, not just the
            // trailing one.
            if (saveName.EndsWith(Settings.SaveFileExtension))
            {
                saveName = saveName.Replace(Settings.SaveFileExtension, "");
            }
            Settings.LoadFile = saveName;

            if (!Directory.Exists(GetSaveDirectory(Settings)))
            {
                Directory.CreateDirectory(GetSaveDirectory(Settings));
            }

            VMSerializedData loadedMapSaveData = GetSerializedDataFromFile(Settings, Settings.LoadFile, false);

            UnityEngine.Debug.Log("STOPWATCH: after loading file [" + VMSaveLoadSettings.GetFormattedElapsedTime(this.LoadStopwatch) + "]");

            try
            {
                // When enabled, the checksum in the file's metadata must equal CurrentChecksum or
                // the load is aborted through HandleError.
                if (Settings.VerifySaveLoadChecksum)
                {
                    var saveDataMeta = JsonConvert.DeserializeObject<VMSerializationSaveDataMeta>(loadedMapSaveData.MetaData);
                    if (!saveDataMeta.Meta[Settings.Checksum].Equals(CurrentChecksum))
                    {
                        throw new System.Exception("Incorrect save checksum");
                    }
                }
                SaveData = JsonConvert.DeserializeObject<VMSerializationSaveData>(loadedMapSaveData.SaveData);
                UnityEngine.Debug.Log("STOPWATCH: after deserialing json [" + VMSaveLoadSettings.GetFormattedElapsedTime(this.LoadStopwatch) + "]");

                // Loading continues asynchronously; Run returns before the game is loaded.
                CoroutineManager.CreateCoroutine(DeserializeCoroutine(OnLoadFinished));
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError(e);
                HandleError();
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            this.TerrainGridController = null;
        }
        /// <summary>
        /// The caller's callback runs before the maps are cleared and after IsDone is already true.
        /// </summary>
        private void OnLoadFinished()
        {
            UnityEngine.Debug.Log("STOPWATCH: after deserialing objects [" + VMSaveLoadSettings.GetFormattedElapsedTime(this.LoadStopwatch) + "]");
            IsDone = true;
            OnGameLoaded?.Invoke();

            this.ClearData();
        }

        /// <summary>
        /// The Error guard makes repeated failures report only once, and the coroutine checks Error
        /// to skip its success callback.
        /// </summary>
        private void HandleError()
        {
            if (Error) return;
            UnityEngine.Debug.LogError("Error during loading");
            Error = true;
            IsDone = true;
            ClearData();
            GameManager.HandleLoadingError();
        }

        /// <summary>
        /// Releases SaveData and empties every id map, leaving the resolver nothing to look up.
        /// </summary>
        private void ClearData()
        {
            SaveData = null;
            this.Id2Deserialized.Clear();
            this.ToDeserialize.Clear();
            this.AlreadyDeserialized.Clear();
            this.ObjectToString.Clear();
            this.ReferenceToCreate.Clear();
        }

        /// <summary>
        /// Two phases on the main thread: roots are populated synchronously, then a loop hands
        /// queued objects to thread-pool workers until the queue and the in-flight counter both
        /// reach zero or a worker fails.
        /// </summary>
        public IEnumerator DeserializeCoroutine(System.Action onFinished)
        {
            var settings = new JsonSerializerSettings();
            settings.ContractResolver = VMGameSaveCommand.GetContractResolver(TerrainGridController.Value);
            settings.ReferenceResolver = new ReferenceResolver(this);

            // Inverts Type2SerializeIds into id to type name; Add throws if one id is listed under
            // two types.
            SaveData.SerializeId2Type = new Dictionary<string, string>();
            foreach (var type2IdsPair in SaveData.Type2SerializeIds)
            {
                foreach (var I in type2IdsPair.Value)
                {
                    SaveData.SerializeId2Type.Add(I, type2IdsPair.Key);
                }
            }

            // While set, each reference met while populating a root creates its object directly
            // and queues it in ToDeserialize.
            this.IsInMainThread = true;
            // Create root objects first
            foreach (var id in SaveData.RootsId)
            {
                // Only roots for which RootsProvider returns an instance are kept, and that
                // instance replaces any entry already under the id.
                if (RootsProvider.GetRoot(System.Type.GetType(SaveData.SerializeId2Type[id])) != null)
                {
                    if (Id2Deserialized.TryGetValue(id, out var alreadyDeserializedRoot))
                    {
                        UnityEngine.Debug.Log("Deserialize: root[" + id + "] already deserialized");
                        Id2Deserialized.Remove(id);
                        ToDeserialize.Remove(id);
                    }
                    Id2Deserialized.Add(id, RootsProvider.GetRoot(System.Type.GetType(SaveData.SerializeId2Type[id])));
                }
            }
            // Deserialize root objects
            foreach (var id in SaveData.RootsId)
            {
                if (this.Id2Deserialized.TryGetValue(id, out var deserializedRoot))
                {
                    try
                    {
                        // A failing root is logged and skipped, so loading goes on with that root
                        // possibly partly populated.
                        JsonConvert.PopulateObject(SaveData.SerializeId2Json[id], deserializedRoot, settings);
                    }
                    catch (System.Exception e)
                    {
                        UnityEngine.Debug.LogError("JsonConvert.PopulateObject failed in rootId: " + id + "\n"
                            + "deserializedRoot: " + deserializedRoot + "\n"
                            + "settings: " + settings + "\n"
                            + e);
                    }
                }
            }

            this.IsInMainThread = false;

            // Progress is current divided by the largest queue length seen, e.g. 30 dispatched out
            // of a peak of 120 reports 0.25.
            int initialToDeserializeCount = this.ToDeserialize.Count;
            float current = 0;
            int workerThreads;
            // workerThreads, filled by SetThreads, scales both the batch size and the cap on
            // concurrent batches.
            SetThreads(out workerThreads);

            float eventLoadingProgressTimeStamp = 0;
            this.UsedThreads = 0;
            while (this.ToDeserialize.Count > 0 || this.ToDeserializeCounter > 0)
            {
                if (this.ThreadError)
                {
                    this.HandleError();
                    break;
                }

                // Requests queued by waiting workers are created here on every pass, which ends
                // their ResolveReference spin loops.
                lock (this.ReferenceToCreate)
                {
                    foreach (var pair in this.ReferenceToCreate)
                    {
                        this.CreateReferencedObject(pair.Key, pair.Value);
                    }
                    this.ReferenceToCreate.Clear();
                }

                // A batch starts when at least ten objects are queued or nothing is in flight, and
                // only while fewer than half the worker threads are used: with 8 workers at most 4
                // batches run at once.
                if (this.ToDeserialize.Count >= this.DeserializeThreadPool || this.ToDeserializeCounter <= 0)
                {
                    if (this.UsedThreads == 0 || this.UsedThreads < workerThreads * 0.5f)
                    {
                        lock (this.UsedThreadsLockObject)
                        {
                            this.UsedThreads++;
                        }

                        // Batch size is the larger of ten and an even share per worker, e.g. 500
                        // queued with 8 workers gives 62 objects.
                        int toDeserializeCountInOneThread = Mathf.Max(this.DeserializeThreadPool, this.ToDeserialize.Count / workerThreads);
                        var objectsList = new List<KeyValuePair<string, VMSerializableScriptableObject>>(toDeserializeCountInOneThread);
                        for (int i = 0; i < toDeserializeCountInOneThread; i++)
                        {
                            if (this.ToDeserialize.Count <= 0) break;
                            // Takes whichever entry the dictionary enumerates first; each
                            // dispatched object raises the in-flight counter that its worker
                            // lowers again.
                            var pair = this.ToDeserialize.ElementAtOrDefault(0);
                            objectsList.Add(pair);
                            lock (this.DeserializationCounterLockObject)
                            {
                                this.ToDeserializeCounter++;
                            }
                            this.ToDeserialize.Remove(pair.Key);
                            current++;
                        }
                        // objectsList is a fresh list for each batch, so every closure captures
                        // only its own batch.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(state => this.DeserializeObjects(objectsList, settings)));

                        // DateTime.Now.Millisecond is only the 0 to 999 part of the current
                        // second, so a value smaller than last time counts as a wrap and also
                        // fires an update.
                        int currentTimeStamp = System.DateTime.Now.Millisecond;

                        if (this.ToDeserialize.Count > initialToDeserializeCount)
                        {
                            initialToDeserializeCount = this.ToDeserialize.Count;
                        }

                        // Progress is reported at most about every 50 ms, and the coroutine yields
                        // a frame only on these passes.
                        if (currentTimeStamp - eventLoadingProgressTimeStamp > 50 || currentTimeStamp < eventLoadingProgressTimeStamp)
                        {
                            if (EventLoadingProgress != null)
                            {
                                // The handler runs under a lock on the delegate's Target, or on
                                // this command when Target is null.
                                lock (EventLoadingProgress.Target ?? this)
                                {
                                    EventLoadingProgress?.Invoke(current / initialToDeserializeCount);
                                }
                            }

                            eventLoadingProgressTimeStamp = currentTimeStamp;
                            yield return null;
                        }
                    }
                }
            }

            // After an error the success callback is skipped, since HandleError has already
            // reported the failure.
            if (!Error)
                onFinished?.Invoke();
        }

        /// <summary>
        /// Returns the existing instance for the id if there is one; otherwise creates one through
        /// the pooling manager, registers it and queues it for population. ToDeserialize is used
        /// without a lock, and the callers are main-thread paths only: the root phase and the
        /// coroutine loop.
        /// </summary>
        private VMSerializableScriptableObject CreateReferencedObject(string reference, Type type)
        {
            VMSerializableScriptableObject createdObject;
            lock (this.Id2Deserialized)
            {
                if (this.Id2Deserialized.TryGetValue(reference, out var existsingDeserializedObject))
                {
                    return existsingDeserializedObject;
                }
            }

            createdObject = base.PoolingManager.Create(type, false, type, null);
            lock (this.Id2Deserialized)
            {
                this.Id2Deserialized.Add(reference, createdObject);
            }

            this.ToDeserialize.Add(reference, createdObject);

            return createdObject;
        }

        /// <summary>
        /// Worker body: populates each object of the batch from its JSON and lowers
        /// ToDeserializeCounter per object. A final failure is rethrown, caught below and sets
        /// ThreadError, which stops other workers, waiting resolvers and the coroutine.
        /// </summary>
        private void DeserializeObjects(List<KeyValuePair<string, VMSerializableScriptableObject>> objectsToDeserialize, JsonSerializerSettings settings)
        {
            try
            {
                foreach (var pair in objectsToDeserialize)
                {
                    if (this.ThreadError)
                    {
                        return;
                    }

                    // Each object gets up to five attempts with a 5 ms pause after a failure; the
                    // fifth failure is rethrown.
                    int tryCount = 5;

                    string serializedJson;
                    lock (SaveData.SerializeId2Json)
                    {
                        if (!SaveData.SerializeId2Json.TryGetValue(pair.Key, out serializedJson))
                        {
                            UnityEngine.Debug.LogWarning("Deserialize: cannot find json for [" + pair.Key + "]");
                            // A missing JSON entry still counts as finished, since the coroutine
                            // loop only ends once the counter reaches zero.
                            this.DecreaseDeserializationCounter();
                            continue;
                        }
                    }

                    while (tryCount > 0)
                    {
                        if (this.ThreadError) return;
                        try
                        {
                            // Locking the instance keeps two threads from populating the same
                            // object at once.
                            lock (pair.Value)
                            {
                                JsonConvert.PopulateObject(serializedJson, pair.Value, settings);
                            }

                            lock (this.AlreadyDeserialized)
                            {
                                if (pair.Value == null)
                                {
                                    UnityEngine.Debug.LogError("Deserialize: toDeserialize.Item1 == null");
                                }
                                else if (this.AlreadyDeserialized.Contains(pair.Value))
                                {
                                    UnityEngine.Debug.LogError("Deserialize: already deserialzid [" + pair.Key + "]");
                                }
                                else
                                {
                                    this.AlreadyDeserialized.Add(pair.Value);
                                }
                            }
                            this.DecreaseDeserializationCounter();
                            break;
                        }
                        catch (System.Exception e)
                        {
                            if (this.ThreadError) return;
                            tryCount--;
                            if (tryCount == 0)
                            {
                                // The counter is lowered before rethrowing so it still matches the
                                // increment made at dispatch.
                                this.DecreaseDeserializationCounter();
                                throw;
                            }
                            // Wait for the main loaded object to deserialize
                            Thread.Sleep(5);

                            UnityEngine.Debug.LogError(e.GetType().Name + ": " + e.Message + " (" + e.StackTrace + ")");
                            UnityEngine.Debug.LogError("[TRY: " + tryCount + "] JsonConvert.PopulateObject failed. JSON: " + serializedJson + "\n");
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                this.ThreadError = true;
            }

            // Frees this batch's slot so the coroutine may start another batch.
            lock (this.UsedThreadsLockObject)
            {
                this.UsedThreads--;
            }
        }

        private void DecreaseDeserializationCounter()
        {
            lock (this.DeserializationCounterLockObject)
            {
                this.ToDeserializeCounter--;
            }
        }
    }
}
