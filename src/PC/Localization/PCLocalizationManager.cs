/*
 * Produces comment text whose variant depends on which leaders agree or disagree, through the
 * injected LocalizationManagerState. If any leader agrees, the Agreeing suffix is requested;
 * otherwise, if any disagrees, the Disagreeing suffix; otherwise no suffix. Tribe and Leader
 * parameters come from the first leader of the chosen list.
 */
using System.Collections.Generic;
using I2.Loc;
using PC.Citizens;
using PC.Conditions;
using PC.Localization;
using UnityEngine;
using UnityEngine.Serialization;
using IXRANEX;
using Zenject;

namespace PC.Localization
{
    [CreateAssetMenu(fileName = "PCLocalizationManager", menuName = "PC/Localization/PCLocalizationManager")]
    public class PCLocalizationManager : PCManagerWithState<PCLocalizationManagerState>
    {
        [Inject] private LocalizationManagerState LocalizationManagerState;
        
        private const string AgreeingSuffix = "Agreeing";
        private const string DisagreeingSuffix = "Disagreeing";
        
        public void Initialize()
        {
            RuntimeState.Initialize();
        }

        /// <summary>
        /// Agreeing leaders take precedence when both lists are non-empty. The Leader parameter is
        /// the name of that leader's tribe's TribeLeader, not read from the list entry itself.
        /// </summary>
        public string NextCommentsTranslationFromId(string id, List<PCCitizenLeader> agreeingLeaders, List<PCCitizenLeader> disagreeingLeaders, Dictionary<string, string> parameters = null)
        {
            string resultText = id;

            if (string.IsNullOrEmpty(id))
            {
                return id;
            }
            if (agreeingLeaders.Count > 0)
            {
                var paramsDictionary = new Dictionary<string, string>()
                {
                    { "Tribe",  agreeingLeaders[0].Tribe.GetName() },
                    { "Leader", agreeingLeaders[0].Tribe.TribeLeader.Name},
                };
                resultText = LocalizationManagerState.NextTranslationFromId(id, new List<string>() { AgreeingSuffix }, MergeParameters(paramsDictionary, parameters));
            }
            else if(disagreeingLeaders.Count > 0)
            {
                var paramsDictionary = new Dictionary<string, string>()
                {
                    { "Tribe",  disagreeingLeaders[0].Tribe.GetName() },
                    { "Leader", disagreeingLeaders[0].Tribe.TribeLeader.Name},
                };
                resultText = LocalizationManagerState.NextTranslationFromId(id, new List<string>() { DisagreeingSuffix }, MergeParameters(paramsDictionary, parameters));
            }
            else
            {
                resultText = LocalizationManagerState.NextTranslationFromId(id, null, parameters);
            }

            return resultText;
        }

        /// <summary>
        /// Adds the caller's entries only for keys not already present, so the computed Tribe and
        /// Leader win: {Tribe: A, Leader: B} merged with {Leader: C, Count: 3} gives {Tribe: A,
        /// Leader: B, Count: 3}. The target dictionary is modified and returned.
        /// </summary>
        private static Dictionary<string, string> MergeParameters(Dictionary<string, string> target, Dictionary<string, string> extra)
        {
            if (extra == null)
            {
                return target;
            }
            foreach (var pair in extra)
            {
                target.TryAdd(pair.Key, pair.Value);
            }
            return target;
        }
    }
}
