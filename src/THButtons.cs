/*
 * Matches MonoGame's gamepad Buttons value for value, so a cast either way keeps the button, and
 * flags joined with | stay valid in both.
 */
using System;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    /// <summary>
    /// Gamepad buttons, with the same values as MonoGame's Buttons (THControllerConfigWindow casts
    /// between the two).
    /// </summary>
    [Flags]
    public enum THButtons
    {
        /// <summary>
        /// Every value is copied from Buttons, so these lines can be reordered without changing any
        /// value.
        /// </summary>
        DPadUp = (int)Buttons.DPadUp,
        RightThumbstickUp = (int)Buttons.RightThumbstickUp,
        RightThumbstickDown = (int)Buttons.RightThumbstickDown,
        RightThumbstickRight = (int)Buttons.RightThumbstickRight,
        RightThumbstickLeft = (int)Buttons.RightThumbstickLeft,
        /// <summary>
        /// Triggers and thumbstick directions are plain single-bit flags here, exactly as Buttons
        /// defines them.
        /// </summary>
        RightTrigger = (int)Buttons.RightTrigger,
        LeftTrigger = (int)Buttons.LeftTrigger,
        DPadDown = (int)Buttons.DPadDown,
        DPadLeft = (int)Buttons.DPadLeft,
        DPadRight = (int)Buttons.DPadRight,
        A = (int)Buttons.A,
        B = (int)Buttons.B,
        X = (int)Buttons.X,
        Y = (int)Buttons.Y,
        Start = (int)Buttons.Start,
        Back = (int)Buttons.Back,
        BigButton = (int)Buttons.BigButton,
        LeftShoulder = (int)Buttons.LeftShoulder,
        RightShoulder = (int)Buttons.RightShoulder,
        LeftThumbstickUp = (int)Buttons.LeftThumbstickUp,
        LeftThumbstickDown = (int)Buttons.LeftThumbstickDown,
        LeftThumbstickLeft = (int)Buttons.LeftThumbstickLeft,
        LeftThumbstickRight = (int)Buttons.LeftThumbstickRight,
        LeftStick = (int)Buttons.LeftStick,
        RightStick = (int)Buttons.RightStick,
    }
}
