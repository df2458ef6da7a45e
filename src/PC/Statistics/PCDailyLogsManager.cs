/*
 * On each ScheduleManager cycle, records the current tick and a snapshot mapping each essential
 * log id to a string value. GetLogs renders the stored snapshots as a text table on demand.
 * Initialize must run before any cycle is recorded.
 */
using Newtonsoft.Json;
using IXRANEX;
using PC.Citizens;
using UnityEngine;
using Zenject;
using System.Collections.Generic;
using PC.Citizens.Needs;
using System.Collections.ObjectModel;
using System;
using PC.Extensions;

namespace PC.Statistics
{
    public class PCDailyLogsManager : VMSerializableScriptableObject
    {
        #region Fields

        /// <summary>
        /// Parallel to Records: entry i here is the tick at which Records[i] was taken.
        /// </summary>
        [SerializeField]
        private List<int> Ticks = new List<int>();

        [SerializeField]
        private List<Dictionary<string,string>> Records = new List<Dictionary<string, string>>();
        #endregion

        /// <summary>
        /// If the requested keys include this, GetLogs returns the list of essential ids instead of
        /// data.
        /// </summary>
        public const string HelpKey = "help";

        public const string LogId_CitizensCount = "CitizensCount";

        public const string LogId_InfPoints = "Influence";
        public const string LogId_InfPointsGrowth = "InfluenceGrowth";


        public const string LogId_InfPointsGrowthPerTribe = "InfluenceGrowthPerTribe";


        /// <summary>
        /// Fixed set of ids captured in every snapshot; GetLogs prints columns in the caller's key
        /// order, not this one.
        /// </summary>
        private static readonly ReadOnlyCollection<string> EssentialEventsIds = new ReadOnlyCollection<string>(
            new List<string>()
            {
                LogId_CitizensCount,
                LogId_InfPoints,
                LogId_InfPointsGrowth,
                LogId_InfPointsGrowthPerTribe,
            }
            );

        #region ZenjectInjection
        [Inject]
        private PCTimeManager TimeManager;
        [Inject]
        private PCCitizenManager CitizenManager;
        [Inject]
        private PCCitizenInfluenceManager InfluenceManager;
        [Inject]
        private PCCitizenScheduleManager ScheduleManager;
        [Inject]
        private PCCitizenInfluenceManager CitizenInfluenceManager;



        /// <summary>
        /// Removing the handler before adding it keeps repeated Initialize calls from recording
        /// twice per cycle.
        /// </summary>
        public void Initialize()
        {
            ScheduleManager.EventCycle -= OnNewCycle;
            ScheduleManager.EventCycle += OnNewCycle;
        }

        /// <summary>
        /// The milestone argument is ignored; every cycle records one row.
        /// </summary>
        private void OnNewCycle(int milestone)
        {
            RecordAllData();
        }

        private void RecordAllData()
        {
            Ticks.Add(TimeManager.CurrentTick);
            Records.Add(GetCurrentDictionary());
        }
        private Dictionary<string, string> GetCurrentDictionary()
        {
            var ret = new Dictionary<string, string>();

            foreach (var id in EssentialEventsIds)
            {
                ret[id] = GetCurrentValueForId(id);
            }

            return ret;
        }

        /// <summary>
        /// Per-tribe entries: a tribe with ID "A", 12 citizens and 0.456 fulfillment gives
        /// (int)45.6 = 45, producing "A:(#12, 45%)-&gt;" followed by its growth and a trailing
        /// separator. Unknown ids return "no-data".
        /// </summary>
        private string GetCurrentValueForId(string keyId)
        {

            switch (keyId)
            {
                case LogId_CitizensCount:
                    return CitizenManager.GetTotalCitizenCount().ToString();

                case LogId_InfPoints:
                    return InfluenceManager.Influence.ToString();

                case LogId_InfPointsGrowth:
                    return InfluenceManager.GetInfluenceGrowth().ToString();

                case LogId_InfPointsGrowthPerTribe:
                    string msg = "";
                    foreach (PCCitizenTribe tribe in CitizenManager.GetActiveTribes())
                    {
                        int percentage = (int)(100 * tribe.CurrentLeisureFulfillmentPercentage);
                        msg += $"{tribe.Asset.Data.ID}:(#{tribe.Citizens.Count}, {percentage}%)->{InfluenceManager.GetPartialInfluenceGrowthFromTribe(tribe)},   ";

                    }
                    return msg;
            };


            return "no-data";
        }
        #endregion

        /// <summary>
        /// The header is the keys joined by "|", followed by one line per recorded tick. With keys
        /// CitizensCount and Influence, a row reads like "&lt;time&gt;   40   120". Keys a row
        /// lacks are skipped, so later values shift left.
        /// </summary>
        public string GetLogs(List<string> keyIds)
        {
          

            if (keyIds.Contains(HelpKey))
            {
                return string.Join(" ", EssentialEventsIds);
            }


            var ret = string.Join("|", keyIds);

            for (int i = 0; i < Ticks.Count; i++) 
            {
                // Falls back to an empty string when the time formatter returns null.
                string event_msg = TimeManager.GetDebugTimeString(Ticks[i]) ?? "";

                var row = Records[i];

                foreach (var eventId in keyIds) 
                {
                    if (row.TryGetValue(eventId, out var event_value))
                        event_msg += "   " + event_value;
                }

                ret += "\n" + event_msg;
            }


            return ret;
        }
    }
}
