/*
 * A lever NPC whose on/off state lives in a THSwitchSaveData record in the current save, keyed by
 * the map's "ID" property. The state changes through the Item1 button prompt, through OPEN, CLOSE
 * and TOGGLE hacks, and under an INTERVAL status hack that flips it on every third timed beat.
 * Every change goes through SetOnOff, which writes the record to the save, plays the matching
 * animation and passes the switch name to the current room.
 */
namespace WelveRex
{
	using System;
	using System.Xml.Serialization;

	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;

	/// <summary>
	/// One record per switch, stored in the save through XmlSerializer attributes.
	/// </summary>
	public class THSwitchSaveData
	{
		[XmlAttribute("mName")]
		public string mName;

		[XmlAttribute("mOnOff")]
		public bool mOnOff;
	}

	[THFactory(typeof(THSwitch))]
	class THSwitch : THNPC
	{
		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THSwitch", new THNPCCreationDelegate(Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THSwitch(content, npcData, mapObject, position);
		}

		public THSwitch(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position)
			: base(content, npcData, position, mapObject)
		{

			mName = mapObject.GetProperty("ID");

			// An existing save record wins over the map's "StartingState".
			mSaveData = DalviLin.mGame.GetCurrentSave().GetSwitchData(mName);

			if (mSaveData == null)
			{
				mSaveData = new THSwitchSaveData();
				mSaveData.mName = mName;

				var startingState = mapObject.GetProperty("StartingState");
				// "ON" in any case starts the switch on, any other non-empty value starts it off,
				// and a missing value leaves the default false.
				if (!string.IsNullOrEmpty(startingState))
				{
					if (startingState.ToUpperInvariant() == "ON")
					{
						mSaveData.mOnOff = true;
					}
					else
					{
						mSaveData.mOnOff = false;
					}
				}
			}

			// In the "MeridianPortal" room the switch is forced off on creation, whatever the save
			// holds, and the SetOnOff below writes that back.
			if (DalviLin.GetGameplay().GetCurrentRoom().GetName() == "MeridianPortal")
			{
				mSaveData.mOnOff = false;
			}

			// This also stores the record in the save, so a switch without one gets a record here.
			SetOnOff(mSaveData.mOnOff);

			mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_IN_FRONT_OF_HERO;
            string hackOnly = mapObject.GetProperty("HackOnly");
            // "HackOnly" set to true hides the button prompt, so only hacks can change the switch.
            if (!string.IsNullOrEmpty(hackOnly) && hackOnly.ToUpperInvariant() == "TRUE")
            {
                mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;
            }
        }

		internal void SetEnabled(bool onoff)
		{
			mEnabled = onoff;
		}

		public override void OnRoomActivate()
		{
			base.OnRoomActivate();
			// Reapplying the state on activation saves it again and notifies the room.
			SetOnOff(mSaveData.mOnOff);
		}

		internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
		{
			text = null;
			action = THInputActions.Item1;
			positioningType = THButtonPromptPositioningType.ABOVE_OBJECT;
			offset = Vector2.Zero;
		}

		private void PlaySound()
		{
			GetAdditionalSound("PowerLever").Play(mPosition);
			if (GetOnOff())
			{
				// The on and off sounds are optional and are skipped when absent.
				if (GetAdditionalSound("PowerOn") != null) GetAdditionalSound("PowerOn").Play(mPosition);
			}
			else if (GetAdditionalSound("PowerOff") != null) GetAdditionalSound("PowerOff").Play(mPosition);
		}

		internal override bool CanApplyHack(THHackEffectType type)
		{
			if (!mEnabled)
			{
				return false;
			}

			// Refuses hacks that would not change anything: OPEN while on, CLOSE while off.
			if (mSaveData.mOnOff && type == THHackEffectType.OPEN)
			{
				return false;
			}
			if (!mSaveData.mOnOff && type == THHackEffectType.CLOSE)
			{
				return false;
			}
			return base.CanApplyHack(type);
		}

