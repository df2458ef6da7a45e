/*
 * Saved state of the scenario manager: the scenario to run, the difficulty level, the creating
 * revision, a load flag, and a lazily computed achievements lock. OnDestroy clears both object
 * references.
 */
using System;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Scenarios
{
    public class PCScenarioManagerState : VMSerializableScriptableObject
    {
        /// <summary>
        /// While false, this is recomputed on every read, and once true it stays true. It becomes
        /// true only in a non-debug build launched with the "-console" argument.
        /// </summary>
        public bool AchievementsLocked
        {
            get
            {
                if (!_AchievementsLocked)
                {
                    _AchievementsLocked = !UnityEngine.Debug.isDebugBuild && Environment.GetCommandLineArgs().Contains("-console");
                }
                return _AchievementsLocked;
            }
        }

        public PCScenario ScenarioToRun;
        public DifficultyLevel DifficultyLevel;
        public string CreatedFromRevisionNumber;
        public bool RunLoad;

        [SerializeField]
        bool _AchievementsLocked;

        public override void OnDestroy()
        {
            base.OnDestroy();

            ScenarioToRun = null;
            DifficultyLevel = null;
        }
    }
}
