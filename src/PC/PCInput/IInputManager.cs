using System;
using UnityEngine;

namespace PC.PCInput
{
    /// <summary>
    /// Player input as the game reads it: button events for time control and debug toggles, and
    /// the camera's axes, buttons and pointer state.
    /// </summary>
    public interface IInputManager
    {
        #region Events

        event Action FastForwardTimeButtonDown;
        event Action SlowDownTimeButtonDown;
        event Action CycleThroughTimeSpeedButtonDown;
        event Action TogglePauseUnpauseTime;
        event Action EventTimeSpeed1ButtonDown;
        event Action EventTimeSpeed2ButtonDown;
        event Action EventTimeSpeed3ButtonDown;
        event Action EventToggleFPSCounter;

        #endregion

        #region Camera input

        bool IsJoystick { get; }
        bool IsInUIMovementMode { get; }
        bool IsPointerOverGameObject { get; }
        bool IsMouseRotation { get; }
        bool IsPanning { get; }
        bool IsMovementSpeedUpActive { get; }
        bool IsRotationSpeedUpActive { get; }
        bool IsRotateLeft { get; }
        bool IsRotateRight { get; }
        bool IsRotateUp { get; }
        bool IsRotateDown { get; }
        bool IsLeftControl { get; }
        bool IsRightControl { get; }

        float SecondaryHorizontal { get; }
        float SecondaryVertical { get; }
        float ZoomCamera { get; }
        float MouseScrollWheel { get; }
        Vector2 MouseAxis { get; }
        Vector2 MoveAxisRawVector { get; }
        Vector3 MousePosition { get; }

        /// <summary>
        /// True while any registered external input blocker is blocking the input.
        /// </summary>
        bool IsAnyExternalBlockerActive();

        #endregion
    }
}
