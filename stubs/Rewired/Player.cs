// Stand-in for Rewired's Player (Rewired): reads actions by name from what a host fed it (PressButton, SetAxis), since no device is attached.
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
        private readonly Dictionary<string, AxisState> Axes = new Dictionary<string, AxisState>();

        public ControllerHelper controllers { get; } = new ControllerHelper();

        /// <summary>
        /// For a host: the action is pressed during the next frame the player loop runs and
        /// released in the frame after it.
        /// </summary>
        public void PressButton(string actionName)
        {
            if (!Buttons.TryGetValue(actionName, out ButtonState state))
            {
                state = new ButtonState();
                Buttons[actionName] = state;
            }
            state.PreviousPressTime = state.PressTime;
            state.PressTime = Time.unscaledTime;
            state.PressedFrame = Time.frameCount + 1;
        }

        /// <summary>For a host: the axis keeps this value until it is set again.</summary>
        public void SetAxis(string actionName, float value)
        {
            if (!Axes.TryGetValue(actionName, out AxisState state))
            {
                state = new AxisState();
                Axes[actionName] = state;
            }
            if (state.Value == 0f && value != 0f)
            {
                state.ActiveSince = Time.unscaledTime;
            }
            state.Value = value;
        }

        public bool GetButton(string actionName)
        {
            return Buttons.TryGetValue(actionName, out ButtonState state) && state.IsDown;
        }

        public bool GetButtonDown(string actionName)
        {
            return GetButton(actionName);
        }

        public bool GetButtonUp(string actionName)
        {
            return Buttons.TryGetValue(actionName, out ButtonState state) && state.IsUp;
        }

        public bool GetButtonDoublePressDown(string actionName)
        {
            return Buttons.TryGetValue(actionName, out ButtonState state)
                && state.IsDown
                && state.PreviousPressTime >= 0f
                && state.PressTime - state.PreviousPressTime <= DoublePressSpeed;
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
            return Buttons.Values.Any(b => b.IsDown);
        }

        public bool GetAnyButtonDown()
        {
            return GetAnyButton();
        }

        public bool GetAnyButtonUp()
        {
            return Buttons.Values.Any(b => b.IsUp);
        }

        public float GetAxis(string actionName)
        {
            return GetAxisRaw(actionName);
        }

        public float GetAxisRaw(string actionName)
        {
            return Axes.TryGetValue(actionName, out AxisState state) ? state.Value : 0f;
        }

        public double GetAxisTimeActive(string actionName)
        {
            if (!Axes.TryGetValue(actionName, out AxisState state) || state.Value == 0f)
            {
                return 0d;
            }
            return Math.Max(0f, Time.unscaledTime - state.ActiveSince);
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

        private class AxisState
        {
            public float Value;
            public float ActiveSince;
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
