/*
 * Runs a player-controlled character on top of THCharacter. Each frame UpdateInternal copies input
 * into the hero's own THInput, ticks cooldowns, and resolves facing, aiming and item choice. It
 * then advances the current hero state and lets the base class move the character. After that it
 * handles ground-NPC mounting, field and surface effects, position safety checks, firing and item
 * updates, in that order. Each mode of behaviour is a THCharacterState registered under a
 * THHeroStates key; SetState runs OnExit on the old state before Init on the new one. Loadouts
 * live in THSaveData: AcquireItem writes them, then each hero rebuilds its inventory.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	internal class THHero : THCharacter
	{
		/// <summary>
		/// Five item slots, index 0 to 4. Slot i fires from the action that
		/// mInput.GetActionFromItemIndex(i) returns. UpdateWeaponInputAndTriggers tries the slots
		/// in index order, so the lowest ready slot wins when several buttons go down together.
		/// </summary>
		protected THWeapon[] mEquippedItems = new THWeapon[5];

		/// <summary>
		/// Chooses which save-data loadout this hero reads, and which variant of a shared item
		/// (ArmTilhar or ArmTilharDrone) the nano-cloud helpers look up.
		/// </summary>
		protected THHeroType mHeroType;

		/// <summary>
		/// Only the active hero opens UI screens, records good positions, plays the low-health beep
		/// and is snapped back when out of bounds. An inactive hero is targetable only when
		/// mTargetableWhenInactive is set.
		/// </summary>
		protected bool mIsActiveHero;
		protected bool mTargetableWhenInactive;

		/// <summary>
		/// Sum of the equipped items' wielder push-back this frame, applied by the hero states.
		/// </summary>
		public Vector2 mPushVector;


		/// <summary>
		/// mAllItems is walked every frame for firing permission, interruption and item updates.
		/// mAllItemsDictionary resolves names coming from quick-select and save data; GetItem
		/// returns null for a name it lacks.
		/// </summary>
		protected THSaveData mSaveData;
		protected List<THWeapon> mAllItems;
		protected Dictionary<string, THWeapon> mAllItemsDictionary;
		protected THHackingTool mHackingTool;
		protected List<THGishru> mGishrus;
		protected THClipOnFlashlight mClipOnFlashlight;
		

		/// <summary>
		/// The NPC the hero stands on. SetGroundNPC keeps the old one and raises mGroundNPCDirty.
		/// UpdateInternal then runs dismount before mount after the base update, so the callbacks
		/// fire once per change, after that frame's movement.
		/// </summary>
		protected THNPC mGroundNPC;
		/// <summary>
		/// Offset from the ground NPC, rounded to whole pixels on mount and on every carried frame.
		/// </summary>
		Vector2 mGroundNPCDelta = Vector2.Zero;
		protected THNPC mPreviousGroundNPC;
		bool mGroundNPCDirty;

		/// <summary>
		/// While this is set, UpdateInternal pins the hero to the NPC's position plus
		/// mSwallowNPCDelta and skips everything except the base update.
		/// </summary>
		protected THNPC mSwallowNPC;
		protected Vector2 mSwallowNPCDelta = Vector2.Zero;

		public THFacingDirs mLastFacing;
		public THFacingDirs mMovingDir;
		/// <summary>
		/// Lagging copy of mPosition that UpdateSmoothedPosition blends toward it over a
		/// POSITION_SMOOTH_FRAMES window.
		/// </summary>
		protected Vector2 mSmoothedPosition;
		const float POSITION_SMOOTH_FRAMES = 7;
		/// <summary>
		/// Each unpaused frame UpdateInternal copies input state into mInput, taken from
		/// mInputOverride when one is set and from the global game input otherwise. Movement and
		/// weapon code read this copy.
		/// </summary>
		public THInput mInput;
		protected THInput mInputOverride;

		protected THAimingDirs mAimingDir = THAimingDirs.H;
		protected THAimingDirs mLastAimingDir = THAimingDirs.H;

		/// <summary>
		/// After the hero steps onto stairs with Up or Down, holding that key is treated as holding
		/// the mapped horizontal direction. Releasing the key or leaving the stairs clears the
		/// mapping.
		/// </summary>
		protected THInputActions mStairsRemapInput;
		protected THInputActions mStairsRemapOutput;

		/// <summary>
		/// mJustExitedStairs blocks re-entry until no stair tile is in the search area. The blend
		/// fields pull the hero onto the stair tile centre over several frames.
		/// mLastStairSearchBounds keeps the hero-relative search rectangle for reuse while
		/// blending.
		/// </summary>
		protected bool mJustExitedStairs;
		protected float mStairBlendFrames;
		protected float mTotalStairBlendFrames;
		protected float mStairBlendDistance;
		protected RectangleF mLastStairSearchBounds;

		/// <summary>
		/// Angles are in radians, with 0 pointing right and positive values turning downward, as in
		/// screen Y. The effective angle comes from the base ComputeAimingAngleAndFlip and is what
		/// weapons fire along. The analog angle follows the sticks, and the smoothed angle eases
		/// toward the effective angle over 8 frames.
		/// </summary>
		protected float mEffectiveAimingAngle;
		protected float mAnalogAimingAngle;
		protected float mStartAimingAngle;
		protected float mTargetAimingAngle;
		protected float mSmoothedAimingAngle;
		protected float mSmoothedAimingFrameCount;
		protected SpriteEffects mAimingFlip;

		/// <summary>
		/// The Muzzle0 attachment position, kept raw and also smoothed like the aiming angle; items
		/// receive both.
		/// </summary>
		protected Vector2 mMuzzlePos;
		protected Vector2 mStartMuzzleOffset;
		protected Vector2 mTargetMuzzleOffset;
		protected Vector2 mSmoothedMuzzleOffset;
		protected Vector2 mSmoothedMuzzlePos;
		protected float mSmoothedMuzzleFrameCount;

		protected Vector2 mStartAimingVector = Vector2.Zero;

		/// <summary>
		/// mScheduledWeapon is an item requested outside the slot buttons and is tried once at the
		/// next interruptible frame. mItemFiredThisFrame is fired near the end of UpdateInternal.
		/// mMostRecentlyUsedItem drives the attack, firing and facing queries.
		/// </summary>
		protected THWeapon mScheduledWeapon;
		protected THWeapon mItemFiredThisFrame;
		protected THWeapon mMostRecentlyUsedItem;

		protected bool mUsedButtonPromptThisFrame;

		/// <summary>
		/// mWeaponCoolDown counts down in frames and blocks CanFire while above 0.
		/// mInvincibilityFrames does the same for damage. mInvulnerable blocks TakeDamage whatever
		/// the frame count.
		/// </summary>
		protected float mWeaponCoolDown;
		protected bool mInvulnerable;
		protected float mInvincibilityFrames;
		protected float mWeaponChargeFrames;
		protected float mWeaponStrobeFrames;
		protected float mWeaponStrobeLerp;

		/// <summary>
		/// Recomputed each frame by ComputeFieldAndSurfaceEffects; it is false while the nose is
		/// inside a drowning field object.
		/// </summary>
		protected bool mCanBreathe = true;
		protected float mDrowningFrames = 60.0f;

		protected THSoundEffect mJumpSound;
		protected THSoundEffect mUnderwaterJumpSound;
		protected THSoundEffect mWoundSound;
		protected THSoundEffect mDeathSound;

		/// <summary>
		/// Surface effects come from tiles under the feet, and field effects from volumes the body
		/// overlaps. The bounds record which tile or volume each current effect came from; they
		/// feed the effects' Update and the particle scissor rects.
		/// </summary>
		protected THSurfaceEffect mDefaultSurfaceEffect;
		protected THSurfaceEffect mCurrentSurfaceEffect;
		protected THSurfaceEffect mDefaultFieldEffect;
		protected THSurfaceEffect mCurrentFieldEffect;
		protected THSurfaceEffect mEnemyFieldEffect;
		protected RectangleF mCurrentFieldBounds;
		protected RectangleF mCurrentSurfaceBounds;

		/// <summary>
		/// Footstep spawner of a clip-to-field surface effect. It is kept after that effect ends
		/// until its particles die, and is scissored to mCurrentFieldBounds.
		/// </summary>
		protected THParticleSpawner mClippedFootstepSpawner;
		protected bool mClipFootstepSpawnerToField;
		protected THParticleSpawner mBubbleSpawner;

		protected bool mCutsceneDrown;

		/// <summary>
		/// mStaminaRecoverFrames is the delay after spending before stamina starts to regenerate.
		/// </summary>
		protected float mStaminaPoints;
		protected float mStaminaRecoverFrames;

		/// <summary>
		/// Set when a tile under the feet broke or its tile NPC reported being stood on this frame.
		/// </summary>
		protected bool mGroundCrumbled;

		protected THWorldLayerType mCurrentWorldType = THWorldLayerType.Outside;

		/// <summary>
		/// Counts consecutive low-health beeps to fade their volume; it resets once health is back
		/// at 20% or more.
		/// </summary>
		protected int mLowHealthBeepCount;
		protected THRoom mCurrentRoom;
		protected string mCurrentRoomName;
		protected string mCurrentWorldName;
		protected string mSpriteName;
		/// <summary>
		/// mLastKnownGoodPosition is where the active hero was last fully inside the room and clear
		/// of solid tiles. It is restored when the hero leaves the room or its centre ends up in a
		/// wall.
		/// </summary>
		uint mTotalFrameCount;
		public Vector2 mLastKnownGoodPosition;
		uint mLastKnownGoodFrame;
		public bool mFirstDeath;

		/// <summary>
		/// One state object per THHeroStates value. AddState uses Dictionary.Add, so registering
		/// the same type twice throws.
		/// </summary>
		protected Dictionary <THHeroStates, THCharacterState> mStates = new Dictionary<THHeroStates, THCharacterState>();

		protected THCharacterState mCurrentState;
		protected THCharacterState mLastState;

		/// <summary>
		/// Starts facing right, aiming horizontally, inside the default field effect with no
		/// invincibility. mInput begins as a copy of the global input. mLastKnownGoodPosition
		/// starts at the spawn point, so an early safety snap returns there.
		/// </summary>
		public THHero(ContentManager content, Vector2 position, THSaveData saveData, THHeroType heroType) : base(position)
		{
			mHeroType = heroType;

			mSmoothedPosition = position;

			mSaveData = saveData;

			mAllegiance = THAllegiance.FRIEND;


			mInput = new THInput(DalviLin.mGame.GetSettingsData());
			mInput.CopyStateFrom(DalviLin.mGame.mInput);
			
			SetFacing(THFacingDirs.Right);
			mLastFacing = THFacingDirs.Right;
			
			mMovingDir = THFacingDirs.None;
			
			mAimingDir = THAimingDirs.H;
			mLastAimingDir = THAimingDirs.H;

			mDefaultFieldEffect = DalviLin.GetGameplay().GetEffectsManager().GetSurfaceEffect("FieldDefault");
			mCurrentFieldEffect = mDefaultFieldEffect;

			mInvincibilityFrames = 0;

			mHitPoints = -1;
			mMaxHitPoints = -1;

			mLastKnownGoodPosition = position;
		}

		internal virtual THNanoSwarm GetSpawnSwarm()
		{
			return null;
		}

		internal virtual THNanoSwarm GetTransformSwarm()
		{
			return null;
		}

		internal THParticleSpawner GetBubbleSpawner()
		{
			return mBubbleSpawner;
		}

		internal THHeroType GetHeroType()
		{
			return mHeroType;
		}

		/// <summary>
		/// Rebuilds the aiming sprite only when rootName plus colorScheme changes, and returns
		/// whether it did. The new sprite takes over the old one's animation (Idle if none), flip,
		/// aiming, queued animation and follow offset. It also keeps the old keyframe, clamped to
		/// its own last index: frame 9 with 6 keyframes becomes 5. The camera is re-pointed before
		/// mSprite is replaced, because the check compares against the old reference.
		/// </summary>
		internal virtual bool InitializeSprite(ContentManager content, string rootName, string colorScheme)
		{
			THDebug.Print(THLogPriority.DEBUG, "THHero.InitializeSprite " + rootName);
			bool rebuilt = false;
			string spriteName = rootName + "_" + colorScheme;
			
			if (mSpriteName != spriteName)
			{
				mSpriteName = spriteName;
				rebuilt = true;

				THAimingSprite sprite = new THAimingSprite(content, "Content/Art/Sprites/Packed/" + rootName + ".xml", colorScheme);
				if (mSprite != null)
				{
					THAimingSprite aimSprite = (THAimingSprite)mSprite;
					
					var curAnimName = mSprite.GetCurrentAnimationName();
					if (curAnimName == null)
						curAnimName = "Idle";
					sprite.SetAmbulationIntensity(aimSprite.GetAmbulationIntensity());
					sprite.PlayAnimation(curAnimName, false);
					sprite.SetFlip(mSprite.GetFlip());
					sprite.SetAiming(((THAimingSprite)mSprite).GetAiming());
					sprite.QueueAnimation(mSprite.GetQueuedAnimationName(), mSprite.GetQueuedAnimationFrame());
					int keyframe = Math.Min(mSprite.GetKeyFrameIndex(), sprite.GetKeyFrameCount() - 1);
					sprite.SetFrameIndex(keyframe);
					sprite.SetCameraFollowOffset(mSprite.GetCameraFollowOffset());
				}
				else
				{
					sprite.SetFlip(0);
					sprite.SetAiming(mAimingDir);
				}
				sprite.SetPosition(mPosition);

				if (DalviLin.GetGameplay().GetCamera().GetFollowSprite() == mSprite)
					DalviLin.GetGameplay().GetCamera().Follow(sprite, false); 
				mSprite = sprite;
			}
			return rebuilt;
		}

		internal void AddState(THHeroState state)
		{
			mStates.Add(state.GetStateType(), state);
		}

		internal bool HasState(THHeroStates type)
		{
			return mStates.ContainsKey(type);
		}

		internal THCharacterState GetState(THHeroStates type)
		{
			if (mStates.ContainsKey(type))
			{
				return mStates[type];
			}
			return null;
		}

		/// <summary>
		/// An unregistered type returns null and leaves the current state unchanged.
		/// </summary>
		internal virtual THCharacterState SetState(THHeroStates state)
		{
			if (mStates.ContainsKey(state))
			{
				THCharacterState newState = mStates[state];
				return SetState(newState);
			}
			return null;
		}

		/// <summary>
		/// Switching to the state that is already current does nothing, so its Init does not rerun.
		/// Otherwise the old state's OnExit sees the new state before Init binds the new one to
		/// this hero. newState must not be null.
		/// </summary>
		internal THCharacterState SetState(THCharacterState newState)
		{
			if (newState != mCurrentState)
			{
				if (mCurrentState != null)
				{
					mCurrentState.OnExit(newState);
				}
				mCurrentState = newState;
				mCurrentState.Init(this);
			}

			return newState;
		}

		/// <summary>
		/// Same transition as SetState but without Init, for callers that set the new state up
		/// themselves.
		/// </summary>
		internal THCharacterState SetStateNoInit(THCharacterState newState)
		{
			if (newState != mCurrentState)
			{
				if (mCurrentState != null)
				{
					mCurrentState.OnExit(newState);
				}
				mCurrentState = newState;
			}

			return newState;
		}

		/// <summary>
		/// Needs a current state that is a THHeroState; otherwise the as-cast yields null and the
		/// call throws.
		/// </summary>
		internal THHeroStates GetStateType()
		{
			THHeroState state = mCurrentState as THHeroState;
			return state.GetStateType();
		}

		internal THCharacterState GetCurrentState()
		{
			return mCurrentState;
		}

		internal THSaveData GetSaveData()
		{
			return mSaveData;
		}

		/// <summary>
		/// Leaving stairs also drops any Up/Down-to-horizontal remap.
		/// </summary>
		internal override void SetIsOnStairs(bool onoff, Vector2 stairSlope)
		{
			base.SetIsOnStairs(onoff, stairSlope);

			if (!onoff)
			{
				mStairsRemapInput = THInputActions.NONE;
				mStairsRemapOutput = THInputActions.NONE;
			}
		}

		/// <summary>
		/// Targetable only when the base character is, the hero is active or marked targetable
		/// while inactive, and the current hero state allows it.
		/// </summary>
		internal override bool IsTargetable()
		{
			if (base.IsTargetable())
			{
				if (mIsActiveHero || mTargetableWhenInactive)
				{
					return ((THHeroState)mCurrentState).IsTargetable();
				}
			}

			return false;
		}

		/// <summary>
		/// The world name must match a THWorldLayerType member, ignoring case, or Enum.Parse
		/// throws. UpdateInternal compares mCurrentWorldName with the current room's layer name and
		/// skips the update when they differ.
		/// </summary>
		internal void RecordCurrentRoom(THRoom room, string world)
		{
			mCurrentRoom = room;
			mCurrentRoomName = room.GetName();
			mCurrentWorldName = world;

			mCurrentWorldType = (THWorldLayerType)Enum.Parse(typeof(THWorldLayerType), world, true);
		}

		internal THRoom GetCurrentRoom()
		{
			return mCurrentRoom;
		}

		public string GetCurrentRoomName()
		{
			return mCurrentRoomName;
		}

		public string GetCurrentWorldName()
		{
			return mCurrentWorldName;
		}

		internal THWorldLayerType GetCurrentWorldType()
		{
			return mCurrentWorldType;
		}

		// Special cases:
		// - If you acquire ArmMushhus or ArmTilhar, its counterpart will be equipped on the drone.

		public virtual void AcquireItem(THItemData itemData)
		{
			// Records the item in the save and settings, then removes its pickup from the current
			// room. Tools go into empty slots: Iceaxe to Indra 0 (plus TetheredCharge on drone 0),
			// Gishru to Indra 2, ArmEskiri to drone 2, and ArmUman to Indra 1 with a drone exit
			// item picked by avatar state. ArmTilhar fills slot 3 and ArmMushhus slot 4 on each
			// side. The drone items for Iceaxe and ArmUman are written without checking the drone
			// slot.
			THItemRecord def = itemData.mItemRecord;
			
			THDebug.Print(THLogPriority.DEBUG, "THHero.AcquireItem " + def.mName);
			mSaveData.AcquireItem(itemData);
			DalviLin.mGame.GetSettingsData().AcquireItem(def);

			DalviLin.GetGameplay().GetCurrentRoom().RemoveItemLocation(def.mName);

			if (def.mType == THItemType.TOOL)
			{
				THHeroType heroType = DalviLin.GetGameplay().GetHero().GetHeroType();
				string[] indraLoadout = mSaveData.GetEquippedItems(THHeroType.Indra);
				string[] droneLoadout = mSaveData.GetEquippedItems(THHeroType.Drone);
				
				if (def.mName == "Iceaxe" && indraLoadout[0] == null)
				{
					mSaveData.EquipItem(THHeroType.Indra, def.mName, 0);
					mSaveData.EquipItem(THHeroType.Drone, "TetheredCharge", 0);
				}
				else if (def.mName == "Gishru" && indraLoadout[2] == null)
				{
					mSaveData.EquipItem(THHeroType.Indra, def.mName, 2);
				}
				else if (def.mName == "ArmEskiri" && droneLoadout[2] == null)
				{
					mSaveData.EquipItem(THHeroType.Drone, def.mName, 2);
				}
				else if (def.mName == "ArmUman" && indraLoadout[1] == null)
				{
					mSaveData.EquipItem(THHeroType.Indra, def.mName, 1);

					// equip the drone based on its state
					if (mSaveData.GetAvatarState() == THAvatarState.NORMAL)
					{
						mSaveData.EquipItem(THHeroType.Drone, "ExitDrone", 1);
					}
					else if (mSaveData.GetAvatarState() == THAvatarState.TRAPPED_AS_DRONE)
					{
						mSaveData.EquipItem(THHeroType.Drone, "ExitDroneGateBroken", 1);
					}
					else
					{
						mSaveData.EquipItem(THHeroType.Drone, "ExitDroneNano", 1);
					}
				}
				else if (def.mName == "ArmMushhus")
				{
					if (indraLoadout[4] == null)
						mSaveData.EquipItem(THHeroType.Indra, def.mName, 4);
					if (droneLoadout[4] == null)
						mSaveData.EquipItem(THHeroType.Drone, "ArmMushhusDrone", 4);
				}
				else if (def.mName == "ArmTilhar")
				{
					if (indraLoadout[3] == null)
						mSaveData.EquipItem(THHeroType.Indra, def.mName, 3);
					if (droneLoadout[3] == null)
						mSaveData.EquipItem(THHeroType.Drone, "ArmTilharDrone", 3);
				}
			}

			// Every hero rebuilds, not only the one that picked the item up.
			foreach (THHero hero in DalviLin.GetGameplay().GetHeroes())
			{
				hero.RebuildInventory();
			}

			return;
		}

		/// <summary>
		/// Resets stamina to the save's maximum. The first time the save has Liru, it creates the
		/// bubble spawner with emission scaled to 0, and the underwater jump sound alongside it.
		/// </summary>
		public virtual void RebuildInventory()
		{
			THDebug.Print(THLogPriority.DEBUG, "THHero.RebuildInventory()");
			mStaminaPoints = mSaveData.GetMaxStaminaPoints();

			if (mSaveData.GetHasLiru() && mBubbleSpawner == null)
			{
				THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
				mBubbleSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData("LiruBubbles"), DalviLin.mGame.GetSpriteEffect());
				mBubbleSpawner.SetEmissionScale(0);
				mUnderwaterJumpSound = DalviLin.mGame.mAudio.CreateSoundEffect("LiruBubbles", 4);
			}

			if (mClipOnFlashlight != null)
			{
				mClipOnFlashlight.OnRebuildInventory();
			}
		}

		/// <summary>
		/// Silences bubble emission when control moves away from this hero.
		/// </summary>
		internal virtual void OnTransformFrom()
		{
			if (mBubbleSpawner != null)
				mBubbleSpawner.SetEmissionScale(0);
		}

		/// <summary>
		/// Drops any stairs state. Unless the flashlight has night vision, it is switched off in
		/// lit rooms and on in dark ones. A flashlight must be present.
		/// </summary>
		internal virtual void OnTransformTo()
		{
			SetIsOnStairs(false, Vector2.Zero);
			THClipOnFlashlight flashLight = GetFlashlight();
			if (!flashLight.HasNightVision())
			{
				if (DalviLin.GetGameplay().GetCurrentRoom().GetLit())
				{
					flashLight.SetOnOff(false);
				}
				else
				{
					flashLight.SetOnOff(true);
				}
			}
		}

		public bool GetIsActiveHero()
		{
			return mIsActiveHero;
		}

		internal void SetActiveHero(bool onoff)
		{
			mIsActiveHero = onoff;
		}

		/// <summary>
		/// The name goes through the weapon factory. An unknown name leaves the slot null;
		/// otherwise the item is bound to the slot's input action. A previous occupant is
		/// overwritten without Unequip.
		/// </summary>
		internal void EquipItem(string name, int index)
		{
			mEquippedItems[index] = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(name);

			if (mEquippedItems[index] != null)
			{
				mEquippedItems[index].Equip(mInput.GetActionFromItemIndex(index));
			}
		}

		/// <summary>
		/// Calls Unequip on any occupant before clearing the slot; an empty slot is simply cleared.
		/// </summary>
		internal void UnequipItem(int index)
		{
			if (mEquippedItems[index] != null)
			{
				mEquippedItems[index].Unequip();
			}
			mEquippedItems[index] = null;
		}

		protected virtual void OnItemUsed(THWeapon weapon)
		{

		}

		public THInput GetInput()
		{
			return mInput;
		}

		internal void SetInputOverride(THInput input)
		{
			mInputOverride = input;
		}

		public THInput GetInputOverride()
		{
			return mInputOverride;
		}

		/// <summary>
		/// mThrottleOverride replaces the analog throttle while an input override is set.
		/// mAmbulationSpeed is derived each frame and clamped to the min and max speeds.
		/// </summary>
		protected float mThrottleOverride = 1;
		protected float mThrottle = 1;
		protected float mAmbulationSpeed = 2;
		protected float mMinAmbulationSpeed = 0.5f;
		protected float mMaxAmbulationSpeed = 2;

		// 0-1
		internal void SetThrottleOverride(float throttle)
		{
			mThrottleOverride = throttle;
		}

		/// <summary>
		/// Pausing also clears the hero's input, so actions held at that moment do not linger.
		/// </summary>
		public override void SetInputPaused(bool onoff)
		{
			mInput.SetPaused(onoff);

			if (onoff)
				mInput.Clear();
		}

		/// <summary>
		/// Passing the same NPC again is a no-op. A change is only recorded here and takes effect
		/// after the next state update.
		/// </summary>
		internal void SetGroundNPC(THNPC npc)
		{
			if (mGroundNPC != npc)
			{
				mPreviousGroundNPC = mGroundNPC;
				mGroundNPC = npc;
				mGroundNPCDirty = true;
			}
		}

		public THNPC GetGroundNPC()
		{
			return mGroundNPC;
		}

		/// <summary>
		/// Captures the offset at capture time. Capture turns camera position smoothing on at 30
		/// when it is off; release asks the camera to turn smoothing off gradually.
		/// </summary>
		internal void SetSwallowNPC(THNPC npc)
		{
			mSwallowNPC = npc;

			if (npc != null)
			{
				mSwallowNPCDelta = mPosition - npc.GetPosition();

				// Special case: enable camera smoothing
				if (DalviLin.GetGameplay().GetCamera().GetPositionSmoothing() == 0.0f)
				{
					DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(30.0f);
				}
			}
			else
			{
				DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
			}
		}

		internal bool GetGroundCrumbled()
		{
			return mGroundCrumbled;
		}

		internal bool IsGrounded()
		{
			return mCurrentState.GetGrounded();
		}

		public override bool GetInputPaused()
		{
			return mInput.GetPaused();
		}

		internal virtual float GetJumpHeight()
		{
			return 0;
		}

		internal virtual float GetGravity()
		{
			return 0;
		}

		internal virtual float GetJumpReleaseGravity()
		{
			return 0;
		}

		internal virtual float GetInitialJumpVelocity()
		{
			return 0;
		}

		internal THWeapon GetEquippedItem(int index)
		{
			return mEquippedItems[index];
		}

		internal THWeapon[] GetEquippedItems()
		{
			return mEquippedItems;
		}

		internal THWeapon GetItem(string item)
		{
			if (mAllItemsDictionary.ContainsKey(item))
			{
				return mAllItemsDictionary[item];
			}
			return null;
		}

		internal THHackingTool GetHackingTool()
		{
			return mHackingTool;
		}

		internal List<THGishru> GetGishrus()
		{
			return mGishrus;
		}

		/// <summary>
		/// One pixel below the nose.
		/// </summary>
		internal override Vector2 GetMouthPosition()
		{
			var nosePos = GetNosePosition();
			nosePos.Y++;
			return nosePos;
		}

		internal Vector2 GetSmoothedPosition()
		{
			return mSmoothedPosition;
		}

		internal THClipOnFlashlight GetFlashlight()
		{
			return mClipOnFlashlight;
		}

		internal THWeapon GetMostRecentlyUsedItem()
		{
			return mMostRecentlyUsedItem; 
		}

		/// <summary>
		/// True while the latest item reports firing, or when it was picked this frame. The second
		/// case covers the gap before FireWeapon runs late in UpdateInternal.
		/// </summary>
		internal bool IsFiring()
		{
			if (mMostRecentlyUsedItem != null)
			{
				if (mMostRecentlyUsedItem.IsFiring() || (mMostRecentlyUsedItem == mItemFiredThisFrame))
				{
					return true;
				}
			}

			return false;
		}

		// item that requires char anims.
		internal bool IsAttacking()
		{
			// Only items with character animations count here.
			if (mMostRecentlyUsedItem != null && mMostRecentlyUsedItem.HasCharAnims() && mMostRecentlyUsedItem.IsAttacking())
				return true;	
			return false;
		}

		internal bool IsInAttackAnim()
		{
			return IsInAttackAnim(mMostRecentlyUsedItem);
		}

		internal bool IsInAttackAnim(THWeapon weapon)
		{
			if (weapon != null && weapon.IsInAttackAnim())
				return true;	
			return false;
		}

		/// <summary>
		/// An attack can be interrupted when no animating item is attacking and the latest item
		/// allows a state change.
		/// </summary>
		internal bool CanInterruptAttack()
		{
			return !IsAttacking() && CanChangeState();
		}

		internal bool CanChangeState()
		{
			// Item has no char anims, that can be interrupted.
			return (mMostRecentlyUsedItem == null || mMostRecentlyUsedItem.CanChangeState()); 
		}

		/// <summary>
		/// THHeroStates is used as a bit mask. The result is true unless an attacking item's
		/// ExcludedHeroStates shares a bit with the current state type.
		/// </summary>
		internal bool IsStateExcludedByAttack()
		{
			return (mMostRecentlyUsedItem == null || !IsAttacking() ||
					((mMostRecentlyUsedItem.ExcludedHeroStates() & GetStateType()) == 0));
		}

		internal bool CanChangeFacing()
		{
			return (mMostRecentlyUsedItem == null || !IsAttacking() || mMostRecentlyUsedItem.CanChangeFacing());
		}

		/// <summary>
		/// Interrupts every item, not only the latest one; null entries are skipped.
		/// </summary>
		internal void InterruptAttack()
		{
			for (int i = 0; i < mAllItems.Count; i++)
			{
				if (mAllItems[i] != null)
				{
					mAllItems[i].Interrupt();
				}
			}
		}

		/// <summary>
		/// Exponential blend that moves elapsedFrames/7 of the way each call. With smoothed X at 0,
		/// target 7 and one frame, X becomes 1, then 1.857 on the next frame. Axes within 0.01 snap
		/// exactly. The blend assumes elapsedFrames is at most 7; at exactly 7 it lands on
		/// mPosition.
		/// </summary>
		internal void UpdateSmoothedPosition(float elapsedFrames)
		{
			// current position has been added to multiple frames
			float currFrac = elapsedFrames / POSITION_SMOOTH_FRAMES;
			float prevFrac = (POSITION_SMOOTH_FRAMES - elapsedFrames) / POSITION_SMOOTH_FRAMES;
			mSmoothedPosition = currFrac * mPosition + prevFrac * mSmoothedPosition;
			
			// snap to position if we're close
			if (THUtil.IsEqualFloat(mSmoothedPosition.X, mPosition.X, 0.01f))
				mSmoothedPosition.X = mPosition.X;
			if (THUtil.IsEqualFloat(mSmoothedPosition.Y, mPosition.Y, 0.01f))
				mSmoothedPosition.Y = mPosition.Y;
		}
		
		/// <summary>
		/// The new effect starts before the old one ends. The old footstep spawner stays while it
		/// has live particles, so they remain scissored, and is dropped once empty. A new
		/// clip-to-field effect with a footstep spawner replaces it. effect must not be null.
		/// </summary>
		internal void SetSurfaceEffect(THSurfaceEffect effect, Vector2 position, Vector2 velocity)
		{
			if (effect != mCurrentSurfaceEffect)
			{
				effect.Start(position, velocity);

				// Logic for determining how long to keep playing existing spawners.
				if (mCurrentSurfaceEffect != null)
				{
					mCurrentSurfaceEffect.End(position, velocity);
					if (mClippedFootstepSpawner != null && mClippedFootstepSpawner.GetBuffer().GetAliveCount() == 0)
					{
						mClippedFootstepSpawner = null;
					}
				}
				if (effect.GetClipToField())
				{
					THParticleSpawner footstepSpawner = effect.GetFootstepParticleSpawner();
					if (footstepSpawner != null)
					{
						mClippedFootstepSpawner = footstepSpawner;
						mClipFootstepSpawnerToField = true;
					}
				}
			}
			mCurrentSurfaceEffect = effect;
		}

		public THSurfaceEffect GetCurrentSurfaceEffect()
		{
			return mCurrentSurfaceEffect;
		}

		/// <summary>
		/// Starts the new field effect before ending the old one; passing the current effect
		/// changes nothing.
		/// </summary>
		internal void SetFieldEffect(THSurfaceEffect effect, Vector2 position, Vector2 velocity)
		{
			if (effect != mCurrentFieldEffect)
			{
				effect.Start(position, velocity);
				if (mCurrentFieldEffect != null)
				{
					mCurrentFieldEffect.End(position, velocity);
				}
			}
			mCurrentFieldEffect = effect;
		}

		public THSurfaceEffect GetCurrentFieldEffect()
		{
			return mCurrentFieldEffect;
		}

		internal void SetEnemyFieldEffect(THSurfaceEffect effect)
		{
			mEnemyFieldEffect = effect;
		}

		/// <summary>
		/// Without a sprite nothing is recomputed, including mCanBreathe and mGroundCrumbled.
		/// </summary>
		internal void ComputeFieldAndSurfaceEffects(THRoom room, THTileMapGroup tileMap)
		{
			if (mSprite == null)
				return;
			
			mGroundCrumbled = false;

			// oldCanBreathe lets the code detect the single frame on which the hero becomes
			// submerged.
			bool oldCanBreathe = mCanBreathe;
			mCanBreathe = true;

			var worldBounds = GetWorldCollisionBounds();
			RectangleF bounds = worldBounds.CreateBoundingRect();

			// Default is dry ground.
			THSurfaceEffect surfaceEffect = mDefaultSurfaceEffect;			
			THSurfaceEffect fieldEffect = mDefaultFieldEffect;
			// An enemy field set through SetEnemyFieldEffect overrides both object and tile
			// fields.
			if (mEnemyFieldEffect != null)
			{
				// If I'm in an enemy field, then ignore all other field objects.
				fieldEffect = mEnemyFieldEffect;
			}
			else
			{
				THSaveData save = DalviLin.mGame.GetCurrentSave();
				bool expensive = !(this is THDrone) ? save.GetHasAmashilama() : true;
				// Object fields are tested against the bounding rectangle. The loop does not stop,
				// so the last overlapping object that has an effect wins.
				foreach (var obj in room.GetFieldEffectObjects())
				{
					RectangleF objBounds = obj.GetBounds();
					if (bounds.Intersects(objBounds))
					{
						var field = room.GetFieldEffect(obj);
						if (field != null)
						{
							fieldEffect = field;
							mCurrentFieldBounds = objBounds;

							// Drowning is decided by the nose point, so a hero can stand
							// waist-deep and still breathe. OnSubmerged fires only on the frame
							// breathing switches off.
							if (fieldEffect.GetCanDrown())
							{							
								if (objBounds.Contains(GetNosePosition()))
								{
									mCanBreathe = false;
									if (oldCanBreathe)
									{
										((THHeroState)mCurrentState).OnSubmerged();

										// The one-time underwater-breathing dialogue runs for
										// Indra with Amashilama, unless it was already completed
										// or a room transition is in progress.
										if (this is THIndra && save.GetHasAmashilama() && !save.IsCompleted("DLG_BreatheUnderwater")
											&& !DalviLin.GetGameplay().GetIsInAnyRoomTransition())
										{
											THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_BreatheUnderwater", DalviLin.GetGameplay().GetContent(), null);
											DalviLin.mGame.AddUIState(cutscene);
										}
									}
								}
							}
						}
					}
				}
			}

			THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
			int widthTiles = tileMap.mWidthTiles;
			int startCol, startRow, endCol, endRow;
			tileMap.GetTileRangeExclusive(bounds, out startCol, out endCol, out startRow, out endRow);

			// Tile fields are consulted only when no object or enemy field applied. Rows are
			// scanned before columns, and the first matching tile wins.
			if (fieldEffect == mDefaultFieldEffect)
			{
				bool foundFrame = false;
				for (int r = startRow; r <= endRow && !foundFrame; ++r)
				{
					for (int c = startCol; c <= endCol && !foundFrame; ++c)
					{
						int i = r * widthTiles + c;
						RectangleF fTileBounds = THCollisionTile.GetBounds(c, r);
						if (collisionTiles[i].GetIsField() && collisionTiles[i].CollisionShape == 0)
						{
							if (bounds.Intersects(fTileBounds))
							{
								var field = room.GetFieldEffect(i);
								if (field != null)
								{
									fieldEffect = field;
									mCurrentFieldBounds = fTileBounds;
									foundFrame = true;
								}
							}
						}
					}
				}
			}

			// The bounds shrink to a one-pixel strip at the feet, and the row is found using
			// 16-pixel tiles. A bottom of 95.5 rounds up to 96, giving row 6, clamped to the map.
			// Columns keep the full body's range.
			bounds.Y = bounds.Bottom;
			bounds.Height = 1;
			startRow = (int)Math.Ceiling(bounds.Y) / 16;
			startRow = THUtil.ClampTile(startRow, 0, tileMap.mHeightTiles - 1);
			for (int c = startCol; c <= endCol; ++c)
			{
				int i = startRow * widthTiles + c;

				// Handle crumble blocks.
				if (collisionTiles[i].GetHandlesDamageAsNPC())
				{
					THTileNPC tileNPC = room.GetTileNPC(c, startRow);
					if (tileNPC != null)
					{
						mGroundCrumbled = tileNPC.OnStoodUpon();
					}
				}

				if (collisionTiles[i].GetIsSurface())
				{
					RectangleF tileBounds = THCollisionTile.GetBounds(c, startRow);
					if (bounds.Intersects(tileBounds))
					{
						var surface = room.GetSurfaceEffect(i);
						if (surface != null)
						{
							// Tiles that destruct on touch break once and set mGroundCrumbled;
							// they never become the surface effect.
							if (surface.GetDestructsOnTouch())
							{
								THDamageableTile damageableTile = room.GetDamageableTile(i);
								if (!damageableTile.IsDestructed())
								{
									damageableTile.Destruct();
									mGroundCrumbled = true;
								}
							}
							else if (surface.GetDamage() > 0 && surface.GetDamagePeriod() == 0)
							{
								// We want only the feet to run over lava, not the legs.
								RectangleF footRect = tileBounds;
								footRect.Inflate(-2, -2);
								if (bounds.Intersects(footRect))
								{
									surfaceEffect = surface;
									mCurrentSurfaceBounds = tileBounds;
								}
							}
							else
							{
								// Any other surface applies, and the last matching column wins.
								surfaceEffect = surface;
								mCurrentSurfaceBounds = tileBounds;
							}
						}
					}
				}
			}

			SetFieldEffect(fieldEffect, mPosition, mVelocity);
			SetSurfaceEffect(surfaceEffect, mPosition, mVelocity);
		}

		internal RectangleF GetCurrentFieldBounds()
		{
			return mCurrentFieldBounds;
		}

		internal THSoundEffect GetJumpSound()
		{
			if (mCurrentFieldEffect.GetCanDrown())
			{
				return mUnderwaterJumpSound;
			}
			
			return mJumpSound;
		}

		internal THSoundEffect GetWoundSound()
		{
			return mWoundSound;
		}

		internal THSoundEffect GetDeathSound()
		{
			return mDeathSound;
		}

		public Vector2 GetEffectiveAimingAngle()
		{
			return THUtil.GetVectorFromAngle(mEffectiveAimingAngle);
		}

		public Vector2 GetAnalogAimingAngle()
		{
			return THUtil.GetVectorFromAngle(mAnalogAimingAngle);
		}

		/// <summary>
		/// Fraction of health lost, from 0 to 1: 3 of 10 hit points gives 0.7.
		/// </summary>
		public override float GetDamageAmount()
		{
			return MathHelper.Clamp(1.0f - (float)GetHitPoints() / (float)GetMaxHitPoints(), 0.0f, 1.0f);
		}

		public override void Die()
		{
			mIsAlive = false;
			mInvincibilityFrames = 0;

			var worldBounds = GetWorldCollisionBounds();
		}

		/// <summary>
		/// Refused when the current state cannot be paralysed. Otherwise the hero leaves any ground
		/// NPC, stops attacks, locks facing, stops moving and freezes the sprite.
		/// </summary>
		internal bool EnterParalysis()
		{
			if (mCurrentState.CanBeParalyzed())
			{
				SetState(THHeroStates.PARALYSIS);
				SetGroundNPC(null);
				InterruptAttack();
				LockFacing(true);
				SetVelocity(Vector2.Zero);
				mSprite.SetPaused(true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Undoes the paralysis locks. A living hero returns to idle; a dying one enters the wound
		/// state with 0 knockback frames and speed 2.
		/// </summary>
		internal void ExitParalysis()
		{
			mSprite.SetPaused(false);
			LockFacing(false);
			if (!IsDyingOrDead())
			{
				PlayIdleAnim(true);
				SetState(THHeroStates.IDLE);
			}
			else
			{
				mSprite.PlayAnimation("Wound", true);
				mCurrentState = ((THHeroWoundState)SetState(THHeroStates.WOUND)).Init(this, THCollisionDirs.None, false, 0, 2);
				SetState(THHeroStates.WOUND);
			}
		}

		/// <summary>
		/// Same steps as paralysis, without locking facing or pausing the sprite.
		/// </summary>
		internal void EnterEnergyCage()
		{
			SetState(THHeroStates.ENERGYCAGE);
			SetGroundNPC(null);
			InterruptAttack();
			SetVelocity(Vector2.Zero);
		}

		/// <summary>
		/// The current state must be the energy cage state; that state handles the release.
		/// </summary>
		internal void ExitEnergyCage()
		{
			mSprite.SetPaused(false);
			LockFacing(false);
			((THHeroEnergyCageState)mCurrentState).Release();
		}

		internal void EnterNanoCloudState()
		{
			mCurrentState = SetState(THHeroStates.NANOCLOUD);
			InterruptAttack();
		}

		/// <summary>
		/// The nano-cloud item matching this hero's type must exist and be a THNanoCloudWeapon.
		/// Coalescing starts only when the item allows it.
		/// </summary>
		internal void ForceNanoCloudCoalesce()
		{
			THNanoCloudWeapon nanoCloudWeapon;
			if (GetHeroType() == THHeroType.Drone)
			{
				nanoCloudWeapon = (THNanoCloudWeapon)GetItem("ArmTilharDrone");
			}
			else
			{
				nanoCloudWeapon = (THNanoCloudWeapon)GetItem("ArmTilhar");
			}

			if (nanoCloudWeapon.CanCoalesce())
			{
				nanoCloudWeapon.EnterCoalesce();
			}
		}

		/// <summary>
		/// Same lookup as ForceNanoCloudCoalesce, but here a missing item is ignored.
		/// </summary>
		internal void ForceNanoCloudExit()
		{
			THNanoCloudWeapon nanoCloudWeapon;
			if (GetHeroType() == THHeroType.Drone)
			{
				nanoCloudWeapon = (THNanoCloudWeapon)GetItem("ArmTilharDrone");
			}
			else
			{
				nanoCloudWeapon = (THNanoCloudWeapon)GetItem("ArmTilhar");
			}

			if (nanoCloudWeapon != null)
			{
				nanoCloudWeapon.Finish();
			}
		}

		internal void ExitNanoCloudState()
		{
			PlayIdleAnim(true);
			SetState(THHeroStates.IDLE);
		}

		internal void PlayIdleAnim(bool restart = false)
		{
			if (mInput.ActionDown(THInputActions.LockPosition) && mSprite.HasAnimation("LockPositionStanding"))
			{
				mSprite.PlayAnimation("LockPositionStanding", restart);
			}
			else
			{
				mSprite.PlayAnimation("Idle", restart);
			}
		}

		public virtual bool CanFire(int index)
		{
			return CanFire(mEquippedItems[index]);
		}

		/// <summary>
		/// Firing needs a living, unpaused, unstunned hero, no button prompt used this frame, no
		/// cooldown, an item able to fire and a state that allows it. Even then, any other item
		/// that does not let others fire blocks it.
		/// </summary>
		public virtual bool CanFire(THWeapon weapon)
		{
			if (mIsAlive && !mPaused && !GetInputPaused() && mDamageStunFrames == 0 && mAttackStunFrames == 0 && !mUsedButtonPromptThisFrame && mWeaponCoolDown <= 0 && weapon != null && weapon.CanFire() && mCurrentState.CanFire(weapon))
			{
				for (int i = 0; i < mAllItems.Count; i++)
				{
					if (mAllItems[i] != weapon && mAllItems[i] != null && !mAllItems[i].CanLetOtherItemsFire())
					{
						return false;
					}
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Null is ignored. The request waits for the next interruptible frame and is dropped there
		/// whether or not it fires.
		/// </summary>
		internal void ScheduleFireWeapon(THWeapon weapon)
		{
			if (weapon != null)
			{
				mScheduledWeapon = weapon;
			}
		}

		/// <summary>
		/// Fires from the Muzzle0 attachment along the effective aiming angle and starts the item's
		/// cooldown.
		/// </summary>
		internal bool FireWeapon(THWeapon weapon)
		{
			if (weapon != null)
			{
				weapon.Fire(this, "Muzzle0", GetAllegiance(), mEffectiveAimingAngle);
				mWeaponCoolDown = weapon.GetCoolDown();
				return true;
			}
			return false;
		}

		internal float GetStaminaPoints()
		{
			return mStaminaPoints;
		}

		/// <summary>
		/// Stamina floors at 0, and every spend restarts the 60-frame delay before regeneration.
		/// </summary>
		internal void SubtractStaminaPoints(float amount)
		{
			mStaminaPoints = Math.Max(0, mStaminaPoints - amount);
			BeginStaminaCooldown();
		}

		internal void SetStaminaPoints(float amount)
		{
			mStaminaPoints = amount;
			BeginStaminaCooldown();
		}

		/// <summary>
		/// A refill also cancels the regeneration delay.
		/// </summary>
		internal void RefillStamina()
		{
			mStaminaPoints = mSaveData.GetMaxStaminaPoints();
			mStaminaRecoverFrames = 0;
		}

		internal void BeginStaminaCooldown()
		{
			mStaminaRecoverFrames = 60;
		}

		internal bool CanBreathe()
		{
			return mCanBreathe && !mCutsceneDrown;
		}

		internal void SetCutsceneDrown(bool onoff)
		{
			mCutsceneDrown = onoff;
		}

		internal bool IsBuoyant()
		{
			return true;
		}

		/// <summary>
		/// Ignores mInvulnerable and grants no invincibility frames. Lethal damage enters the wound
		/// state (8 knockback frames, speed 2) before BeginDeath; otherwise the hero flashes for 75
		/// frames.
		/// </summary>
		internal virtual THDamageResult LeechDamage(int damage)
		{
			if (mIsAlive && mInvincibilityFrames <= 0.0f)
			{
				SubtractHitPoints(damage);
				if (GetHitPoints() <= 0)
				{
					mCurrentState = ((THHeroWoundState)SetState(THHeroStates.WOUND)).Init(this, THCollisionDirs.None, false, 8.0f, 2.0f);

					BeginDeath();
					return THDamageResult.DIED;
				}
				else
				{
					SetDamageFlashFrames(75);
					return THDamageResult.WOUNDED;
				}
			}

			return THDamageResult.NONE;
		}

		/// <summary>
		/// Both weapon overloads grant 75 invincibility frames scaled by the weapon, so a scale of
		/// 0.5 gives 37.5. This overload takes the direction from the caller; the next takes it
		/// from the collision results.
		/// </summary>
		public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults, THCollisionDirs collisionDir)
		{
			return TakeDamage(weapon.GetDamage(), 75.0f * weapon.GetInvincibilityDurationScale(), weapon.GetDamageStunFrames(), ref collisionResults, collisionDir);
		}

		public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
		{
			return TakeDamage(weapon.GetDamage(), 75.0f * weapon.GetInvincibilityDurationScale(), weapon.GetDamageStunFrames(), ref collisionResults, collisionResults.mCollisionDirs);
		}

		/// <summary>
		/// A hero that is dead, invincible or invulnerable gets NONE and no state change. Otherwise
		/// it gains invincibility and loses hit points. It then either begins death, or gets stun
		/// frames plus flash frames equal to its invincibility. In both cases it plays Wound and
		/// enters the wound state with the knockback direction.
		/// </summary>
		internal THDamageResult TakeDamage(int damage, float invincibilityDuration, float stunFrames, ref THCollisionResults collisionResults, THCollisionDirs collisionDir)
		{
			THDamageResult result = THDamageResult.NONE;
			if (mIsAlive && mInvincibilityFrames <= 0.0f && !mInvulnerable)
			{
				mInvincibilityFrames = invincibilityDuration;
				mSprite.SetFacing(mFacing);
				
				mWoundSound.Play(mPosition);
				SubtractHitPoints(damage);
				if (GetHitPoints() <= 0)
				{
					BeginDeath();
					result = THDamageResult.DIED;
				}
				else
				{
					mDamageStunFrames = stunFrames;
					SetDamageFlashFrames(mInvincibilityFrames);
					result = THDamageResult.WOUNDED;
				}
			}

			if (result != THDamageResult.NONE)
			{
				mSprite.PlayAnimation("Wound", true);
				mCurrentState = ((THHeroWoundState)SetState(THHeroStates.WOUND)).Init(this, collisionDir, true, stunFrames, 2);
			}
			return result;
		}

		/// <summary>
		/// Knockback through the wound state, with no damage and no invincibility.
		/// </summary>
		internal void Bump(THCollisionDirs collisionDir, float knockbackFrames, float knockbackSpeed)
		{
			mCurrentState = ((THHeroWoundState)SetState(THHeroStates.WOUND)).Init(this, collisionDir, true, knockbackFrames, knockbackSpeed);
		}

		internal void SetInvulnerable(bool onoff)
		{
			mInvulnerable = onoff;
		}

		internal void SetInvincibilityFrames(float value)
		{
			mInvincibilityFrames = value;
		}

		internal float GetInvincibilityFrames()
		{
			return mInvincibilityFrames;
		}

		internal void SetWeaponChargeFrames(float frames)
		{
			mWeaponChargeFrames = frames;
		}

		internal float GeWeaponChargeFrames()
		{
			return mWeaponChargeFrames;
		}

		internal float GetThrottle()
		{
			return mThrottle;
		}

		internal float GetAmbulationSpeed()
		{
			return mAmbulationSpeed;
		}

		internal float GetMaxAmbulationSpeed()
		{
			return mMaxAmbulationSpeed;
		}

		internal THAimingDirs GetAimingDir()
		{
			return mAimingDir;
		}

		internal Vector2 GetMuzzlePos()
		{
			return mMuzzlePos;
		}

		/// <summary>
		/// Rounds the offset to whole pixels and snaps the hero to it, so riding starts on the
		/// pixel grid relative to the NPC.
		/// </summary>
		private void OnNPCMount(THNPC npc)
		{
			npc.OnHeroMount(this);

			mGroundNPCDelta = (mPosition - npc.GetPosition());
			mGroundNPCDelta.X = (float)Math.Round(mGroundNPCDelta.X);
			mGroundNPCDelta.Y = (float)Math.Round(mGroundNPCDelta.Y);
			mPosition = npc.GetPosition() + mGroundNPCDelta;
		}

		public virtual void OnNPCDismount(THNPC npc)
		{
			npc.OnHeroDismount(this);
		}

		internal virtual void OnAreaShutdown()
		{
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);

			var flashLight = GetFlashlight();
			if (!flashLight.HasNightVision())
			{
				if (room.GetLit())
				{
					flashLight.SetOnOff(false);
				}
				else
				{
					flashLight.SetOnOff(true);
				}
			}
		}

		/// <summary>
		/// Guards against a null item list; otherwise every item gets OnRoomExit.
		/// </summary>
		public override void OnRoomExit(THRoom room)
		{
			base.OnRoomExit(room);

			if (mAllItems != null)
			{
				foreach (var item in mAllItems)
				{
					item.OnRoomExit();
				}
			}
		}
		
		/// <summary>
		/// Maps the sprite's discrete aiming direction to radians by requested facing. Left mirrors
		/// right across the vertical (UH 225 degrees, DH 135). Right-facing horizontal and any
		/// unmatched case give 0, and D is 90 degrees either way.
		/// </summary>
		float ComputeEffectiveAimingAngle()
		{
			THAimingDirs aimingDir = mSprite.GetEffectiveAimingDir();
			float angle = 0.0f;
			if (mRequestedFacing == THFacingDirs.Right)
			{
				if (aimingDir == THAimingDirs.UH)
				{
					return MathHelper.ToRadians(-45);
				}
				else if (aimingDir == THAimingDirs.U)
				{
					return MathHelper.ToRadians(-90);
				}
				else if (aimingDir == THAimingDirs.DH)
				{
					return MathHelper.ToRadians(45);
				}
				else if (aimingDir == THAimingDirs.D)
				{
					return MathHelper.ToRadians(90);
				}
			}
			else if (mRequestedFacing == THFacingDirs.Left)
			{
				if (aimingDir == THAimingDirs.H || aimingDir == THAimingDirs.NONE)
				{
					return MathHelper.ToRadians(180);
				}
				else if (aimingDir == THAimingDirs.UH)
				{
					return MathHelper.ToRadians(225);
				}
				else if (aimingDir == THAimingDirs.U)
				{
					return MathHelper.ToRadians(270);
				}
				else if (aimingDir == THAimingDirs.DH)
				{
					return MathHelper.ToRadians(135);
				}
				else if (aimingDir == THAimingDirs.D)
				{
					return MathHelper.ToRadians(90);
				}
			}

			return angle;
		}

		/// <summary>
		/// The analog angle reads the aim axes, falling back to the movement axes when the aim
		/// vector is shorter than 0.2. If both are below 0.2 it equals the effective angle. Pushing
		/// straight up gives (0, -1), and Atan2 returns -pi/2.
		/// </summary>
		protected override void ComputeAimingAngleAndFlip(out float effectiveAngle, out float analogAngle, out SpriteEffects flip)
		{
			base.ComputeAimingAngleAndFlip(out effectiveAngle, out analogAngle, out flip);

			Vector2 absoluteInput = new Vector2(-mInput.GetAnalogValue(THInputActions.AimLeft) + mInput.GetAnalogValue(THInputActions.AimRight),
												-mInput.GetAnalogValue(THInputActions.AimUp) + mInput.GetAnalogValue(THInputActions.AimDown));
			if (absoluteInput.Length() < 0.2f)
			{
				absoluteInput = new Vector2(-mInput.GetAnalogValue(THInputActions.Left) + mInput.GetAnalogValue(THInputActions.Right),
											-mInput.GetAnalogValue(THInputActions.Up) + mInput.GetAnalogValue(THInputActions.Down));
			}
			
			if (absoluteInput.Length() < 0.2f)
			{
				analogAngle = effectiveAngle;
			}
			else
			{
				absoluteInput.Normalize();

				// Convert to an angle.
				analogAngle =(float)Math.Atan2(absoluteInput.Y, absoluteInput.X);
			}
		}

		/// <summary>
		/// A state override wins, and an attacking hero keeps its direction. Otherwise Left or
		/// Right combined with Up or Down gives a diagonal, Up or Down alone gives vertical, and
		/// anything else gives horizontal.
		/// </summary>
		public virtual void UpdateAimingDir(float elapsedFrames)
		{
			if (mCurrentState.GetAimingDirOverride() != THAimingDirs.NONE)
			{
				mAimingDir = mCurrentState.GetAimingDirOverride();
				return;
			}

			// If they're attacking, keep the general direction but do not react to input,
			// so that we don't interrupt things.
			if (IsAttacking())
				return;

			if (mInput.ActionDown(THInputActions.Left) || mInput.ActionDown(THInputActions.Right))
			{
				if (mInput.ActionDown(THInputActions.Up))
				{
					mAimingDir = THAimingDirs.UH;
				}
				else if (mInput.ActionDown(THInputActions.Down))
				{
					mAimingDir = THAimingDirs.DH;
				}
				else
				{
					mAimingDir = THAimingDirs.H;
				}
			}
			else
			{
				if (mInput.ActionDown(THInputActions.Up))
				{
					mAimingDir = THAimingDirs.U;
				}
				else if (mInput.ActionDown(THInputActions.Down))
				{
					mAimingDir = THAimingDirs.D;
				}
				else
				{
					mAimingDir = THAimingDirs.H;
				}
			}
		}

		/// <summary>
		/// A change of angle restarts an 8-frame blend from the current smoothed vector, and muzzle
		/// offsets blend the same way. Blending vectors turns through the short arc. When the blend
		/// passes through the origin, the angle holds: right to left crosses (0, 0) halfway.
		/// startAnalogAimingVector holds the target vector.
		/// </summary>
		internal void UpdateAimingAngle(float elapsedFrames)
		{
			ComputeAimingAngleAndFlip(out mEffectiveAimingAngle, out mAnalogAimingAngle, out mAimingFlip);
			
			Vector2 muzzleOffset = ((THSprite)mSprite).GetAttachmentOffset("Muzzle0");
			mMuzzlePos = mSprite.GetPosition() + muzzleOffset;

			Vector2 startAnalogAimingVector = THUtil.GetVectorFromAngle(mTargetAimingAngle);
			Vector2 targetAnalogAimingVector = THUtil.GetVectorFromAngle(mEffectiveAimingAngle);
			Vector2 myLastAimingVector = THUtil.GetVectorFromAngle(mSmoothedAimingAngle);

			if (mEffectiveAimingAngle != mTargetAimingAngle)
			{
				mTargetAimingAngle = mEffectiveAimingAngle;
				startAnalogAimingVector = targetAnalogAimingVector;
				mStartAimingVector = myLastAimingVector;
				mSmoothedAimingFrameCount = 0;
			}

			if (muzzleOffset != mTargetMuzzleOffset)
			{
				mStartMuzzleOffset = mSmoothedMuzzleOffset;
				mTargetMuzzleOffset = muzzleOffset;
				mSmoothedMuzzleFrameCount = 0;
			}

			if (myLastAimingVector != startAnalogAimingVector)
			{
				mSmoothedAimingFrameCount += elapsedFrames;
				float frac = mSmoothedAimingFrameCount / 8;
				frac = MathHelper.Min(frac, 1.0f);

				// Must lerp as a vector, to avoid ambiguities.
				myLastAimingVector = Vector2.Lerp(mStartAimingVector, startAnalogAimingVector, frac);
				if (myLastAimingVector != Vector2.Zero)
					mSmoothedAimingAngle = THUtil.GetAngleFromVector(myLastAimingVector);
			}

			if (mSmoothedMuzzleOffset != mTargetMuzzleOffset)
			{
				mSmoothedMuzzleFrameCount += elapsedFrames;
				float frac = mSmoothedMuzzleFrameCount / 8;
				frac = MathHelper.Min(frac, 1.0f);

				// Must lerp as a vector, to avoid ambiguities.
				mSmoothedMuzzleOffset = Vector2.Lerp(mStartMuzzleOffset, mTargetMuzzleOffset, frac);
			}

			mSmoothedMuzzlePos = mSprite.GetPosition() + mSmoothedMuzzleOffset;
		}

		public THAimingDirs GetLastAimingDir()
		{
			return mLastAimingDir;
		}

		/// <summary>
		/// Dead or stunned heroes only clear mMovingDir. Otherwise throttle and facing come from
		/// input (stair remaps included), a turn is rejected mid-attack if the item forbids it,
		/// then aiming updates.
		/// </summary>
		protected void UpdateAimingAndFacing(float elapsedFrames)
		{
			mLastFacing = mFacing;
			mLastAimingDir = mAimingDir;

			if (!mIsAlive || mDamageStunFrames > 0)
			{
				mMovingDir = THFacingDirs.None;
				return;
			}

			THInput input = mInput;

			bool moveRight = input.ActionDepressed(THInputActions.Right);
			bool moveLeft = input.ActionDepressed(THInputActions.Left);
			bool pressedRight = input.ActionDown(THInputActions.Right);
			bool pressedLeft = input.ActionDown(THInputActions.Left);

			float throttle = 0.0f;
			if (pressedRight)
			{
				throttle = input.GetAnalogValue(THInputActions.Right);
			}
			else if (pressedLeft)
			{
				throttle = input.GetAnalogValue(THInputActions.Left);
			}

			// While a stair remap is active, holding the entry key counts as the mapped direction
			// and contributes its analog value.
			if (mStairsRemapInput != THInputActions.NONE)
			{
				if (mStairsRemapInput == THInputActions.Down)
				{
					if (input.ActionDown(THInputActions.Down))
					{
						if (mStairsRemapOutput == THInputActions.Left)
						{
							pressedLeft = true;
						}
						else if (mStairsRemapOutput == THInputActions.Right)
						{
							pressedRight = true;
						}

						throttle = Math.Max(throttle, input.GetAnalogValue(THInputActions.Down));
					}
					else
					{
						mStairsRemapInput = THInputActions.NONE;
					}
				}
				else if (mStairsRemapInput == THInputActions.Up)
				{
					if (input.ActionDown(THInputActions.Up))
					{
						if (mStairsRemapOutput == THInputActions.Left)
						{
							pressedLeft = true;
						}
						else if (mStairsRemapOutput == THInputActions.Right)
						{
							pressedRight = true;
						}

						throttle = Math.Max(throttle, input.GetAnalogValue(THInputActions.Up));
					}
					else
					{
						mStairsRemapInput = THInputActions.NONE;
					}
				}
			}

			// Outside worlds treat any nonzero throttle as full. Speed is throttle times (max +
			// 0.1), clamped. With max 2, throttle 0.5 gives 1.05, and throttle 0 is raised to the
			// 0.5 minimum.
			if (mInputOverride != null)
			{
				mThrottle = mThrottleOverride;
			}
			else
			{
				mThrottle = MathHelper.Clamp(throttle, 0.0f, 1.0f);
			}

			if (mCurrentWorldType == THWorldLayerType.Outside && mThrottle != 0.0f)
				mThrottle = 1.0f;

			mAmbulationSpeed = mThrottle * (mMaxAmbulationSpeed + 0.1f);
			mAmbulationSpeed = MathHelper.Clamp(mAmbulationSpeed, mMinAmbulationSpeed, mMaxAmbulationSpeed);

			// ActionDepressed results decide first. After that a single held direction decides,
			// and holding both keeps the previous mMovingDir.
			if (moveRight)
			{
				SetFacing(THFacingDirs.Right);
				mMovingDir = THFacingDirs.Right;
			}
			else if (moveLeft)
			{
				SetFacing(THFacingDirs.Left);
				mMovingDir = THFacingDirs.Left;
			}
			else
			{
				if (!pressedRight && pressedLeft)
				{
					// Update facing to reflect walk, but don't update position.
					mMovingDir = THFacingDirs.Left;
					SetFacing(THFacingDirs.Left);
				}
				else if (pressedRight && !pressedLeft)
				{
					// Update facing to reflect walk, but don't update position.
					mMovingDir = THFacingDirs.Right;
					SetFacing(THFacingDirs.Right);
				}
				else if (!pressedRight && !pressedLeft)
				{
					mMovingDir = THFacingDirs.None;
				}
			}

			// A turn plays the surface rustle. A running attack is interrupted when allowed; if it
			// can neither be interrupted nor turned, the facing reverts.
			if (mLastFacing != mFacing)
			{
				mCurrentSurfaceEffect.PlayRustle(mPosition);

				// Support turnaround while attacking.
				bool canInterrupt = CanInterruptAttack();
				bool canChangeFacing = CanChangeFacing();
				if (canInterrupt)
				{
					InterruptAttack();
				}

				if (!canInterrupt && !canChangeFacing)
				{
					SetFacing(mLastFacing);
				}
			}

			mSprite.SetFacing(mFacing);

			UpdateAimingDir(elapsedFrames);
			THAimingSprite aimingSprite = (THAimingSprite)mSprite;
			aimingSprite.SetAiming(mAimingDir);
			aimingSprite.SetAmbulationSpeed(mAmbulationSpeed);

			if (mLastAimingDir != mAimingDir)
			{
				if (CanInterruptAttack())
				{
					InterruptAttack();
				}
			}
		}
		
		/// <summary>
		/// Invincibility can dip below 0 for one frame before it is zeroed. On updates of 2 or more
		/// frames the sprite toggles each time. Otherwise visibility follows mDamageFlashFrames mod
		/// 2: 74.5 shows the sprite and 73.2 hides it.
		/// </summary>
		protected void UpdateCoolDownAndInvincibility(float elapsedFrames)
		{
			if (mWeaponCoolDown > 0.0f)
			{
				mWeaponCoolDown = Math.Max(0, mWeaponCoolDown - elapsedFrames);
			}

			if (mInvincibilityFrames > 0)
			{
				mInvincibilityFrames -= elapsedFrames;
			}
			else
			{
				mInvincibilityFrames = 0;
			}

			if (mDamageFlashFrames > 0)
			{
				// Toggle every update on long frames to prevent a double-image artifact.
				if (elapsedFrames >= 1.999999f)
				{
					mSprite.SetVisible(!mSprite.GetVisible());
				}
				else
				{
					float frac = mDamageFlashFrames % 2;
					mSprite.SetVisible(frac < 1.0f);
				}
			}
			else
			{
				mSprite.SetVisible(true);
			}
			
		}

		/// <summary>
		/// Off stairs, looks for a stair tile near the feet and snaps or blends onto it. On stairs,
		/// continues the blend or tries to leave.
		/// </summary>
		internal void UpdateOnStairsState(float elapsedFrames)
		{
			var room = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			if (!mIsOnStairs)
			{
				bool didDown = false;
				bool didUp = false;
				// LockPosition suppresses Up and Down here.
				if (!GetInput().ActionDown(THInputActions.LockPosition))
				{
					didDown = mInput.ActionDown(THInputActions.Down);
					didUp = mInput.ActionDown(THInputActions.Up);
				}
				bool passableBelow = room.GetPointPassable(mPosition.X, mPosition.Y + 1.0f);

				// The search rectangle is relative to the feet: 2 px to each side by default, or 8
				// px with Down or Up. Up looks 2 px above the feet, 3 px tall when the space below
				// is passable. Standing still while pressing multiplies the reach by 1.5, to 12
				// px.
				RectangleF searchBounds;
				float distance = 2.0f;
				searchBounds.Y = 0.0f;
				searchBounds.Height = distance;
				if (didDown)
				{
					distance = 8.0f;
					searchBounds.Y = 0.0f;
					searchBounds.Height = 2.0f;
				}
				else if (didUp)
				{
					distance = 8.0f;
					searchBounds.Y = -2.0f;
					searchBounds.Height = 2.0f;
					if (passableBelow)
					{
						searchBounds.Height = 3.0f;
					}
				}
				if ((didDown || didUp) && mMovingDir == THFacingDirs.None)
				{
					distance *= 1.5f;
				}
				searchBounds.X = -distance;
				searchBounds.Width = distance * 2;
				mLastStairSearchBounds = searchBounds;
				searchBounds.Offset(mPosition);


				int tileIndex;
				Vector2 tileCenter;
				Vector2 tileOrigin;
				room.GetStairTileIndex(mPosition.X, mPosition.Y, searchBounds, out tileIndex, out tileCenter, out tileOrigin);
				// No stair tile in range clears mJustExitedStairs. Entering also needs open space
				// below or a pressed key.
				if (tileIndex == -1)
				{
					mJustExitedStairs = false;
				}
				else if (!mJustExitedStairs && (passableBelow || didDown || didUp))
				{
					// Beyond 2 px, a blend starts that lasts one frame per pixel, tripled while
					// crouch-walking: 6 px takes 6 frames, or 18. Anything closer snaps straight
					// to the tile centre.
					float actualDistance = (mPosition - tileCenter).Length();
					if (actualDistance > 2.0f)
					{
						mStairBlendFrames = 0;
						mTotalStairBlendFrames = actualDistance;
						mStairBlendDistance = actualDistance;
			            if (mCurrentState == GetState(THHeroStates.CROUCHWALK))
			            {
			                mTotalStairBlendFrames *= 3.0f;
			            }
					}
					else
					{
						SetPosition(tileCenter);
					}

					Vector2 stairSlope = room.GetStairSlope(tileIndex);
					SetIsOnStairs(true, stairSlope);

					// Negative slope Y: with no open space below, Down maps to Left and Up to
					// Right. Down or open space faces left, and Up faces right. Positive slope
					// mirrors all of this.
					if (stairSlope.Y < 0.0f)
					{
						if (!passableBelow)
						{
							if ((mInput.ActionDown(THInputActions.Down) && didDown))
							{
								mStairsRemapInput = THInputActions.Down;
								mStairsRemapOutput = THInputActions.Left;
							}
							else if ((mInput.ActionDown(THInputActions.Up) && didUp))
							{
								mStairsRemapInput = THInputActions.Up;
								mStairsRemapOutput = THInputActions.Right;
							}
						}

						if (didDown || passableBelow)
						{
							SetFacing(THFacingDirs.Left);
							mSprite.SetFacing(THFacingDirs.Left);
							mMovingDir = THFacingDirs.Left;
						}
						else if (didUp)
						{
							SetFacing(THFacingDirs.Right);
							mSprite.SetFacing(THFacingDirs.Right);
							mMovingDir = THFacingDirs.Right;
						}
					}
					else if (stairSlope.Y > 0.0f)
					{
						if (!passableBelow)
						{
							if ((mInput.ActionDown(THInputActions.Down) && didDown))
							{
								mStairsRemapInput = THInputActions.Down;
								mStairsRemapOutput = THInputActions.Right;
							}
							else if ((mInput.ActionDown(THInputActions.Up) && didUp))
							{
								mStairsRemapInput = THInputActions.Up;
								mStairsRemapOutput = THInputActions.Left;
							}
						}

						if (didDown || passableBelow)
						{
							SetFacing(THFacingDirs.Right);
							mSprite.SetFacing(THFacingDirs.Right);
							mMovingDir = THFacingDirs.Right;
						}
						else if (didUp)
						{
							SetFacing(THFacingDirs.Left);
							mSprite.SetFacing(THFacingDirs.Left);
							mMovingDir = THFacingDirs.Left;
						}
					}
				}
			}
			else
			{
				// The allowed distance to the tile centre shrinks linearly. A 6 px start at frac
				// 0.5 allows 3 px, and the hero is pulled in only if farther. If the tile is lost,
				// a retry uses half the search width as radius, then the hero snaps or exits.
				if (mTotalStairBlendFrames > 0)
				{
					mStairBlendFrames += elapsedFrames;
					float frac = mStairBlendFrames / mTotalStairBlendFrames;
					if (frac > 1.0f)
					{
						frac = 1.0f;
						mTotalStairBlendFrames = 0;
						mStairBlendFrames = 0;
					}

					int tileIndex;
					Vector2 tileCenter;
					Vector2 tileOrigin;
					RectangleF searchBounds = mLastStairSearchBounds;
					searchBounds.Offset(mPosition);
					room.GetStairTileIndex(mPosition.X, mPosition.Y, searchBounds, out tileIndex, out tileCenter, out tileOrigin);
					if (tileIndex != -1)
					{
						Vector2 toCenter = (mPosition - tileCenter);
						float actualDistance = toCenter.Length();
						float desiredDistance = (1.0f - frac) * mStairBlendDistance;
						if (actualDistance > desiredDistance)
						{
							Vector2 newPosition = tileCenter + Vector2.Normalize(toCenter) * desiredDistance;
							SetPosition(newPosition);
						}
					}
					else
					{
						room.GetStairTileIndex(mPosition.X, mPosition.Y, mLastStairSearchBounds.Width * 0.5f, out tileIndex, out tileCenter, out tileOrigin);
						
						mTotalStairBlendFrames = 0;
						mStairBlendFrames = 0;

						if (tileIndex == -1)
						{
							AttemptStairExit();
						}
						else
						{
							SetPosition(tileCenter);
						}
					}
				}
				else
				{
					AttemptStairExit();
				}
			}
		}

		/// <summary>
		/// Only when not blending: if no stair tile lies within 0.1 px, the hero leaves the stairs.
		/// mJustExitedStairs then blocks immediate re-entry.
		/// </summary>
		internal bool AttemptStairExit()
		{
			if (mIsOnStairs && mTotalStairBlendFrames == 0)
			{
				Vector2 slope = GetStairSlope();

				// Check if near bottom.
				float distance = 0.1f;
				int tileIndex;
				Vector2 tileCenter;
				Vector2 tileOrigin;
				DalviLin.GetGameplay().GetCurrentTileMapGroup().GetStairTileIndex(mPosition.X, mPosition.Y, distance, out tileIndex, out tileCenter, out tileOrigin);
				if (tileIndex == -1)
				{
					SetIsOnStairs(false, Vector2.Zero);
					mJustExitedStairs = true;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Reads the global input, not the hero's copy. Menu, Map and item select are exclusive in
		/// that order, and all are blocked in cutscenes. Item select also needs usable items and a
		/// hero that is not firing.
		/// </summary>
		protected virtual void UpdateUIInput()
		{
			THInput input = DalviLin.mGame.mInput;
			if (input.ActionDepressed(THInputActions.Menu) && !DalviLin.mGame.GetUIStateManager().IsInCutscene())
			{
				THDebug.Print(THLogPriority.DEBUG, "Hero " + GetHeroType() + " opening pause menu.");
				var pauseMenu = new THPauseMenuState();
				DalviLin.mGame.AddUIState(pauseMenu);
			}
			else if (input.ActionDepressed(THInputActions.Map) && !DalviLin.mGame.GetUIStateManager().IsInCutscene())
			{
				var inventoryScreen = new THInventoryScreenState(DalviLin.mGame.GetCurrentSave().mLastMapSubScreen);
				DalviLin.mGame.AddUIState(inventoryScreen);
			}
			else if (input.ActionDepressed(THInputActions.ItemSelect) && mSaveData.GetUsableItems(mHeroType).Count > 0 && !DalviLin.mGame.GetUIStateManager().IsInCutscene())
			{
				if (!IsFiring())
				{
					THItemSelectState itemSelect = new THItemSelectState();
					DalviLin.mGame.AddUIState(itemSelect);
				}
			}
		}

		internal bool GetUsedButtonPromptThisFrame()
		{
			return mUsedButtonPromptThisFrame;
		}

		/// <summary>
		/// After the delay, stamina regains 1 point per frame up to the maximum. For example, 60
		/// frames after spending down to 10, one more frame brings it to 11.
		/// </summary>
		internal virtual void UpdateStamina(float elapsedFrames)
		{
			mStaminaRecoverFrames -= elapsedFrames;
			if (mStaminaRecoverFrames <= 0)
			{
				mStaminaRecoverFrames = 0;
				mStaminaPoints = Math.Min(mStaminaPoints + 1 * elapsedFrames, mSaveData.GetMaxStaminaPoints());
			}
		}

		/// <summary>
		/// Clears the per-frame fire flags, then picks at most one item to fire. Push-back is
		/// accumulated and trigger regions are checked afterwards. A paused hero or paused input
		/// skips everything after the reset.
		/// </summary>
		internal void UpdateWeaponInputAndTriggers()
		{
			for (int i = 0; i < mAllItems.Count; i++)
			{
				mAllItems[i].SetFiredThisFrame(false);
			}
			mItemFiredThisFrame = null;

			mUsedButtonPromptThisFrame = false;
			if (mPaused || mInput.GetPaused())
				return;

			if (mPaused || mInput.GetPaused())
				return;

			// A prompt that consumed Item1 blocks firing this frame through CanFire.
			if (DalviLin.GetGameplay().GetButtonPrompt().UpdateInput(this) == THInputActions.Item1)
			{
				mUsedButtonPromptThisFrame = true;
			}

			if (CanInterruptAttack())
			{
				ulong inputTest = (ulong)THInputActions.ItemQuickSelect1;
				// Nine quick-item actions are assumed to be consecutive bits starting at
				// ItemQuickSelect1; the shift walks them in order.
				for (int i = 0; i < 9; ++i)
				{
					if (DalviLin.mGame.mInput.ActionDepressed((THInputActions)inputTest))
					{
						string itemName = DalviLin.mGame.GetCurrentSave().GetItemQuickSelect(i);
						mScheduledWeapon = this.GetItem(itemName);
					}

					inputTest <<= 1;
				}

				if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.UseSelected))
				{
					string lastSelectedItem = DalviLin.mGame.GetCurrentSave().GetLastSelectedItem(GetHeroType());
					if (lastSelectedItem != null)
					{
						mScheduledWeapon = this.GetItem(lastSelectedItem);
					}
				}

				// A scheduled request takes priority over slot buttons. If it cannot fire, the
				// generic invalid sound plays and the request is dropped.
				if (mScheduledWeapon != null)
				{
					if (CanFire(mScheduledWeapon))
					{
						mItemFiredThisFrame = mScheduledWeapon;
						mScheduledWeapon = null;
					}
					else
					{
						mScheduledWeapon = null;
						DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
					}
				}
				else
				{
					for (int i = 0; i < 5; i++)
					{
						THInputActions action = mInput.GetActionFromItemIndex(i);
						if (mInput.ActionDepressed(action) && CanFire(i))
						{
							if (mEquippedItems[i] != null)
							{
								mItemFiredThisFrame = mEquippedItems[i];
								break;
							}
						}
					}
				}

				// A newly chosen item interrupts the previous one before becoming the latest.
				if (mItemFiredThisFrame != null)
				{
					mItemFiredThisFrame.SetFiredThisFrame(true);
					if (mMostRecentlyUsedItem != null)
					{
						mMostRecentlyUsedItem.Interrupt();
					}
					mMostRecentlyUsedItem = mItemFiredThisFrame;
					OnItemUsed(mMostRecentlyUsedItem);
				}
			}

			// UpdateInternal zeroes mPushVector only after the state update, so the sum built here
			// is visible to that update.
			for (int i = 0; i < mEquippedItems.Length; i++)
			{
				if (mEquippedItems[i] != null)
				{
					mPushVector += mEquippedItems[i].GetWielderPushBack();
				}
			}

			DalviLin.GetGameplay().GetCurrentRoom().CheckTriggerRegions();
		}

		/// <summary>
		/// The strobe starts after 30 charge frames and speeds up until 60. At 45 frames the lerp
		/// is 0.5 and the frequency 0.25125. Below 30 frames the phase holds; with no charge, both
		/// values reset.
		/// </summary>
		private void UpdateWeaponCharge(float elapsedFrames)
		{
			float frequency = 0;
			if (mWeaponChargeFrames > 0)
			{
				float delay = 30;
				if (mWeaponChargeFrames >= delay)
				{
					mWeaponStrobeLerp = (float)(mWeaponChargeFrames - delay) / (60 - delay);
					mWeaponStrobeLerp = MathHelper.Clamp(mWeaponStrobeLerp, 0.0f, 1.0f);
					frequency = MathHelper.Lerp(0.0025f, 0.5f, mWeaponStrobeLerp);
					mWeaponStrobeFrames += elapsedFrames * frequency;
				}
				else
				{
					mWeaponStrobeLerp = 0;
				}
			}
			else
			{
				mWeaponStrobeFrames = 0;
				mWeaponStrobeLerp = 0;
			}
		}

		internal virtual void UpdateFootsteps()
		{
		}

		/// <summary>
		/// Until Liru is owned, the field's time scale changes animation speed.
		/// </summary>
		protected override void UpdateSprite(float elapsedFrames)
		{
			if (mSaveData.GetHasLiru())
			{
				mSprite.Update(elapsedFrames);
			}
			else
			{
				// Field time scaling only applies until lirus are picked up.
				mSprite.Update(elapsedFrames * mCurrentFieldEffect.GetTimeScale());
			}
		}

		/// <summary>
		/// Input and item choice run before the state update, and the base update runs before mount
		/// handling and effects. Safety checks come before aiming, and firing comes before item
		/// updates.
		/// </summary>
		protected override void UpdateInternal(float elapsedFrames)
		{
			mTotalFrameCount++;

			if (mSwallowNPC != null)
			{
				mPosition = mSwallowNPC.GetPosition() + mSwallowNPCDelta;
				base.UpdateInternal(elapsedFrames);
				return;
			}

			// A hero whose recorded world differs from the current room's layer skips the whole
			// update, base update included.
			if (mCurrentWorldName != DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().GetName())
				return;

			// If paused mid-flash, visibility is forced on so the hero does not freeze while
			// hidden.
			if (mPaused)
			{
				if (mDamageFlashFrames > 0)
				{
					mSprite.SetVisible(true);
				}
			}
			else
			{
				if (!mInput.GetPaused())
				{
					if (mInputOverride != null)
					{
						mInput.CopyStateFrom(mInputOverride);
					}
					else
					{
						mInput.CopyStateFrom(DalviLin.mGame.mInput);
					}
				}

				UpdateCoolDownAndInvincibility(elapsedFrames);

				// Respond to walk, aim, and item input.
				UpdateAimingAndFacing(elapsedFrames);
				UpdateWeaponInputAndTriggers();
				UpdateWeaponCharge(elapsedFrames);

				if (GetIsActiveHero())
				{
					if (mInputOverride == null)
					{
						UpdateUIInput();
					}
				}
			}

			var room = DalviLin.GetGameplay().GetCurrentRoom();
			var roomLayer = room.GetWorldLayer();
			// Records a good position only when the bounding rectangle lies inside the room and
			// the collision shape overlaps no solid tile.
			if (GetIsActiveHero())
			{// Out of bounds check.
				
				var worldBounds = GetWorldCollisionBounds();
				RectangleF playerBounds = worldBounds.CreateBoundingRect();
				if (roomLayer.GetPixelBounds().Contains((Rectangle)playerBounds) && !THRectanglePhysics.ComputeStaticCollidableToTileCollision(roomLayer.GetTileMapGroup(), worldBounds))
				{
					mLastKnownGoodPosition = mPosition;
					mLastKnownGoodFrame = mTotalFrameCount;
				}

				DalviLin.mGame.GetCurrentSave().VisitPosition(mPosition);

				// Lowhealth beep.
				if (!mPaused && !mInput.GetPaused())
				{
					room.UpdateCameraBoundsAgainst(mSprite);
					
					// Below 20% health, a beep plays on each new even quarter-beat, scaled by the
					// track's multiplier. After 8 beeps the volume falls: a count of 12 gives 0.5,
					// mapped to 0.665, and from 16 on it stays at 0.33.
					if (GetHitPoints() / (float)GetMaxHitPoints() < 0.20f)
					{
						float multiplier = 1;
						var track = DalviLin.mGame.mAudio.GetCurrentTrack();
						if (track != null)
						{
							multiplier = track.mLowHealthMultiplier;
						}
						
						int lastBeat = (int)(DalviLin.mGame.mAudio.GetLastBeatCount() * 4 * multiplier);
						int beat = (int)(DalviLin.mGame.mAudio.GetBeatCount() * 4 * multiplier);
						if (beat % 2 == 0)
						{
							if (beat > lastBeat)
							{
								float volume = 1.0f;
								if (mLowHealthBeepCount > 8)
								{
									volume = 1.0f - ((mLowHealthBeepCount - 8) / 8.0f);
								}
								volume = MathHelper.Clamp(volume, 0, 1.0f);
								volume = MathHelper.Lerp(0.33f, 1.0f, volume);
								
								DalviLin.mGame.mAudio.mLowHealthBeepSound.SetVolume(volume);
								DalviLin.mGame.mAudio.mLowHealthBeepSound.Play();
								mLowHealthBeepCount++;
							}
						}
					}
					else
					{
						mLowHealthBeepCount = 0;
					}
				}
			}

			// Check ground NPC dismount.
			if (mGroundNPC != null)
			{
				THHeroState state = (THHeroState)mCurrentState;
				if (state.GetStateType() == THHeroStates.LEDGEGRAB)
				{
					((THHeroLedgeGrabState)state).SnapToGrabPoint(5.0f);
				}
				else
				{
					// Move people along the ground.
					Vector2 groundPosition = mGroundNPC.GetPosition();
					Vector2 groundDelta = (groundPosition - mGroundNPC.GetLastPosition());
					mPosition += groundDelta;

					Vector2 relativeGroundPosition = mPosition - groundPosition;
					mGroundNPCDelta = relativeGroundPosition;
					mGroundNPCDelta.X = (float)Math.Round(mGroundNPCDelta.X);
					mGroundNPCDelta.Y = (float)Math.Round(mGroundNPCDelta.Y);

					var worldBounds = mGroundNPC.GetWorldCollisionBounds();
					RectangleF groundBounds = worldBounds.CreateBoundingRect();
					mPosition.Y = groundBounds.Top;
				}

				mSprite.SetPosition(mPosition);
			}

			UpdateSmoothedPosition(elapsedFrames);

			// The state's Update returns the state for the next frame; mLastState keeps the one
			// that just ran.
			if (!mPaused)
			{
				if (mCurrentState != null)
				{
					mLastState = mCurrentState;

					// Update active hero state.
					if (mSaveData.GetHasLiru())
					{
						mCurrentState = mCurrentState.Update(elapsedFrames);
					}
					else
					{
						mCurrentState = mCurrentState.Update(elapsedFrames * mCurrentFieldEffect.GetTimeScale());
					}
				}
			}
			base.UpdateInternal(elapsedFrames);

			// Dismount runs before mount, after the base movement, so each pending change applies
			// once.
			if (mGroundNPCDirty)
			{
				if (mPreviousGroundNPC != null)
				{
					OnNPCDismount(mPreviousGroundNPC);
					mPreviousGroundNPC = null;
				}

				if (mGroundNPC != null)
				{
					OnNPCMount(mGroundNPC);
				}

				mGroundNPCDirty = false;
				mSprite.SetPosition(mPosition);
			}
			
			ComputeFieldAndSurfaceEffects(room, roomLayer.GetTileMapGroup());
			// Bubble particles are clipped, in screen coordinates, to the visible part of the
			// current field. Clipping is off when no particles are alive.
			if (mBubbleSpawner != null)
			{
				mBubbleSpawner.SetPosition(mPosition);

				// Set up scissors rect.
				var spawnerBounds = mBubbleSpawner.GetBuffer();
				if (spawnerBounds.GetAliveCount() > 0)
				{
					spawnerBounds.EnableScissorRect(true);
					THCamera camera = DalviLin.GetGameplay().GetCamera();
					RectangleF newScissorRect = (RectangleF)Rectangle.Intersect(camera.GetPixelBounds(), (Rectangle)mCurrentFieldBounds);
					newScissorRect.Location -= camera.GetTopLeft();
					spawnerBounds.SetScissorRect((Rectangle)newScissorRect);
				}
				else
				{
					spawnerBounds.EnableScissorRect(false);
				}
			}

			if (mClippedFootstepSpawner != null)
			{
				var spawnerBounds = mClippedFootstepSpawner.GetBuffer();
				if (spawnerBounds.GetAliveCount() > 0)
				{
					spawnerBounds.EnableScissorRect(true);
					THCamera camera = DalviLin.GetGameplay().GetCamera();
					RectangleF newScissorRect = (RectangleF)Rectangle.Intersect(camera.GetPixelBounds(), (Rectangle)mCurrentFieldBounds);
					newScissorRect.Location -= camera.GetTopLeft();
					spawnerBounds.SetScissorRect((Rectangle)newScissorRect);
				}
				else
				{
					spawnerBounds.EnableScissorRect(false);
				}
			}

			// Stamina and effects update only for a living hero that is not dying. Movement
			// effects also need nonzero velocity in RUN or CROUCHWALK.
			if (mIsAlive && !mIsDying)
			{
				UpdateStamina(elapsedFrames);
				mCurrentSurfaceEffect.Update(this, mCurrentSurfaceBounds, elapsedFrames);
				mCurrentFieldEffect.Update(this, mCurrentFieldBounds, elapsedFrames);

				if (mVelocity != Vector2.Zero)
				{
					THHeroStates state = ((THHeroState)mCurrentState).GetStateType();
					if (state == THHeroStates.RUN || state == THHeroStates.CROUCHWALK)
					{
						mCurrentSurfaceEffect.UpdateMovement(mPosition, elapsedFrames);
						mCurrentFieldEffect.UpdateMovement(mPosition, elapsedFrames);
					}
				}
			}

			// Leaving the room sends the active hero back to the last good position. So does a
			// centre inside solid tiles, except in ZIP and NANOCLOUD.
			if (mPaused)
			{
				((THAimingSprite)mSprite).SetAiming(mLastAimingDir);
			}
			else if (GetIsActiveHero())
			{
				
				var worldBounds = GetWorldCollisionBounds();
				RectangleF playerBounds = worldBounds.CreateBoundingRect();
				if (!roomLayer.GetPixelBounds().Contains((Rectangle)playerBounds))
				{
					SetPosition(mLastKnownGoodPosition);
				}
				else
				{
					THHeroStates stateType = GetStateType();

					// handle safety!
					THCollisionResults collisionResults;
					if (stateType != THHeroStates.ZIP && stateType != THHeroStates.NANOCLOUD &&
						THPhysics.ComputePointCollision(worldBounds.GetCenter(), roomLayer.GetTileMapGroup(), out collisionResults))
					{
						SetPosition(mLastKnownGoodPosition);
					}
				}
			}

			UpdateAimingAngle(elapsedFrames);

			// Update all items.
			mPushVector = Vector2.Zero;
			// Fires after the aiming update, so it uses this frame's angle and muzzle.
			if (!mPaused && !mInput.GetPaused() && mItemFiredThisFrame != null)
			{
				FireWeapon(mItemFiredThisFrame);
			}
			
			foreach (var item in mAllItems)
			{
				if (item.RequiresUpdate())
				{
					// Items get their fire permission plus both raw and smoothed aim data.
					item.Update(elapsedFrames, CanFire(item), this, mMuzzlePos, mSmoothedMuzzlePos, mVelocity, mEffectiveAimingAngle, mSmoothedAimingAngle, mAimingFlip);
				}
			}

			// A flashlight must exist by this point.
			mClipOnFlashlight.Update(elapsedFrames);
		}
	}
}
