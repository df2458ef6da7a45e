// Stand-in for Rewired's Player (Rewired): no device is attached; a host presses the actions that the player's maps hold, and a press counts only while a map holding its action is enabled.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public class Player
    {
        /// <summary>Longest time between two presses of one action that still counts as a double press, in seconds.</summary>
        private const float DoublePressSpeed = 0.3f;

        private readonly Dictionary<string, ButtonState> Buttons = new Dictionary<string, ButtonState>();

        public ControllerHelper controllers { get; } = new ControllerHelper();

        /// <summary>
        /// For a host: the action is pressed during the next frame the player loop runs and
        /// released in the frame after it; false when every map holding it is disabled. An action
        /// that no map holds is refused.
        /// </summary>
        public bool PressButton(string actionName)
        {
            if (!controllers.maps.GetAllMaps().Any(map => map.ButtonMaps.Any(button => button.actionName == actionName)))
            {
                throw new ArgumentException($"no input action '{actionName}'");
            }
            if (!Buttons.TryGetValue(actionName, out ButtonState state))
            {
                state = new ButtonState();
                Buttons[actionName] = state;
            }
            state.PreviousPressTime = state.PressTime;
            state.PressTime = Time.unscaledTime;
            state.PressedFrame = Time.frameCount + 1;
            return IsEnabled(actionName);
        }

        private bool IsEnabled(string actionName)
        {
            return controllers.maps.GetAllMaps().Any(map => map.enabled && map.ButtonMaps.Any(button => button.actionName == actionName));
        }

        public bool GetButton(string actionName)
        {
            return Buttons.TryGetValue(actionName, out ButtonState state) && state.IsDown && IsEnabled(actionName);
        }

        public bool GetButtonDown(string actionName)
        {
            return GetButton(actionName);
        }

        public bool GetButtonUp(string actionName)
        {
            return Buttons.TryGetValue(actionName, out ButtonState state) && state.IsUp && IsEnabled(actionName);
        }

        public bool GetButtonDoublePressDown(string actionName)
        {
            return GetButton(actionName)
                && Buttons[actionName].PreviousPressTime >= 0f
                && Buttons[actionName].PressTime - Buttons[actionName].PreviousPressTime <= DoublePressSpeed;
        }

        /// <summary>A press lasts one frame, so it never becomes a long press.</summary>
        public bool GetButtonLongPressDown(string actionName)
        {
            return false;
        }

        /// <summary>A press lasts one frame, so no time passes while the button is held.</summary>
        public double GetButtonTimePressed(string actionName)
        {
            return 0d;
        }

        public bool GetAnyButton()
        {
            return Buttons.Any(button => button.Value.IsDown && IsEnabled(button.Key));
        }

        public bool GetAnyButtonDown()
        {
            return GetAnyButton();
        }

        public bool GetAnyButtonUp()
        {
            return Buttons.Any(button => button.Value.IsUp && IsEnabled(button.Key));
        }

        /// <summary>No device is attached, so every axis rests at 0.</summary>
        public float GetAxis(string actionName)
        {
            return 0f;
        }

        public float GetAxisRaw(string actionName)
        {
            return 0f;
        }

        public double GetAxisTimeActive(string actionName)
        {
            return 0d;
        }

        private class ButtonState
        {
            public int PressedFrame = -1;
            public float PressTime = -1f;
            public float PreviousPressTime = -1f;

            public bool IsDown
            {
                get { return PressedFrame == Time.frameCount; }
            }

            public bool IsUp
            {
                get { return PressedFrame >= 0 && PressedFrame == Time.frameCount - 1; }
            }
        }

        public class ControllerHelper
        {
            private readonly List<CustomController> CustomControllerList = new List<CustomController>();

            public Mouse Mouse { get; } = new Mouse();

            public MapHelper maps { get; } = new MapHelper();

            public int customControllerCount
            {
                get { return CustomControllerList.Count; }
            }

            public IList<CustomController> CustomControllers
            {
                get { return CustomControllerList; }
            }
        }

        public class MapHelper
        {
            private readonly List<ControllerMap> Maps = new List<ControllerMap>();

            public IList<InputBehavior> InputBehaviors { get; } = new List<InputBehavior> { new InputBehavior() };

            /// <summary>For a host: gives the player a map, as Rewired's setup would.</summary>
            public void AddMap(ControllerMap map)
            {
                Maps.Add(map);
            }

            public IEnumerable<ControllerMap> GetAllMaps()
            {
                return Maps;
            }

            public void SetMapsEnabled(bool state, string categoryName)
            {
                foreach (ControllerMap map in Maps.Where(m => m.categoryName == categoryName))
                {
                    map.enabled = state;
                }
            }
        }
    }
}
