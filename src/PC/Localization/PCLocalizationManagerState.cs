/*
 * Runtime state for the localization manager; it holds no data, and Initialize has an empty body.
 */
using I2.Loc;
using PC.Citizens;
using PC.Conditions;
using PC.Extensions;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Localization
{
    public class PCLocalizationManagerState : VMSerializableScriptableObject
    {
        public void Initialize()
        {
        }
    }
}
