/*
 * Defines the user settings persisted as XML: scalar options, best and last times, the button and
 * key bindings, and acquired item names. The copy constructor duplicates every field into new
 * lists, so the copy's lists can change without touching the original's. InitializeButtonMappings
 * and InitializeKeyMappings replace a list with the full default bindings. Initialize instead
 * repairs a loaded list by appending defaults for action groups that have no binding, and fills
 * the effective times from the raw frame counts. The defaults Initialize appends match the tail
 * entries of the default lists, so repaired and fresh lists agree for those actions.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.Xml.Serialization;


namespace WelveRex
{
	public class THButtonMapping
	{
		public THInputActions mAction;
		public THButtons mButton;

		/// <summary>
		/// XmlSerializer uses this parameterless constructor to create instances while reading, so
		/// removing it breaks deserialization of the mapping lists.
		/// </summary>
		public THButtonMapping()
		{
		}

		public THButtonMapping(THButtons button, THInputActions action)
		{
			mButton = button;
			mAction = action;
		}
	}

	public class THKeyMapping
	{
		public THInputActions mAction;
		public Keys mKey;

		/// <summary>
		/// Same parameterless-constructor requirement as THButtonMapping, for reading the key
		/// mapping list.
		/// </summary>
		public THKeyMapping()
		{
		}

		public THKeyMapping(Keys Key, THInputActions action)
		{
			mKey = Key;
			mAction = action;
		}
	}

	public class THSettingsData
	{
		#region Type Declarations

		public enum THItemSelectUIStyle
		{
			RING,
		}

		#endregion

		public const string FILENAME = "Settings.xml";
		public const float FLICKER_REDUCTION_AMOUNT = .2f;

		public const int MAX_VOLUME = 10;

		public int mGraphicsDetail = 9;
		public THControllerIconStyle mIconStyle;
		public THDifficultySetting mSpeedRunDifficulty;
		public bool mShowSpeedRunCheckpoints = true;
		public bool mVSync = true;
		public bool mLeftAnalogEqualsDPad = true;
		public bool mFullscreen;
		public int mWindowScale = 2;
		/// <summary>
		/// Both volumes default to MAX_VOLUME - 2, which is 8 out of 10.
		/// </summary>
		public int mSFXVolume = MAX_VOLUME - 2;
		public int mMusicVolume = MAX_VOLUME - 2;
		public long mBestTimeFrames;
		public long mLastTimeFrames;
		public double mBestEffectiveTimeFrames;
		public double mLastEffectiveTimeFrames;
		public bool mLanguageSet;
		public THLanguageOption mLanguage;
		public THItemSelectUIStyle mItemSelectUI = THItemSelectUIStyle.RING;
		public bool mFlickerReduction;
		public float mPlatformContrast;
		public float mEnemyDamageMultiplier = 1;
		public float mPlayerDamageMultiplier = 1;
		public float mGameSpeedMultiplier = 1;


		/// <summary>
		/// Each mapping is written as a repeated ButtonMapping element directly inside the settings
		/// element, with no wrapper element.
		/// </summary>
		[XmlElement("ButtonMapping")]
		public List<THButtonMapping> mButtonMappings = new List<THButtonMapping>();

		[XmlElement("KeyMapping")]
		public List<THKeyMapping> mKeyMappings = new List<THKeyMapping>();

		[XmlElement("Item")]
		public List<string> mItems = new List<string>();

		/// <summary>
		/// The field initializers supply the defaults, and XmlSerializer keeps them for any element
		/// missing from the file.
		/// </summary>
		public THSettingsData()
		{
		}

		/// <summary>
		/// The lists are copied into new List instances, but the mapping objects inside are shared
		/// references, so changing a mapping's mButton in the copy also changes the original. Any
		/// field added to the class must be copied here as well. The three lists of other must be
		/// non-null, because the List constructor throws on null.
		/// </summary>
		public THSettingsData(THSettingsData other)
		{
			mButtonMappings = new List<THButtonMapping>(other.mButtonMappings);
			mKeyMappings = new List<THKeyMapping>(other.mKeyMappings);
			mItems = new List<string>(other.mItems);
			mSpeedRunDifficulty = other.mSpeedRunDifficulty;
			mIconStyle = other.mIconStyle;
			mShowSpeedRunCheckpoints = other.mShowSpeedRunCheckpoints;
			mGraphicsDetail = other.mGraphicsDetail;
			mVSync = other.mVSync;
			mLeftAnalogEqualsDPad = other.mLeftAnalogEqualsDPad;
			mFullscreen = other.mFullscreen;
			mWindowScale = other.mWindowScale;
			mSFXVolume = other.mSFXVolume;
			mMusicVolume = other.mMusicVolume;
			mBestTimeFrames = other.mBestTimeFrames;
			mLastTimeFrames = other.mLastTimeFrames;
			mBestEffectiveTimeFrames = other.mBestEffectiveTimeFrames;
			mLastEffectiveTimeFrames = other.mLastEffectiveTimeFrames;
			mLanguage = other.mLanguage;
			mLanguageSet = other.mLanguageSet;
			mItemSelectUI = other.mItemSelectUI;
			mFlickerReduction = other.mFlickerReduction;
			mPlatformContrast = other.mPlatformContrast;
			mPlayerDamageMultiplier = other.mPlayerDamageMultiplier;
			mEnemyDamageMultiplier = other.mEnemyDamageMultiplier;
			mGameSpeedMultiplier = other.mGameSpeedMultiplier;
		}

		internal void Initialize()
		{
			THDebug.Print(THLogPriority.INFO, "Initializing Settings Data.");

			// A zero effective time falls back to the raw frame count. For example,
			// mBestTimeFrames 54000 with mBestEffectiveTimeFrames 0 becomes 54000.0, while a
			// nonzero effective time is kept.
			if (mBestEffectiveTimeFrames == 0)
			{
				mBestEffectiveTimeFrames = mBestTimeFrames;
			}

			if (mLastEffectiveTimeFrames == 0)
			{
				mLastEffectiveTimeFrames = mLastTimeFrames;
			}

			// Make sure map is bound
			if (mKeyMappings != null && mKeyMappings.Count > 0)
			{
				// Only a non-empty list gets this far; a null or empty list is left as it is. The
				// four menu actions count as one group: binding any one of them sets mapBound. So
				// a list holding only OK gets no Cancel, MapLeft or MapRight added, and all four
				// defaults are appended only when none of them is bound.
				bool mapBound = false;
				bool zoomBound = false;

				foreach (THKeyMapping keyMapping in mKeyMappings)
				{
					if (keyMapping.mAction == THInputActions.OK ||
						 keyMapping.mAction == THInputActions.Cancel ||
						 keyMapping.mAction == THInputActions.MapLeft ||
						 keyMapping.mAction == THInputActions.MapRight)
					{
						mapBound = true;
					}

					if (keyMapping.mAction == THInputActions.Zoom)
					{
						zoomBound = true;
					}
				}

				if (!mapBound)
				{
					// An action may share an input with another action. Space is also the default
					// Jump key, and the list keeps both entries.
					mKeyMappings.Add(new THKeyMapping(Keys.Space, THInputActions.OK));
					mKeyMappings.Add(new THKeyMapping(Keys.Escape, THInputActions.Cancel));
					mKeyMappings.Add(new THKeyMapping(Keys.Home, THInputActions.MapLeft));
					mKeyMappings.Add(new THKeyMapping(Keys.End, THInputActions.MapRight));
				}

				if (!zoomBound)
				{
					mKeyMappings.Add(new THKeyMapping(Keys.Z, THInputActions.Zoom));
				}
			}

			// Buttons get the same repair, plus a third group. InventoryLeft and InventoryRight
			// count together, so both shoulder defaults are added only when neither is bound.
			if (mButtonMappings != null && mButtonMappings.Count > 0)
			{
				bool inventoryBound = false;
				bool mapBound = false;
				bool zoomBound = false;

				foreach(THButtonMapping buttonMapping in mButtonMappings)
				{
					if (buttonMapping.mAction == THInputActions.InventoryLeft ||
						 buttonMapping.mAction == THInputActions.InventoryRight)
					{
						inventoryBound = true;
					}

					if (buttonMapping.mAction == THInputActions.OK ||
						 buttonMapping.mAction == THInputActions.Cancel ||
						 buttonMapping.mAction == THInputActions.MapLeft ||
						 buttonMapping.mAction == THInputActions.MapRight)
					{
						mapBound = true;
					}

					if (buttonMapping.mAction == THInputActions.Zoom)
					{
						zoomBound = true;
					}
				}

				if (!inventoryBound)
				{
					mButtonMappings.Add(new THButtonMapping(THButtons.LeftShoulder, THInputActions.InventoryLeft));
					mButtonMappings.Add(new THButtonMapping(THButtons.RightShoulder, THInputActions.InventoryRight));
				}

				if (!mapBound)
				{
					mButtonMappings.Add(new THButtonMapping(THButtons.A, THInputActions.OK));
					mButtonMappings.Add(new THButtonMapping(THButtons.B, THInputActions.Cancel));
					mButtonMappings.Add(new THButtonMapping(THButtons.LeftTrigger, THInputActions.MapLeft));
					mButtonMappings.Add(new THButtonMapping(THButtons.RightTrigger, THInputActions.MapRight));
				}

				if (!zoomBound)
				{
					mButtonMappings.Add(new THButtonMapping(THButtons.RightStick, THInputActions.Zoom));
				}
			}
		}

		internal void InitializeButtonMappings()
		{
			// Assigns a new list, which discards every existing binding, including any the player
			// changed.
			mButtonMappings = new List<THButtonMapping>();

			mButtonMappings.Add(new THButtonMapping(THButtons.DPadUp, THInputActions.Up));
			mButtonMappings.Add(new THButtonMapping(THButtons.DPadDown, THInputActions.Down));
			mButtonMappings.Add(new THButtonMapping(THButtons.DPadLeft, THInputActions.Left));
			mButtonMappings.Add(new THButtonMapping(THButtons.DPadRight, THInputActions.Right));
			mButtonMappings.Add(new THButtonMapping(THButtons.A, THInputActions.Jump));
			mButtonMappings.Add(new THButtonMapping(THButtons.B, THInputActions.Item3));
			mButtonMappings.Add(new THButtonMapping(THButtons.X, THInputActions.Item1));
			mButtonMappings.Add(new THButtonMapping(THButtons.Y, THInputActions.Item2));
			mButtonMappings.Add(new THButtonMapping(THButtons.Start, THInputActions.Menu));
			mButtonMappings.Add(new THButtonMapping(THButtons.Back, THInputActions.Map));
			// One button can drive several actions. LeftShoulder is bound to both LockPosition and
			// InventoryLeft, RightShoulder to ItemSelect and InventoryRight, and A to Jump and OK.
			mButtonMappings.Add(new THButtonMapping(THButtons.LeftShoulder, THInputActions.LockPosition));
			mButtonMappings.Add(new THButtonMapping(THButtons.LeftTrigger, THInputActions.Item4));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightShoulder, THInputActions.ItemSelect));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightTrigger, THInputActions.Item5));
			mButtonMappings.Add(new THButtonMapping(THButtons.LeftShoulder, THInputActions.InventoryLeft));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightShoulder, THInputActions.InventoryRight));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightThumbstickUp, THInputActions.AimUp));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightThumbstickDown, THInputActions.AimDown));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightThumbstickLeft, THInputActions.AimLeft));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightThumbstickRight, THInputActions.AimRight));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightStick, THInputActions.UseSelected));
			// These last five entries are the same defaults Initialize appends for an unbound menu
			// or zoom group, so fresh and repaired lists agree.
			mButtonMappings.Add(new THButtonMapping(THButtons.A, THInputActions.OK));
			mButtonMappings.Add(new THButtonMapping(THButtons.B, THInputActions.Cancel));
			mButtonMappings.Add(new THButtonMapping(THButtons.LeftTrigger, THInputActions.MapLeft));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightTrigger, THInputActions.MapRight));
			mButtonMappings.Add(new THButtonMapping(THButtons.RightStick, THInputActions.Zoom));
		}

		internal void InitializeKeyMappings()
		{
			mKeyMappings = new List<THKeyMapping>();

			mKeyMappings.Add(new THKeyMapping(Keys.Up, THInputActions.Up));
			mKeyMappings.Add(new THKeyMapping(Keys.Down, THInputActions.Down));
			mKeyMappings.Add(new THKeyMapping(Keys.Left, THInputActions.Left));
			mKeyMappings.Add(new THKeyMapping(Keys.Right, THInputActions.Right));
			mKeyMappings.Add(new THKeyMapping(Keys.Space, THInputActions.Jump));
			mKeyMappings.Add(new THKeyMapping(Keys.D, THInputActions.Item3));
			mKeyMappings.Add(new THKeyMapping(Keys.F, THInputActions.Item1));
			mKeyMappings.Add(new THKeyMapping(Keys.S, THInputActions.Item2));
			mKeyMappings.Add(new THKeyMapping(Keys.Enter, THInputActions.Menu));
			mKeyMappings.Add(new THKeyMapping(Keys.Tab, THInputActions.Map));
			mKeyMappings.Add(new THKeyMapping(Keys.A, THInputActions.LockPosition));
			mKeyMappings.Add(new THKeyMapping(Keys.E, THInputActions.Item4));
			mKeyMappings.Add(new THKeyMapping(Keys.R, THInputActions.ItemSelect));
			mKeyMappings.Add(new THKeyMapping(Keys.Q, THInputActions.Item5));
			mKeyMappings.Add(new THKeyMapping(Keys.T, THInputActions.UseSelected));
			mKeyMappings.Add(new THKeyMapping(Keys.PageUp, THInputActions.InventoryLeft));
			mKeyMappings.Add(new THKeyMapping(Keys.PageDown, THInputActions.InventoryRight));
			// The number keys follow keyboard row order: D1 to D9 select slots 1 to 9, and D0
			// selects slot 10.
			mKeyMappings.Add(new THKeyMapping(Keys.D1, THInputActions.ItemQuickSelect1));
			mKeyMappings.Add(new THKeyMapping(Keys.D2, THInputActions.ItemQuickSelect2));
			mKeyMappings.Add(new THKeyMapping(Keys.D3, THInputActions.ItemQuickSelect3));
			mKeyMappings.Add(new THKeyMapping(Keys.D4, THInputActions.ItemQuickSelect4));
			mKeyMappings.Add(new THKeyMapping(Keys.D5, THInputActions.ItemQuickSelect5));
			mKeyMappings.Add(new THKeyMapping(Keys.D6, THInputActions.ItemQuickSelect6));
			mKeyMappings.Add(new THKeyMapping(Keys.D7, THInputActions.ItemQuickSelect7));
			mKeyMappings.Add(new THKeyMapping(Keys.D8, THInputActions.ItemQuickSelect8));
			mKeyMappings.Add(new THKeyMapping(Keys.D9, THInputActions.ItemQuickSelect9));
			mKeyMappings.Add(new THKeyMapping(Keys.D0, THInputActions.ItemQuickSelect10));

			// These are the same five defaults Initialize adds for keys, so a fresh list already
			// passes its bound checks.
			mKeyMappings.Add(new THKeyMapping(Keys.Space, THInputActions.OK));
			mKeyMappings.Add(new THKeyMapping(Keys.Escape, THInputActions.Cancel));
			mKeyMappings.Add(new THKeyMapping(Keys.Home, THInputActions.MapLeft));
			mKeyMappings.Add(new THKeyMapping(Keys.End, THInputActions.MapRight));
			mKeyMappings.Add(new THKeyMapping(Keys.Z, THInputActions.Zoom));
		}

		/// <summary>
		/// Consumable items are never recorded, and a name already present is not added again. So
		/// mItems keeps each non-consumable name once, in order of first acquisition.
		/// </summary>
		internal void AcquireItem(THItemRecord item)
		{
			if (!item.mConsumable)
			{
				if (!mItems.Contains(item.mName))
				{
					mItems.Add(item.mName);
				}
			}
		}

		/// <summary>
		/// This is an exact, case-sensitive match on the stored name. An item that AcquireItem sees
		/// as consumable reports false unless the name was already in the list.
		/// </summary>
		public bool IsAcquired(string name)
		{
			return (mItems.Contains(name));
		}
	}
}