		protected override void ApplyInstantHack(THHackEffect hack)
		{
			base.ApplyInstantHack(hack);

			THHackEffectType type = hack.mData.mType;
			switch (type)
			{
				case THHackEffectType.OPEN:
					SetOnOff(true);
					PlaySound();
					break;
				case THHackEffectType.CLOSE:
					SetOnOff(false);
					PlaySound();
					break;
				case THHackEffectType.TOGGLE:
					SetOnOff(!mSaveData.mOnOff);
					PlaySound();
					break;
			}
		}

		internal override THButtonPromptDetectionType GetButtonPromptDetectionType()
		{
			if (!this.mEnabled)
			{
				return THButtonPromptDetectionType.NONE;
			}
			// "OnOnly" hides the prompt once the switch is on, and "OffOnly" does the same once it
			// is off, so a player can set it only one way by hand.
			if (this.mMapObject.GetPropertyAsBool("OnOnly") && this.mSaveData.mOnOff)
			{
				return THButtonPromptDetectionType.NONE;
			}
			if (this.mMapObject.GetPropertyAsBool("OffOnly") && !this.mSaveData.mOnOff)
			{
				return THButtonPromptDetectionType.NONE;
			}
			return base.GetButtonPromptDetectionType();
		}

		internal override bool OnButtonPrompt(THInputActions action)
		{
			if (action == THInputActions.Item1)
			{
				// Same flip and sounds as a TOGGLE hack.
				SetOnOff(!mSaveData.mOnOff);
				GetAdditionalSound("PowerLever").Play(mPosition);
				if (GetOnOff())
				{
					if (GetAdditionalSound("PowerOn") != null) GetAdditionalSound("PowerOn").Play(mPosition);
				}
				else if (GetAdditionalSound("PowerOff") != null) GetAdditionalSound("PowerOff").Play(mPosition);
				return true;
			}
			return false;
		}

		internal void SetOnOff(bool onoff)
		{
			mSaveData.mOnOff = onoff;
			DalviLin.mGame.GetCurrentSave().SaveSwitchData(mSaveData);
			if (onoff)
			{
				mSprite.PlayAnimation(mMapObject.GetProperty("OnAnimation"), true);
			}
			else
			{
				mSprite.PlayAnimation(mMapObject.GetProperty("OffAnimation"), true);
			}
			// The room is told only after the save and animation are updated.
			DalviLin.GetGameplay().GetCurrentRoom().OnSwitchChanged(mName);
		}

		internal override void UpdatePowerState(bool doFade, string switchName)
		{
			// Reacts only to its own name; a null name does nothing here.
			if (switchName == mName)
			{
				if (mSaveData.mOnOff)
				{
					mSprite.PlayAnimation(mMapObject.GetProperty("OnAnimation"), true);
				}
				else
				{
					mSprite.PlayAnimation(mMapObject.GetProperty("OffAnimation"), true);
				}
			}
		}

		internal override string GetName()
		{
			return mName;
		}

		internal bool GetOnOff()
		{
			return mSaveData.mOnOff;
		}

		private const float BEEP_TIME = 60f;
		private const int BEEPS_PER_INTERVAL = 3;
		float mBeepTicks;
		int mBeeps;

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (HasStatusHack(THHackEffectType.INTERVAL))
			{
				// Leftover ticks carry over, e.g. 59 plus 2 frames makes a beat and leaves 1.
				// Beats one and two beep, and the third flips the switch and resets the count, so
				// it flips every 180 frames.
				mBeepTicks += elapsedFrames;
				if (mBeepTicks >= BEEP_TIME)
				{
					mBeeps++;
					if (mBeeps >= BEEPS_PER_INTERVAL)
					{
						SetOnOff(!mSaveData.mOnOff);
						PlaySound();
						mBeeps = 0;
					}
					else
					{
						// The beep plays at the camera's position, not the switch's.
						PlayAdditionalSound("TimerBeep", DalviLin.GetGameplay().GetCamera().GetPosition(), 1f);
					}

					mBeepTicks -= BEEP_TIME;
				}
			}

			base.UpdateInternal(elapsedFrames);
		}

		string mName;
		THSwitchSaveData mSaveData;
		bool mEnabled = true;
	}
}
