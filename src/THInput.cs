/*
 * Turns each frame's keyboard and gamepad readings into a bit mask of game actions. The previous
 * frame's mask is kept, so callers can ask whether an action is held, was just pressed or was just
 * released. The constructor builds the display-text table, loads the action-to-button and
 * action-to-key maps from settings and picks an icon set. Update then runs once per frame: it
 * polls each mapped action through the button and key checks, derives an analog drill amount and
 * advances the repeat-press trackers. Analog queries read the stored gamepad snapshot directly.
 * Static fields, shared by every instance, hold the chosen pad slot, the connection status and the
 * device that last produced input. Double-tap trackers advance only through UpdateDoubleTapState,
 * which Update does not call.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace WelveRex
{
	/// <summary>
	/// An action missing from a mapping is simply never set by polling. However, Update looks up
	/// Item5's button and key, and GetAnalogValue looks up the queried action's button, all through
	/// throwing dictionary indexers. So those entries must exist before those calls run.
	/// </summary>
	class THInput
    {
		#region Type Declarations

		/// <summary>
		/// Written by whichever of UpdateButtonDown or UpdateKeyDown last found its input down, and
		/// read by UsingGamepad.
		/// </summary>
		enum THInputDeviceType
		{
			GAMEPAD,
			KEYBOARD,
		}

		#endregion

		/// <summary>
		/// Refreshed by Update from GetGamePadState. Every stick, trigger and button check in this
		/// class reads this snapshot, so calls made before the first Update see a default,
		/// unconnected state.
		/// </summary>
		public GamePadState mGamePadState = default(GamePadState);

		/// <summary>
		/// Refreshed by Update. UpdateKeyDown and the keyboard drill ramp read this snapshot rather
		/// than polling the keyboard again.
		/// </summary>
		public KeyboardState mKeyboardState = default(KeyboardState);

		public TouchCollection mTouchState = default(TouchCollection);

		public THButtons mTouchButtonsDown = (THButtons)0;

		/// <summary>
		/// Static, so shared by all instances. Update compares it with the new pad state so that
		/// connect and disconnect are logged only when they change.
		/// </summary>
		private static bool mGamePadConnected = false;

		/// <summary>
		/// Starts as KEYBOARD, so UsingGamepad is false until a mapped pad input is seen. Within a
		/// frame, the last input found down decides the value.
		/// </summary>
		private static THInputDeviceType mLastInputDevice = THInputDeviceType.KEYBOARD;

		protected THControllerIconStyle mIconStyle;

		/// <summary>
		/// One button per action, though several actions may share a button. LoadButtonSettings
		/// replaces this dictionary rather than merging into it.
		/// </summary>
		protected Dictionary<THInputActions, THButtons> mActionToButton = new Dictionary<THInputActions, THButtons>();

		/// <summary>
		/// One key per action, replaced wholesale by LoadKeySettings.
		/// </summary>
		protected Dictionary<THInputActions, Keys> mActionToKey = new Dictionary<THInputActions, Keys>();

		protected Dictionary<THInputActions, int> mActionToItemIndex = new Dictionary<THInputActions, int>();

		protected Dictionary<int, THInputActions> mtemIndexToAction = new Dictionary<int, THInputActions>();

		/// <summary>
		/// Actions down this frame. It is built by ORing each polled action in, so one physical
		/// input mapped to several actions sets all of them.
		/// </summary>
		private THInputActions mCurrentDown;

		/// <summary>
		/// The previous frame's mask. Comparing it with mCurrentDown gives the pressed and released
		/// edges.
		/// </summary>
		private THInputActions mLastDown;

		/// <summary>
		/// While true, Update still refreshes the device states but leaves the masks, the drill
		/// amounts and the repeat trackers untouched. Edge queries therefore keep returning what
		/// they returned on the last unpaused frame.
		/// </summary>
		private bool mPaused;

		/// <summary>
		/// Snapshot slots written by Save and read back by Restore.
		/// </summary>
		private THInputActions mSaveLastDown;

		private THInputActions mSaveCurrentDown;

		/// <summary>
		/// Result of Update in the range 0 to 1. It comes from the trigger when Item5 is on a
		/// trigger, otherwise from a ramp, and is then raised to at least mKeyboardDrillPress.
		/// </summary>
		private float mDrillPress;

		/// <summary>
		/// A separate ramp driven only by Item5's key. It persists between frames, so the key ramp
		/// and the gamepad value never reset each other.
		/// </summary>
		private float mKeyboardDrillPress;

		/// <summary>
		/// The same 0.3 appears as literals in UpdateButtonDown and ExcludeCircularDeadZone, so
		/// changing this constant alone changes neither.
		/// </summary>
		public const float ANALOG_STICK_DEAD_ZONE = 0.3f;

		public const float ACCELEROMETER_DEAD_ZONE = 0.1f;

		/// <summary>
		/// The per-frame drill ramp steps in Update (0.2 up and 0.1 down) are literals equal to
		/// these two factors.
		/// </summary>
		public const float TRIGGER_ACCELERATION_FACTOR = 0.2f;

		public const float TRIGGER_DECELERATION_FACTOR = 0.1f;

		/// <summary>
		/// Update uses the literals 0.125 and 1.1428572. The scale is 1 / (1 - 0.125), so a trigger
		/// at 0.125 gives 0 and a full trigger gives exactly 1.
		/// </summary>
		private const float DRILL_DEAD_ZONE = 0.125f;

		private const float DRILL_SCALE = 1.1428572f;

		/// <summary>
		/// Keyed by the four single directions and the four two-direction combinations. A combined
		/// key counts as down only when both of its bits are down.
		/// </summary>
		private Dictionary<THInputActions, THDoubleTapTracker> mDoubleTapStates;

		/// <summary>
		/// Covers only the four directions, so ActionRepeatDepressed is false for every other
		/// action.
		/// </summary>
		private Dictionary<THInputActions, THRepeatPressTracker> mRepeatPressStates;

		/// <summary>
		/// Every icon style writes the same 25 buttons, so a later SetIconStyle call overwrites all
		/// earlier entries.
		/// </summary>
		private Dictionary<THButtons, string> mButtonToIcon;

		private Dictionary<Keys, string> mKeyToText;

		/// <summary>
		/// A button set with no flags. GetGamePadState compares each pad's buttons against it to
		/// see whether any button is down.
		/// </summary>
		private static readonly GamePadButtons NullButtons = new GamePadButtons((Buttons)0);

		/// <summary>
		/// Static pad slot. When IsPlayerLocked is true it is the only slot read; otherwise
		/// GetGamePadState moves it to whichever pad shows activity.
		/// </summary>
		private static PlayerIndex mGamePadIndex = PlayerIndex.One;

		/// <summary>
		/// Reflects the slot that GetGamePadState last settled on.
		/// </summary>
		public static PlayerIndex CurrentPlayerIndex
        {
			get
            {
				return mGamePadIndex;
            }
        }

		/// <summary>
		/// When true, GetGamePadState reads only mGamePadIndex and IsPlayerGamepadConnected reports
		/// that pad's real connection. SetIconStyle sets it for NSwitch, and nothing in this class
		/// clears it.
		/// </summary>
		public static bool IsPlayerLocked { get; set; } = false;

		/// <summary>
		/// The tables and trackers are built first, then the mappings are loaded, then SetIconStyle
		/// runs. SetIconStyle may set the static player lock, which affects every instance.
		/// </summary>
		public THInput(THSettingsData settings)
		{
			// Both masks start empty, so an input already held when the first Update runs reports
			// as just pressed.
			this.mCurrentDown = (this.mLastDown = THInputActions.NONE);
			this.mDoubleTapStates = new Dictionary<THInputActions, THDoubleTapTracker>();
			// Trackers exist only for these keys, so ActionDoubleTapDown and
			// ActionDoubleTapPressed return false for any other action.
			this.mDoubleTapStates[THInputActions.Up] = new THDoubleTapTracker();
			this.mDoubleTapStates[THInputActions.Down] = new THDoubleTapTracker();
			this.mDoubleTapStates[THInputActions.Left] = new THDoubleTapTracker();
			this.mDoubleTapStates[THInputActions.Right] = new THDoubleTapTracker();
			// Diagonal keys combine two flags. UpdateDoubleTapState tests them with
			// AllActionsDown, so a diagonal tap needs both directions down together.
			this.mDoubleTapStates[THInputActions.Up | THInputActions.Left] = new THDoubleTapTracker();
			this.mDoubleTapStates[THInputActions.Up | THInputActions.Right] = new THDoubleTapTracker();
			this.mDoubleTapStates[THInputActions.Down | THInputActions.Left] = new THDoubleTapTracker();
			this.mDoubleTapStates[THInputActions.Down | THInputActions.Right] = new THDoubleTapTracker();
			this.mRepeatPressStates = new Dictionary<THInputActions, THRepeatPressTracker>();
			this.mRepeatPressStates[THInputActions.Up] = new THRepeatPressTracker();
			this.mRepeatPressStates[THInputActions.Down] = new THRepeatPressTracker();
			this.mRepeatPressStates[THInputActions.Left] = new THRepeatPressTracker();
			this.mRepeatPressStates[THInputActions.Right] = new THRepeatPressTracker();
			this.mButtonToIcon = new Dictionary<THButtons, string>();
			this.mKeyToText = new Dictionary<Keys, string>();
			// Gives every Keys value its enum name first, so keys without a short label below
			// still have text; for example, Keys.A shows as "A".
			foreach (object enumValue in Enum.GetValues(typeof(Keys)))
            {
				Keys key = (Keys)((int)enumValue);
				this.mKeyToText[key] = key.ToString();
            }
			// Shorter labels replace the enum names where those are long. The numeric keypad
			// digits share the same text as the top-row digits.
			this.mKeyToText[Keys.CapsLock] = "CapsL";
			this.mKeyToText[Keys.Escape] = "Esc";
			this.mKeyToText[Keys.PageUp] = "PgUp";
			this.mKeyToText[Keys.PageDown] = "PgDn";
			this.mKeyToText[Keys.Home] = "Home";
			this.mKeyToText[Keys.End] = "End";
			this.mKeyToText[Keys.Select] = "Sel";
			this.mKeyToText[Keys.Execute] = "Exec";
			this.mKeyToText[Keys.PrintScreen] = "PScrn";
			this.mKeyToText[Keys.Insert] = "Ins";
			this.mKeyToText[Keys.Delete] = "Del";
			this.mKeyToText[Keys.D0] = "0";
			this.mKeyToText[Keys.D1] = "1";
			this.mKeyToText[Keys.D2] = "2";
			this.mKeyToText[Keys.D3] = "3";
			this.mKeyToText[Keys.D4] = "4";
			this.mKeyToText[Keys.D5] = "5";
			this.mKeyToText[Keys.D6] = "6";
			this.mKeyToText[Keys.D7] = "7";
			this.mKeyToText[Keys.D8] = "8";
			this.mKeyToText[Keys.D9] = "9";
			this.mKeyToText[Keys.LeftWindows] = "LWin";
			this.mKeyToText[Keys.RightWindows] = "RWin";
			this.mKeyToText[Keys.NumPad0] = "0";
			this.mKeyToText[Keys.NumPad1] = "1";
			this.mKeyToText[Keys.NumPad2] = "2";
			this.mKeyToText[Keys.NumPad3] = "3";
			this.mKeyToText[Keys.NumPad4] = "4";
			this.mKeyToText[Keys.NumPad5] = "5";
			this.mKeyToText[Keys.NumPad6] = "6";
			this.mKeyToText[Keys.NumPad7] = "7";
			this.mKeyToText[Keys.NumPad8] = "8";
			this.mKeyToText[Keys.NumPad9] = "9";
			this.mKeyToText[Keys.Multiply] = "*";
			this.mKeyToText[Keys.Add] = "+";
			this.mKeyToText[Keys.Separator] = "|";
			this.mKeyToText[Keys.Subtract] = "-";
			this.mKeyToText[Keys.Decimal] = ".";
			this.mKeyToText[Keys.Divide] = "/";
			this.mKeyToText[Keys.Multiply] = "*";
			this.mKeyToText[Keys.NumLock] = "NumLk";
			this.mKeyToText[Keys.Scroll] = "Scrl";
			this.mKeyToText[Keys.LeftShift] = "LShft";
			this.mKeyToText[Keys.RightShift] = "RShft";
			this.mKeyToText[Keys.LeftControl] = "LCtrl";
			this.mKeyToText[Keys.RightControl] = "RCtrl";
			this.mKeyToText[Keys.LeftAlt] = "LAlt";
			this.mKeyToText[Keys.RightAlt] = "RAlt";
			this.mKeyToText[Keys.BrowserBack] = "Back";
			this.mKeyToText[Keys.BrowserForward] = "Fwd";
			this.mKeyToText[Keys.BrowserRefresh] = "Rfsh";
			this.mKeyToText[Keys.BrowserStop] = "Stop";
			this.mKeyToText[Keys.BrowserFavorites] = "Fav";
			this.mKeyToText[Keys.BrowserHome] = "BHome";
			this.mKeyToText[Keys.VolumeMute] = "Mute";
			this.mKeyToText[Keys.VolumeDown] = "VolDn";
			this.mKeyToText[Keys.VolumeUp] = "VolUp";
			this.mKeyToText[Keys.MediaNextTrack] = "Next";
			this.mKeyToText[Keys.MediaPreviousTrack] = "Prev";
			this.mKeyToText[Keys.MediaStop] = "Stop";
			this.mKeyToText[Keys.LaunchMail] = "Mail";
			this.mKeyToText[Keys.LaunchApplication1] = "App1";
			this.mKeyToText[Keys.LaunchApplication2] = "App2";
			this.mKeyToText[Keys.OemSemicolon] = ";";
			this.mKeyToText[Keys.OemPlus] = "+";
			this.mKeyToText[Keys.OemComma] = ",";
			this.mKeyToText[Keys.OemMinus] = "-";
			this.mKeyToText[Keys.OemPeriod] = ".";
			this.mKeyToText[Keys.OemQuestion] = "?";
			this.mKeyToText[Keys.OemTilde] = "~";
			this.mKeyToText[Keys.OemOpenBrackets] = "[";
			this.mKeyToText[Keys.OemPipe] = "|";
			this.mKeyToText[Keys.OemCloseBrackets] = "]";
			this.mKeyToText[Keys.OemQuotes] = "\"";
			this.mKeyToText[Keys.OemBackslash] = "\\";
			this.mKeyToText[Keys.ProcessKey] = "Proc";
			this.mKeyToText[Keys.EraseEof] = "EEof";
			this.mKeyToText[Keys.OemClear] = "Clr";
			this.mKeyToText[Keys.Pause] = "Paus";
			this.mKeyToText[Keys.ImeConvert] = "Cvt";
			this.mKeyToText[Keys.ImeNoConvert] = "NoCvt";
			this.mKeyToText[Keys.OemAuto] = "Auto";
			this.mKeyToText[Keys.OemCopy] = "Copy";
			this.mKeyToText[Keys.OemEnlW] = "EnlW";
			// Each load replaces the field-initialised dictionary with a fresh one filled from the
			// settings.
			this.LoadButtonSettings(settings);
			this.LoadKeySettings(settings);
			this.SetIconStyle(settings.mIconStyle);
		}

		/// <summary>
		/// Fills mButtonToIcon with content paths for the chosen style. Any style value not listed
		/// here falls to the default set.
		/// </summary>
		internal void SetIconStyle(THControllerIconStyle iconStyle)
		{
			this.mIconStyle = iconStyle;
			switch (iconStyle)
			{
				// In this style A and B, and likewise X and Y, point at each other's icon names.
				// The style also fixes the pad slot to One and locks it, which changes
				// GetGamePadState for every instance.
				case THControllerIconStyle.NSwitch:
					this.mButtonToIcon[THButtons.DPadUp] = "Switch/SwitchDPadUp";
					this.mButtonToIcon[THButtons.DPadDown] = "Switch/SwitchDPadDown";
					this.mButtonToIcon[THButtons.DPadLeft] = "Switch/SwitchDPadLeft";
					this.mButtonToIcon[THButtons.DPadRight] = "Switch/SwitchDPadRight";
					this.mButtonToIcon[THButtons.A] = "Switch/SwitchBButton";
					this.mButtonToIcon[THButtons.B] = "Switch/SwitchAButton";
					this.mButtonToIcon[THButtons.X] = "Switch/SwitchYButton";
					this.mButtonToIcon[THButtons.Y] = "Switch/SwitchXButton";
					this.mButtonToIcon[THButtons.Start] = "Switch/SwitchPlusButton";
					this.mButtonToIcon[THButtons.Back] = "Switch/SwitchMinusButton";
					this.mButtonToIcon[THButtons.BigButton] = "Switch/SwitchLButtonAndRButton";
					this.mButtonToIcon[THButtons.LeftShoulder] = "Switch/SwitchLButton";
					this.mButtonToIcon[THButtons.LeftTrigger] = "Switch/SwitchZLButton";
					this.mButtonToIcon[THButtons.RightShoulder] = "Switch/SwitchRButton";
					this.mButtonToIcon[THButtons.RightTrigger] = "Switch/SwitchZRButton";
					this.mButtonToIcon[THButtons.LeftThumbstickUp] = "Switch/SwitchLeftAnalogUp";
					this.mButtonToIcon[THButtons.LeftThumbstickDown] = "Switch/SwitchLeftAnalogDown";
					this.mButtonToIcon[THButtons.LeftThumbstickLeft] = "Switch/SwitchLeftAnalogLeft";
					this.mButtonToIcon[THButtons.LeftThumbstickRight] = "Switch/SwitchLeftAnalogRight";
					this.mButtonToIcon[THButtons.LeftStick] = "Switch/SwitchLeftAnalogPress";
					this.mButtonToIcon[THButtons.RightThumbstickUp] = "Switch/SwitchRightAnalogUp";
					this.mButtonToIcon[THButtons.RightThumbstickDown] = "Switch/SwitchRightAnalogDown";
					this.mButtonToIcon[THButtons.RightThumbstickLeft] = "Switch/SwitchRightAnalogLeft";
					this.mButtonToIcon[THButtons.RightThumbstickRight] = "Switch/SwitchRightAnalogRight";
					this.mButtonToIcon[THButtons.RightStick] = "Switch/SwitchRightAnalogPress";
					mGamePadIndex = PlayerIndex.One;
					IsPlayerLocked = true;
					return;
				case THControllerIconStyle.PS4:
					this.mButtonToIcon[THButtons.DPadUp] = "PS4/DPadUp";
					this.mButtonToIcon[THButtons.DPadDown] = "PS4/DPadDown";
					this.mButtonToIcon[THButtons.DPadLeft] = "PS4/DPadLeft";
					this.mButtonToIcon[THButtons.DPadRight] = "PS4/DPadRight";
					this.mButtonToIcon[THButtons.A] = "PS4/CrossButton";
					this.mButtonToIcon[THButtons.B] = "PS4/CircleButton";
					this.mButtonToIcon[THButtons.X] = "PS4/SquareButton";
					this.mButtonToIcon[THButtons.Y] = "PS4/TriangleButton";
					this.mButtonToIcon[THButtons.Start] = "PS4/OptionsButton";
					this.mButtonToIcon[THButtons.BigButton] = "PS4/BigButton";
					this.mButtonToIcon[THButtons.Back] = "PS4/ShareButton";
					this.mButtonToIcon[THButtons.LeftShoulder] = "PS4/L1Button";
					this.mButtonToIcon[THButtons.LeftTrigger] = "PS4/L2Button";
					this.mButtonToIcon[THButtons.RightShoulder] = "PS4/R1Button";
					this.mButtonToIcon[THButtons.RightTrigger] = "PS4/R2Button";
					this.mButtonToIcon[THButtons.LeftThumbstickUp] = "PS4/LeftAnalogUp";
					this.mButtonToIcon[THButtons.LeftThumbstickDown] = "PS4/LeftAnalogDown";
					this.mButtonToIcon[THButtons.LeftThumbstickLeft] = "PS4/LeftAnalogLeft";
					this.mButtonToIcon[THButtons.LeftThumbstickRight] = "PS4/LeftAnalogRight";
					this.mButtonToIcon[THButtons.LeftStick] = "PS4/L3Button";
					this.mButtonToIcon[THButtons.RightThumbstickUp] = "PS4/RightAnalogUp";
					this.mButtonToIcon[THButtons.RightThumbstickDown] = "PS4/RightAnalogDown";
					this.mButtonToIcon[THButtons.RightThumbstickLeft] = "PS4/RightAnalogLeft";
					this.mButtonToIcon[THButtons.RightThumbstickRight] = "PS4/RightAnalogRight";
					this.mButtonToIcon[THButtons.RightStick] = "PS4/R3Button";
					return;
				// Every button maps to one shared name.
				case THControllerIconStyle.Blank:
					this.mButtonToIcon[THButtons.DPadUp] = "InvisibleButton";
					this.mButtonToIcon[THButtons.DPadDown] = "InvisibleButton";
					this.mButtonToIcon[THButtons.DPadLeft] = "InvisibleButton";
					this.mButtonToIcon[THButtons.DPadRight] = "InvisibleButton";
					this.mButtonToIcon[THButtons.A] = "InvisibleButton";
					this.mButtonToIcon[THButtons.B] = "InvisibleButton";
					this.mButtonToIcon[THButtons.X] = "InvisibleButton";
					this.mButtonToIcon[THButtons.Y] = "InvisibleButton";
					this.mButtonToIcon[THButtons.Start] = "InvisibleButton";
					this.mButtonToIcon[THButtons.Back] = "InvisibleButton";
					this.mButtonToIcon[THButtons.BigButton] = "InvisibleButton";
					this.mButtonToIcon[THButtons.LeftShoulder] = "InvisibleButton";
					this.mButtonToIcon[THButtons.LeftTrigger] = "InvisibleButton";
					this.mButtonToIcon[THButtons.RightShoulder] = "InvisibleButton";
					this.mButtonToIcon[THButtons.RightTrigger] = "InvisibleButton";
					this.mButtonToIcon[THButtons.LeftThumbstickUp] = "InvisibleButton";
					this.mButtonToIcon[THButtons.LeftThumbstickDown] = "InvisibleButton";
					this.mButtonToIcon[THButtons.LeftThumbstickLeft] = "InvisibleButton";
					this.mButtonToIcon[THButtons.LeftThumbstickRight] = "InvisibleButton";
					this.mButtonToIcon[THButtons.LeftStick] = "InvisibleButton";
					this.mButtonToIcon[THButtons.RightThumbstickUp] = "InvisibleButton";
					this.mButtonToIcon[THButtons.RightThumbstickDown] = "InvisibleButton";
					this.mButtonToIcon[THButtons.RightThumbstickLeft] = "InvisibleButton";
					this.mButtonToIcon[THButtons.RightThumbstickRight] = "InvisibleButton";
					this.mButtonToIcon[THButtons.RightStick] = "InvisibleButton";
					return;
				default:
					this.mButtonToIcon[THButtons.DPadUp] = "X360/DPadUp";
					this.mButtonToIcon[THButtons.DPadDown] = "X360/DPadDown";
					this.mButtonToIcon[THButtons.DPadLeft] = "X360/DPadLeft";
					this.mButtonToIcon[THButtons.DPadRight] = "X360/DPadRight";
					this.mButtonToIcon[THButtons.A] = "X360/AButton";
					this.mButtonToIcon[THButtons.B] = "X360/BButton";
					this.mButtonToIcon[THButtons.X] = "X360/XButton";
					this.mButtonToIcon[THButtons.Y] = "X360/YButton";
					this.mButtonToIcon[THButtons.Start] = "X360/StartButton";
					this.mButtonToIcon[THButtons.Back] = "X360/BackButton";
					this.mButtonToIcon[THButtons.BigButton] = "X360/BigButton";
					this.mButtonToIcon[THButtons.LeftShoulder] = "X360/LButton";
					this.mButtonToIcon[THButtons.LeftTrigger] = "X360/LTrigger";
					this.mButtonToIcon[THButtons.RightShoulder] = "X360/RButton";
					this.mButtonToIcon[THButtons.RightTrigger] = "X360/RTrigger";
					this.mButtonToIcon[THButtons.LeftThumbstickUp] = "X360/LeftAnalogUp";
					this.mButtonToIcon[THButtons.LeftThumbstickDown] = "X360/LeftAnalogDown";
					this.mButtonToIcon[THButtons.LeftThumbstickLeft] = "X360/LeftAnalogLeft";
					this.mButtonToIcon[THButtons.LeftThumbstickRight] = "X360/LeftAnalogRight";
					this.mButtonToIcon[THButtons.LeftStick] = "X360/LeftAnalogPress";
					this.mButtonToIcon[THButtons.RightThumbstickUp] = "X360/RightAnalogUp";
					this.mButtonToIcon[THButtons.RightThumbstickDown] = "X360/RightAnalogDown";
					this.mButtonToIcon[THButtons.RightThumbstickLeft] = "X360/RightAnalogLeft";
					this.mButtonToIcon[THButtons.RightThumbstickRight] = "X360/RightAnalogRight";
					this.mButtonToIcon[THButtons.RightStick] = "X360/RightAnalogPress";
					return;
			}
		}

		/// <summary>
		/// Starts from an empty map, so actions absent from the settings become unmapped. If the
		/// settings list an action twice, the later entry wins because MapButtonAction uses the
		/// indexer.
		/// </summary>
		internal void LoadButtonSettings(THSettingsData settings)
		{
			this.mActionToButton = new Dictionary<THInputActions, THButtons>();
			foreach (THButtonMapping buttonMapping in settings.mButtonMappings)
            {
				this.MapButtonAction(buttonMapping.mButton, buttonMapping.mAction);
            }
		}

		/// <summary>
		/// Same as LoadButtonSettings but for keys; duplicate actions also keep the last key.
		/// </summary>
		internal void LoadKeySettings(THSettingsData settings)
		{
			this.mActionToKey = new Dictionary<THInputActions, Keys>();
			foreach (THKeyMapping keyMapping in settings.mKeyMappings)
            {
				this.MapKeyAction(keyMapping.mKey, keyMapping.mAction);
            }
		}

		/// <summary>
		/// Rebuilds both mapping lists from the dictionaries, discarding whatever lists the
		/// settings object held. It then writes the whole settings object through the game's save
		/// manager as Settings.xml. Unmapped actions are simply absent from the saved lists.
		/// </summary>
		internal void SaveSettings(THSettingsData settings)
		{
			settings.mButtonMappings = new List<THButtonMapping>();
			foreach (KeyValuePair<THInputActions, THButtons> buttonPair in this.mActionToButton)
            {
				THButtonMapping buttonMapping = new THButtonMapping(buttonPair.Value, buttonPair.Key);
				settings.mButtonMappings.Add(buttonMapping);
            }
			settings.mKeyMappings = new List<THKeyMapping>();
			foreach (KeyValuePair<THInputActions, Keys> keyPair in this.mActionToKey)
			{
				THKeyMapping keyMapping = new THKeyMapping(keyPair.Value, keyPair.Key);
				settings.mKeyMappings.Add(keyMapping);
			}
			DalviLin.mGame.GetSaveManager().SaveObject(settings, "Settings.xml");
		}

		/// <summary>
		/// Overwrites any earlier button for this action; the same button may still be mapped to
		/// other actions.
		/// </summary>
		internal void MapButtonAction(THButtons button, THInputActions action)
		{
			this.mActionToButton[action] = button;
		}

		internal void MapKeyAction(Keys key, THInputActions action)
		{
			this.mActionToKey[action] = key;
		}

		public static bool IsPS4Controller()
		{
			return false;
		}

		public bool IsButtonMapped(THInputActions action)
		{
			return this.mActionToButton.ContainsKey(action);
		}

		public bool IsKeyMapped(THInputActions action)
		{
			return this.mActionToKey.ContainsKey(action);
		}

		/// <summary>
		/// Uses the dictionary indexer, so an unmapped action throws KeyNotFoundException. Check
		/// IsButtonMapped first when the action may be unmapped.
		/// </summary>
		public THButtons GetButtonFromAction(THInputActions action)
		{
			return this.mActionToButton[action];
		}

		/// <summary>
		/// Scans in the dictionary's enumeration order and returns the first matching action, or
		/// NONE when no action uses the button. With several actions on one button, the result
		/// depends on that order.
		/// </summary>
		public THInputActions GetFirstActionMappedToButton(THButtons button)
		{
			foreach (KeyValuePair<THInputActions, THButtons> keyValuePair in this.mActionToButton)
            {
				if (keyValuePair.Value == button)
                {
					return keyValuePair.Key;
                }
            }
			return THInputActions.NONE;
		}

		/// <summary>
		/// Throws KeyNotFoundException for an action with no key; IsKeyMapped guards this.
		/// </summary>
		public Keys GetKeyFromAction(THInputActions action)
		{
			return this.mActionToKey[action];
		}

		/// <summary>
		/// Returns null rather than throwing for a button the current style has no entry for.
		/// </summary>
		public string GetIconFromButton(THButtons button)
		{
			if (this.mButtonToIcon.ContainsKey(button))
			{
				return this.mButtonToIcon[button];
			}
			return null;
		}

		/// <summary>
		/// A mapped action always uses its button's icon. Unmapped InventoryLeft and InventoryRight
		/// fall back to fixed shoulder icons chosen by IsPS4Controller, and any other unmapped
		/// action gives null.
		/// </summary>
		public string GetButtonIconFromAction(THInputActions action)
		{
			if (this.mActionToButton.ContainsKey(action))
			{
				THButtons button = this.mActionToButton[action];
				return this.GetIconFromButton(button);
			}
			if (action == THInputActions.InventoryLeft)
			{
				if (THInput.IsPS4Controller())
				{
					return "PS4/L1Button";
				}
				return "X360/LButton";
			}
			else
			{
				if (action != THInputActions.InventoryRight)
				{
					return null;
				}
				if (THInput.IsPS4Controller())
				{
					return "PS4/R1Button";
				}
				return "X360/RButton";
			}
		}

		public string GetTextFromKey(Keys key)
		{
			if (this.mKeyToText.ContainsKey(key))
			{
				return this.mKeyToText[key];
			}
			return null;
		}

		/// <summary>
		/// Null when the action has no key mapped.
		/// </summary>
		public string GetKeyTextFromAction(THInputActions action)
		{
			if (this.mActionToKey.ContainsKey(action))
			{
				Keys key = this.mActionToKey[action];
				return this.GetTextFromKey(key);
			}
			return null;
		}

		/// <summary>
		/// Returns the position of the lowest bit set among the five bits 32 &lt;&lt; 0 through 32
		/// &lt;&lt; 4; for example, an action with value 128 gives 2. An action with none of those
		/// bits also gives 0, the same result as the first bit.
		/// </summary>
		internal int GetItemIndexFromAction(THInputActions action)
		{
			for (int i = 0; i < 5; i++)
			{
				uint value = (uint)(32 << i);
				if (((uint)action & value) != 0U)
				{
					return i;
				}
			}
			return 0;
		}

		/// <summary>
		/// Inverse of GetItemIndexFromAction for indices 0 to 4: index 2 gives 32 &lt;&lt; 2 = 128.
		/// </summary>
		internal THInputActions GetActionFromItemIndex(int index)
		{
			return (THInputActions)(uint)(32 << index);
		}

		/// <summary>
		/// Chooses by the device that last produced input. If a pad was last used, it returns an
		/// icon quad; otherwise it returns the key name as a text block tinted with the key colour
		/// from the game constants. The icon and text are read from DalviLin.mGame.mInput, not from
		/// this instance.
		/// </summary>
		internal THUIComponent CreateUIComponentFromAction(ContentManager content, THInputActions action)
		{
			THUIComponent component;
			if (THInput.UsingGamepad())
            {
				component = new THUITexturedQuad(content, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(action));
            }
			else
            {
				component = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(action), Vector2.Zero, 64, false, 1f);
				component.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
            }
			return component;
		}

		/// <summary>
		/// Copies the action masks, their saved copies, the drill amount and the gamepad snapshot.
		/// The double-tap dictionary is assigned by reference, so afterwards both instances advance
		/// the same trackers. Repeat trackers, keyboard state, mappings and mKeyboardDrillPress
		/// stay this instance's own.
		/// </summary>
		internal void CopyStateFrom(THInput other)
		{
			this.mCurrentDown = other.mCurrentDown;
			this.mLastDown = other.mLastDown;
			this.mSaveCurrentDown = other.mSaveCurrentDown;
			this.mSaveLastDown = other.mSaveLastDown;
			this.mDrillPress = other.mDrillPress;
			this.mDoubleTapStates = other.mDoubleTapStates;
			this.mGamePadState = other.mGamePadState;
		}

		/// <summary>
		/// True if any bit of the argument is down, so passing Up | Left asks whether either
		/// direction is held.
		/// </summary>
		internal bool ActionDown(THInputActions inputActions)
		{
			return (this.mCurrentDown & inputActions) != 0L;
		}

		/// <summary>
		/// True only if every bit of the argument is down. With an empty argument it is always
		/// true.
		/// </summary>
		internal bool AllActionsDown(THInputActions inputActions)
		{
			return (this.mCurrentDown & inputActions) == inputActions;
		}

		/// <summary>
		/// Just pressed: none of the bits was down last frame and at least one is down now.
		/// </summary>
		internal bool ActionDepressed(THInputActions inputAction)
		{
			return (this.mLastDown & inputAction) == 0L && (this.mCurrentDown & inputAction) != 0L;
		}

		/// <summary>
		/// Just released: at least one bit was down last frame and none is down now.
		/// </summary>
		internal bool ActionReleased(THInputActions inputAction)
		{
			return (this.mLastDown & inputAction) != 0L && (this.mCurrentDown & inputAction) == 0L;
		}

		/// <summary>
		/// The complement of ActionDown for the same argument.
		/// </summary>
		internal bool ActionUp(THInputActions inputActions)
		{
			return (this.mCurrentDown & inputActions) == 0L;
		}

		/// <summary>
		/// True on every update the tracker stays in SecondTap, that is, for as long as the second
		/// press is held.
		/// </summary>
		internal bool ActionDoubleTapDown(THInputActions inputAction)
		{
			return this.mDoubleTapStates.ContainsKey(inputAction) && this.mDoubleTapStates[inputAction].mState == THDoubleTapState.SecondTap;
		}

		/// <summary>
		/// True only on the update that moved the tracker into SecondTap.
		/// </summary>
		internal bool ActionDoubleTapPressed(THInputActions inputAction)
		{
			return this.mDoubleTapStates.ContainsKey(inputAction) && this.mDoubleTapStates[inputAction].mState == THDoubleTapState.SecondTap && this.mDoubleTapStates[inputAction].mLastState != THDoubleTapState.SecondTap;
		}

		/// <summary>
		/// True on the update a press starts and on each update that enters RepeatPress. With one
		/// frame per update, a held direction fires on frames 1, 31, 37, 43 and so on.
		/// </summary>
		internal bool ActionRepeatDepressed(THInputActions inputAction)
		{
			return this.mRepeatPressStates.ContainsKey(inputAction) && ((this.mRepeatPressStates[inputAction].mState == THRepeatPressState.FirstPress && this.mRepeatPressStates[inputAction].mLastState != THRepeatPressState.FirstPress) || (this.mRepeatPressStates[inputAction].mState == THRepeatPressState.RepeatPress && this.mRepeatPressStates[inputAction].mLastState != THRepeatPressState.RepeatPress));
		}

		/// <summary>
		/// Reads the game's shared input object instead of this instance, and accepts either OK or
		/// Menu.
		/// </summary>
		internal bool OKDepressed()
		{
			return DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK) || DalviLin.mGame.mInput.ActionDepressed(THInputActions.Menu);
		}

		/// <summary>
		/// Accepts Cancel or Back, read from this instance.
		/// </summary>
		public bool CancelDepressed()
		{
			return this.ActionDepressed(THInputActions.Cancel) || this.ActionDepressed(THInputActions.Back);
		}

		/// <summary>
		/// Injects an action into the current mask. An unpaused Update clears it again at the start
		/// of the next frame.
		/// </summary>
		internal void SetActionDown(THInputActions action)
		{
			this.mCurrentDown |= action;
		}

		/// <summary>
		/// Snapshots only the two masks; trackers, drill amounts and device states are not saved.
		/// </summary>
		internal void Save()
		{
			this.mSaveCurrentDown = this.mCurrentDown;
			this.mSaveLastDown = this.mLastDown;
		}

		/// <summary>
		/// Puts back the masks from the last Save. Before any Save, both hold the enum's default
		/// value.
		/// </summary>
		internal void Restore()
		{
			this.mCurrentDown = this.mSaveCurrentDown;
			this.mLastDown = this.mSaveLastDown;
		}

		internal void SetPaused(bool nPaused)
		{
			this.mPaused = nPaused;
		}

		public bool GetPaused()
		{
			return this.mPaused;
		}

		/// <summary>
		/// Empties both masks. Because mLastDown is also empty, any input still held reads as newly
		/// pressed on the next Update.
		/// </summary>
		internal void Clear()
		{
			this.mCurrentDown = (this.mLastDown = THInputActions.NONE);
			this.mTouchButtonsDown = (THButtons)0;
		}

		/// <summary>
		/// Anything held now reads as released, and reads as pressed again after the next Update
		/// polls the devices.
		/// </summary>
		internal void CopyCurrentToLast()
		{
			this.mLastDown = this.mCurrentDown;
			this.mCurrentDown = THInputActions.NONE;
			this.mTouchButtonsDown = (THButtons)0;
		}

		public float GetDrillPress()
		{
			return this.mDrillPress;
		}

		/// <summary>
		/// Runs a small state machine per tracker from the current mask. elapsedFrames accumulates
		/// in mFrames, and both timing limits are 10 frames.
		/// </summary>
		internal void UpdateDoubleTapState(float elapsedFrames)
		{
			// When a diagonal pair is held, the two single-direction trackers are reset first, so
			// the diagonal does not count as taps of its parts.
			if (this.AllActionsDown(THInputActions.Up | THInputActions.Left))
            {
				this.mDoubleTapStates[THInputActions.Left].mState = THDoubleTapState.AwaitFirstTap;
				this.mDoubleTapStates[THInputActions.Up].mState = THDoubleTapState.AwaitFirstTap;
            }
			if (this.AllActionsDown(THInputActions.Up | THInputActions.Right))
            {
				this.mDoubleTapStates[THInputActions.Right].mState = THDoubleTapState.AwaitFirstTap;
				this.mDoubleTapStates[THInputActions.Up].mState = THDoubleTapState.AwaitFirstTap;
			}
			if (this.AllActionsDown(THInputActions.Down | THInputActions.Left))
			{
				this.mDoubleTapStates[THInputActions.Left].mState = THDoubleTapState.AwaitFirstTap;
				this.mDoubleTapStates[THInputActions.Down].mState = THDoubleTapState.AwaitFirstTap;
			}
			if (this.AllActionsDown(THInputActions.Down | THInputActions.Right))
			{
				this.mDoubleTapStates[THInputActions.Right].mState = THDoubleTapState.AwaitFirstTap;
				this.mDoubleTapStates[THInputActions.Down].mState = THDoubleTapState.AwaitFirstTap;
			}
			foreach (KeyValuePair<THInputActions, THDoubleTapTracker> keyValuePair in this.mDoubleTapStates)
            {
				THDoubleTapTracker tracker = keyValuePair.Value;
				// mLastState takes the state as it stands after the diagonal resets above.
				tracker.mLastState = tracker.mState;
				if (this.AllActionsDown(keyValuePair.Key))
                {
					// While held, AwaitFirstTap starts FirstTap, and a first press held for 10
					// frames becomes HeldTooLong. A press arriving during Release becomes
					// SecondTap; every other state just keeps counting.
					switch (tracker.mState)
					{
						case THDoubleTapState.AwaitFirstTap:
							tracker.mState = THDoubleTapState.FirstTap;
							tracker.mFrames = elapsedFrames;
							break;
						case THDoubleTapState.FirstTap:
							tracker.mFrames += elapsedFrames;
							if (tracker.mFrames >= 10f)
							{
								tracker.mState = THDoubleTapState.HeldTooLong;
							}
							break;
						case THDoubleTapState.Release:
							tracker.mState = THDoubleTapState.SecondTap;
							tracker.mFrames = elapsedFrames;
							break;
						default:
							tracker.mFrames += elapsedFrames;
							break;
					}
                }
				else if (this.ActionUp(keyValuePair.Key))
                {
					// Reached only when no bit of the key is down; a diagonal key with one
					// direction down skips both branches and keeps its state. Releasing from
					// FirstTap opens the Release window, which lapses to AwaitFirstTap after 10
					// frames; any other state resets at once. With one frame per update, the
					// second press must arrive within nine updates after the release update.
					switch (tracker.mState)
                    {
						case THDoubleTapState.FirstTap:
							tracker.mState = THDoubleTapState.Release;
							tracker.mFrames = elapsedFrames;
							break;
						case THDoubleTapState.Release:
							tracker.mFrames += elapsedFrames;
							if (tracker.mFrames >= 10f)
							{
								tracker.mState = THDoubleTapState.AwaitFirstTap;
							}
							break;
						default:
							tracker.mState = THDoubleTapState.AwaitFirstTap;
							break;
					}
				}
            }
		}

		/// <summary>
		/// Unlike the double-tap trackers, this uses ActionDown. Any release resets the tracker to
		/// AwaitFirstPress with a zero count.
		/// </summary>
		internal void UpdateRepeatPressState(float elapsedFrames)
		{
			foreach (KeyValuePair<THInputActions, THRepeatPressTracker> keyValuePair in this.mRepeatPressStates)
			{
				THRepeatPressTracker tracker = keyValuePair.Value;
				tracker.mLastState = tracker.mState;
				if (this.ActionDown(keyValuePair.Key))
				{
					// A first press held for 30 accumulated frames moves to RepeatRelease, which
					// becomes RepeatPress on the next held update. From then on, each 6 frames in
					// RepeatPress moves back to RepeatRelease, giving one RepeatPress entry every
					// six updates at one frame each.
					switch (tracker.mState)
					{
						case THRepeatPressState.AwaitFirstPress:
							tracker.mState = THRepeatPressState.FirstPress;
							tracker.mFrames = elapsedFrames;
							break;
						case THRepeatPressState.FirstPress:
							tracker.mFrames += elapsedFrames;
							if (tracker.mFrames >= 30f)
							{
								tracker.mState = THRepeatPressState.RepeatRelease;
							}
							break;
						case THRepeatPressState.RepeatRelease:
							tracker.mState = THRepeatPressState.RepeatPress;
							tracker.mFrames = elapsedFrames;
							break;
						case THRepeatPressState.RepeatPress:
							tracker.mFrames += elapsedFrames;
							if (tracker.mFrames >= 6f)
							{
								tracker.mState = THRepeatPressState.RepeatRelease;
								tracker.mFrames = elapsedFrames;
							}
							break;
						default:
							tracker.mFrames += elapsedFrames;
							break;
					}
				}
				else if (this.ActionUp(keyValuePair.Key))
                {
					tracker.mState = THRepeatPressState.AwaitFirstPress;
					tracker.mFrames = 0f;
                }
			}
		}

		/// <summary>
		/// Checks the mapped button first, then the mapped key, and ORs the action in for either.
		/// If both are down in one frame, the key check runs last and leaves mLastInputDevice at
		/// KEYBOARD.
		/// </summary>
		private void UpdateActionDown(THInputActions action)
		{
			if (this.mActionToButton.ContainsKey(action))
			{
				THButtons button = this.GetButtonFromAction(action);
				this.UpdateButtonDown(button, action);
				// With mLeftAnalogEqualsDPad set, a D-pad mapping also listens to the left stick
				// in the same direction; for example, DPadUp also fires when Left.Y is at least
				// 0.3.
				if (DalviLin.mGame.GetSettingsData().mLeftAnalogEqualsDPad && (button == THButtons.DPadUp || button == THButtons.DPadDown || button == THButtons.DPadRight || button == THButtons.DPadLeft))
				{
					if (button == THButtons.DPadUp)
					{
						this.UpdateButtonDown(THButtons.LeftThumbstickUp, action);
					}
					else if (button == THButtons.DPadDown)
					{
						this.UpdateButtonDown(THButtons.LeftThumbstickDown, action);
					}
					else if (button == THButtons.DPadRight)
					{
						this.UpdateButtonDown(THButtons.LeftThumbstickRight, action);
					}
					else if (button == THButtons.DPadLeft)
					{
						this.UpdateButtonDown(THButtons.LeftThumbstickLeft, action);
					}
				}
			}
			if (this.mActionToKey.ContainsKey(action))
			{
				Keys key = this.GetKeyFromAction(action);
				this.UpdateKeyDown(key, action);
			}
		}

		/// <summary>
		/// Stick directions compare one axis against ±0.3 and ignore the other, so a stick at (0.4,
		/// 0.4) sets both the Up and the Right mapping. Every other button is cast to Buttons,
		/// which relies on the two enums sharing values for the same button.
		/// </summary>
		private void UpdateButtonDown(THButtons button, THInputActions action)
		{
			switch (button)
            {
				case THButtons.LeftThumbstickUp:
					if (this.mGamePadState.ThumbSticks.Left.Y >= 0.3f)
                    {
						this.mCurrentDown |= action;
						THInput.mLastInputDevice = THInputDeviceType.GAMEPAD;
						return;
                    }
					return;
				case THButtons.LeftThumbstickDown:
					if (this.mGamePadState.ThumbSticks.Left.Y <= -0.3f)
                    {
						this.mCurrentDown |= action;
						THInput.mLastInputDevice = THInputDeviceType.GAMEPAD;
						return;
					}
					return;
				case THButtons.LeftThumbstickLeft:
					if (this.mGamePadState.ThumbSticks.Left.X <= -0.3f)
                    {
						this.mCurrentDown |= action;
						THInput.mLastInputDevice = THInputDeviceType.GAMEPAD;
						return;
					}
					return;
				case THButtons.LeftThumbstickRight:
					if (this.mGamePadState.ThumbSticks.Left.X >= 0.3f)
                    {
						this.mCurrentDown |= action;
						THInput.mLastInputDevice = THInputDeviceType.GAMEPAD;
						return;
					}
					return;
				case THButtons.RightThumbstickUp:
					if (this.mGamePadState.ThumbSticks.Right.Y >= 0.3f)
                    {
						this.mCurrentDown |= action;
						THInput.mLastInputDevice = THInputDeviceType.GAMEPAD;
						return;
					}
					return;
				case THButtons.RightThumbstickDown:
					if (this.mGamePadState.ThumbSticks.Right.Y <= -0.3f)
                    {
						this.mCurrentDown |= action;
						THInput.mLastInputDevice = THInputDeviceType.GAMEPAD;
						return;
					}
					return;
				case THButtons.RightThumbstickLeft:
					if (this.mGamePadState.ThumbSticks.Right.X <= -0.3f)
                    {
						this.mCurrentDown |= action;
						THInput.mLastInputDevice = THInputDeviceType.GAMEPAD;
						return;
					}
					return;
				case THButtons.RightThumbstickRight:
					if (this.mGamePadState.ThumbSticks.Right.X >= 0.3f)
                    {
						this.mCurrentDown |= action;
						THInput.mLastInputDevice = THInputDeviceType.GAMEPAD;
						return;
					}
					return;
				default:
					if (this.mGamePadState.IsButtonDown((Buttons)button))
                    {
						this.mCurrentDown |= action;
						THInput.mLastInputDevice = THInputDeviceType.GAMEPAD;
						return;
					}
					return;
            }
		}

		private void UpdateKeyDown(Keys key, THInputActions action)
		{
			if (this.mKeyboardState.IsKeyDown(key))
            {
				this.mCurrentDown |= action;
				THInput.mLastInputDevice = THInputDeviceType.KEYBOARD;
			}
		}

		/// <summary>
		/// Zeroes vectors of length 0.3 or less and rescales the rest so the live range starts at
		/// 0, keeping the direction. For example, length 0.65 becomes (0.65 - 0.3) / 0.7 = 0.5, and
		/// length 1 stays 1.
		/// </summary>
		private Vector2 ExcludeCircularDeadZone(Vector2 value)
		{
			float length = value.Length();
			if (length <= 0.3f)
			{
				return Vector2.Zero;
			}
			Vector2 direction = value / length;
			float liveRange = 0.7f;
			float scaledLength = (length - 0.3f) / liveRange;
			return direction * scaledLength;
		}

		/// <summary>
		/// Gives a value from 0 to 1 for one action. Stick directions pass through the circular
		/// dead zone and return the matching component's magnitude, and triggers return their raw
		/// value. Anything else, or a stick inside the dead zone or pointing the other way, falls
		/// back to 1 or 0 from the digital mask. That fallback is why a mapped key still yields 1
		/// while the stick rests.
		/// </summary>
		public float GetAnalogValue(THInputActions action)
		{
			THButtons button = this.GetButtonFromAction(action);
			// The same D-pad to left-stick substitution as in UpdateActionDown. The analog value
			// comes from the stick, and the D-pad itself contributes only through the digital
			// fallback.
			if (DalviLin.mGame.GetSettingsData().mLeftAnalogEqualsDPad && (button == THButtons.DPadUp || button == THButtons.DPadDown || button == THButtons.DPadRight || button == THButtons.DPadLeft))
            {
				if (button == THButtons.DPadUp)
                {
					button = THButtons.LeftThumbstickUp;
				}
				else if (button == THButtons.DPadDown)
                {
					button = THButtons.LeftThumbstickDown;
				}
				else if (button == THButtons.DPadRight)
                {
					button = THButtons.LeftThumbstickRight;
				}
				else if (button == THButtons.DPadLeft)
                {
					button = THButtons.LeftThumbstickLeft;
				}
			}
			switch (button)
            {
				case THButtons.LeftThumbstickUp:
					{
						Vector2 stick = this.ExcludeCircularDeadZone(this.mGamePadState.ThumbSticks.Left);
						if (stick.Y > 0f)
                        {
							return stick.Y;
						}
						break;
					}
				case THButtons.LeftThumbstickDown:
					{
						Vector2 stick = this.ExcludeCircularDeadZone(this.mGamePadState.ThumbSticks.Left);
						if (stick.Y < 0f)
                        {
							return Math.Abs(stick.Y);
						}
						break;
					}
				case THButtons.LeftThumbstickRight:
					{
						Vector2 stick = this.ExcludeCircularDeadZone(this.mGamePadState.ThumbSticks.Left);
						if (stick.X > 0f)
                        {
							return stick.X;
						}
						break;
					}
				case THButtons.LeftThumbstickLeft:
					{
						Vector2 stick = this.ExcludeCircularDeadZone(this.mGamePadState.ThumbSticks.Left);
						if (stick.X < 0f)
                        {
							return Math.Abs(stick.X);
						}
						break;
					}
				case THButtons.RightThumbstickUp:
					{
						Vector2 stick = this.ExcludeCircularDeadZone(this.mGamePadState.ThumbSticks.Right);
						if (stick.Y > 0f)
                        {
							return stick.Y;
						}
						break;
					}
				case THButtons.RightThumbstickDown:
					{
						Vector2 stick = this.ExcludeCircularDeadZone(this.mGamePadState.ThumbSticks.Right);
						if (stick.Y < 0f)
                        {
							return Math.Abs(stick.Y);
						}
						break;
					}
				case THButtons.RightThumbstickRight:
					{
						Vector2 stick = this.ExcludeCircularDeadZone(this.mGamePadState.ThumbSticks.Right);
						if (stick.X > 0f)
                        {
							return stick.X;
						}
						break;
					}
				case THButtons.RightThumbstickLeft:
					{
						Vector2 stick = this.ExcludeCircularDeadZone(this.mGamePadState.ThumbSticks.Right);
						if (stick.X < 0f)
                        {
							return Math.Abs(stick.X);
						}
						break;
					}
				case THButtons.RightTrigger:
					return this.mGamePadState.Triggers.Right;
				case THButtons.LeftTrigger:
					return this.mGamePadState.Triggers.Left;
            }
			if (this.ActionDown(action))
            {
				return 1f;
            }
			return 0f;
		}

		/// <summary>
		/// x is Right minus Left and y is Down minus Up, so y grows downward. Below a length of 0.2
		/// it reports amount 0 and a unit vector along +x. Otherwise the direction is normalised
		/// and amount keeps the raw length, which can exceed 1: Right and Down both at 1 give
		/// amount ≈1.414 and direction ≈(0.707, 0.707).
		/// </summary>
		internal void GetDirectionalAmount(out Vector2 direction, out float amount)
		{
			direction = new Vector2(-this.GetAnalogValue(THInputActions.Left) + this.GetAnalogValue(THInputActions.Right), -this.GetAnalogValue(THInputActions.Up) + this.GetAnalogValue(THInputActions.Down));
			amount = direction.Length();
			if (amount < 0.2f)
            {
				amount = 0f;
				direction = new Vector2(1f, 0f);
				return;
            }
			direction /= amount;
		}

		/// <summary>
		/// Same computation as GetDirectionalAmount, from the four Aim actions.
		/// </summary>
		internal void GetAimingAmount(out Vector2 direction, out float amount)
		{
			direction = new Vector2(-this.GetAnalogValue(THInputActions.AimLeft) + this.GetAnalogValue(THInputActions.AimRight), -this.GetAnalogValue(THInputActions.AimUp) + this.GetAnalogValue(THInputActions.AimDown));
			amount = direction.Length();
			if (amount < 0.2f)
            {
				amount = 0f;
				direction = new Vector2(1f, 0f);
				return;
            }
			direction /= amount;
		}

		/// <summary>
		/// Uses the aim vector unless its length is under 0.2, in which case it uses the movement
		/// vector. The same 0.2 cut then applies to whichever vector was chosen.
		/// </summary>
		internal void GetCombinedDirectionalAmount(out Vector2 direction, out float amount)
		{
			direction = new Vector2(-this.GetAnalogValue(THInputActions.AimLeft) + this.GetAnalogValue(THInputActions.AimRight), -this.GetAnalogValue(THInputActions.AimUp) + this.GetAnalogValue(THInputActions.AimDown));
			amount = direction.Length();
			if (amount < 0.2f)
            {
				direction = new Vector2(-this.GetAnalogValue(THInputActions.Left) + this.GetAnalogValue(THInputActions.Right), -this.GetAnalogValue(THInputActions.Up) + this.GetAnalogValue(THInputActions.Down));
			}
			amount = direction.Length();
			if (amount < 0.2f)
            {
				amount = 0f;
				direction = new Vector2(1f, 0f);
				return;
            }
			direction /= amount;
		}

		/// <summary>
		/// Decided by the device that last set an action, not by whether a pad is connected.
		/// </summary>
		public static bool UsingGamepad()
		{
			return THInput.mLastInputDevice == THInputDeviceType.GAMEPAD;
		}

		public static bool GamePadConnected()
		{
			return THInput.mGamePadConnected;
		}

		/// <summary>
		/// When the player is not locked, this reports true even with no pad attached.
		/// </summary>
		public bool IsPlayerGamepadConnected()
		{
			if (!THInput.IsPlayerLocked)
			{
				return true;
			}
			return this.mGamePadState.IsConnected;
		}

		/// <summary>
		/// When locked, it reads only the fixed slot. When unlocked, it polls all four slots and
		/// takes any pad with a button or stick direction down, moving mGamePadIndex to it. The
		/// loop does not stop at the first match, so the highest active slot wins within one frame.
		/// With no activity, the first read of the current slot is returned. Activity means the
		/// button set or the eight stick-direction flags only.
		/// </summary>
		public static GamePadState GetGamePadState()
		{
			GamePadState state = GamePad.GetState(THInput.mGamePadIndex, GamePadDeadZone.Circular);
			
			if (THInput.IsPlayerLocked)
			{
				return state;
			}

			for (PlayerIndex playerIndex = PlayerIndex.One; playerIndex <= PlayerIndex.Four; playerIndex++)
			{
				GamePadState padState = GamePad.GetState(playerIndex, GamePadDeadZone.Circular);
				if (padState.Buttons != THInput.NullButtons
					|| padState.IsButtonDown(Buttons.LeftThumbstickDown)
					|| padState.IsButtonDown(Buttons.LeftThumbstickLeft)
					|| padState.IsButtonDown(Buttons.LeftThumbstickRight)
					|| padState.IsButtonDown(Buttons.LeftThumbstickUp)
					|| padState.IsButtonDown(Buttons.RightThumbstickDown)
					|| padState.IsButtonDown(Buttons.RightThumbstickLeft)
					|| padState.IsButtonDown(Buttons.RightThumbstickRight)
					|| padState.IsButtonDown(Buttons.RightThumbstickUp))
                {
					if (THInput.mGamePadIndex != playerIndex)
                    {
						// Logs only when the slot actually changes.
						THDebug.Print(THLogPriority.INFO, "Gamepad player index set to " + playerIndex);
                    }
					THInput.mGamePadIndex = playerIndex;
					state = padState;
				}
			}
			return state;
		}

		/// <summary>
		/// Call once per frame before any query. elapsedFrames scales the drill ramps and the
		/// repeat-press timers.
		/// </summary>
		internal void Update(float elapsedFrames)
		{
			this.mKeyboardState = Keyboard.GetState();
			this.mGamePadState = THInput.GetGamePadState();
			// The static flag changes only here, once per transition, so each log line prints once
			// per connect or disconnect.
			if (THInput.mGamePadConnected != this.mGamePadState.IsConnected)
			{
				THInput.mGamePadConnected = this.mGamePadState.IsConnected;
				if (THInput.mGamePadConnected)
				{
					THDebug.Print(THLogPriority.INFO, "Gamepad connected; current index: " + THInput.mGamePadIndex);
				}
				else
				{
					THDebug.Print(THLogPriority.INFO, "Gamepad disconnected.");
				}
			}
			this.mTouchState = TouchPanel.GetState();
			// Alt+Enter returns before the rest of the per-frame update: only the last-frame copy is
			// made, and ToggleFullScreen is ORed onto the existing mCurrentDown, so holding the keys
			// toggles once.
			if (this.mKeyboardState.IsKeyDown(Keys.LeftAlt) || this.mKeyboardState.IsKeyDown(Keys.RightAlt))
			{
				if (this.mKeyboardState.IsKeyDown(Keys.Enter))
				{
					THInput.mLastInputDevice = THInputDeviceType.KEYBOARD;
					this.mLastDown = this.mCurrentDown;
					this.mCurrentDown |= THInputActions.ToggleFullScreen;
					return;
				}
			}
			// Shifting current to last before polling is what makes ActionDepressed and
			// ActionReleased work. The polling order below decides which device mLastInputDevice
			// ends on.
			if (!this.mPaused)
			{
				this.mLastDown = this.mCurrentDown;
				this.mCurrentDown = THInputActions.NONE;
				this.mTouchButtonsDown = (THButtons)0;
				// Actions not in this list are never set by device polling.
				this.UpdateActionDown(THInputActions.Up);
				this.UpdateActionDown(THInputActions.Down);
				this.UpdateActionDown(THInputActions.Left);
				this.UpdateActionDown(THInputActions.Right);
				this.UpdateActionDown(THInputActions.Jump);
				this.UpdateActionDown(THInputActions.Item1);
				this.UpdateActionDown(THInputActions.Item2);
				this.UpdateActionDown(THInputActions.Item3);
				this.UpdateActionDown(THInputActions.Item4);
				this.UpdateActionDown(THInputActions.Item5);
				this.UpdateActionDown(THInputActions.Menu);
				this.UpdateActionDown(THInputActions.Map);
				this.UpdateActionDown(THInputActions.LockPosition);
				this.UpdateActionDown(THInputActions.ItemSelect);
				this.UpdateActionDown(THInputActions.InventoryLeft);
				this.UpdateActionDown(THInputActions.InventoryRight);
				this.UpdateActionDown(THInputActions.AimUp);
				this.UpdateActionDown(THInputActions.AimDown);
				this.UpdateActionDown(THInputActions.AimLeft);
				this.UpdateActionDown(THInputActions.AimRight);
				this.UpdateActionDown(THInputActions.UseSelected);
				this.UpdateActionDown(THInputActions.ItemQuickSelect1);
				this.UpdateActionDown(THInputActions.ItemQuickSelect2);
				this.UpdateActionDown(THInputActions.ItemQuickSelect3);
				this.UpdateActionDown(THInputActions.ItemQuickSelect4);
				this.UpdateActionDown(THInputActions.ItemQuickSelect5);
				this.UpdateActionDown(THInputActions.ItemQuickSelect6);
				this.UpdateActionDown(THInputActions.ItemQuickSelect7);
				this.UpdateActionDown(THInputActions.ItemQuickSelect8);
				this.UpdateActionDown(THInputActions.ItemQuickSelect9);
				this.UpdateActionDown(THInputActions.ItemQuickSelect10);
				this.UpdateActionDown(THInputActions.OK);
				this.UpdateActionDown(THInputActions.Cancel);
				this.UpdateActionDown(THInputActions.MapLeft);
				this.UpdateActionDown(THInputActions.MapRight);
				this.UpdateActionDown(THInputActions.Zoom);
				// Item5 on a trigger uses the trigger directly: subtract 0.125, clamp at 0, then
				// scale by 1.1428572. A trigger at 0.5 gives 0.375 × 1.1428572 ≈ 0.43, and a
				// trigger at 1 gives 1.
				if (this.GetButtonFromAction(THInputActions.Item5) == THButtons.RightTrigger)
				{
					this.mDrillPress = this.mGamePadState.Triggers.Right;
					this.mDrillPress -= 0.125f;
					if (this.mDrillPress < 0f)
					{
						this.mDrillPress = 0f;
					}
					this.mDrillPress *= 1.1428572f;
				}
				else if (this.GetButtonFromAction(THInputActions.Item5) == THButtons.LeftTrigger)
				{
					this.mDrillPress = this.mGamePadState.Triggers.Left;
					this.mDrillPress -= 0.125f;
					if (this.mDrillPress < 0f)
					{
						this.mDrillPress = 0f;
					}
					this.mDrillPress *= 1.1428572f;
				}
				else
				{
					// Item5 on any other button ramps instead: +0.2 per frame held reaches 1 in 5
					// frames, and −0.1 per frame released falls from 1 to 0 in 10 frames.
					if (this.ActionDown(THInputActions.Item5))
					{
						this.mDrillPress += elapsedFrames * 0.2f;
					}
					else if (this.mDrillPress > 0.0)
					{
						this.mDrillPress -= elapsedFrames * 0.1f;
					}
					this.mDrillPress = MathHelper.Clamp(this.mDrillPress, 0f, 1f);
				}
				// The keyboard ramp runs on every unpaused frame, whichever branch ran above.
				Keys key = this.GetKeyFromAction(THInputActions.Item5);
				if (this.mKeyboardState.IsKeyDown(key))
				{
					this.mKeyboardDrillPress += elapsedFrames * 0.2f;
				}
				else if (this.mKeyboardDrillPress > 0.0)
				{
					this.mKeyboardDrillPress -= elapsedFrames * 0.1f;
				}
				this.mKeyboardDrillPress = MathHelper.Clamp(this.mKeyboardDrillPress, 0f, 1f);
				// Taking the larger value lets either device drive the drill. In the trigger
				// branch, mDrillPress is recomputed each frame, so only the keyboard ramp carries
				// over between frames.
				this.mDrillPress = Math.Max(this.mKeyboardDrillPress, this.mDrillPress);
				// Repeat trackers advance here. Double-tap trackers do not, since Update never
				// calls UpdateDoubleTapState.
				this.UpdateRepeatPressState(elapsedFrames);
			}
		}
	}
}
