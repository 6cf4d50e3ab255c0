/*
 * Implements the drone as a hero the player steers in place of the THIndra character. The
 * constructor registers its states, and TakeControl, Deploy and BeginProjectileFlight hand the
 * drone the camera, input and gameplay hero slot, while ReturnToIndra and OnIndraDeath give them
 * back. RebuildInventory rebuilds the sprite and weapon list from save data, and it runs again
 * after slot remapping. The breach handlers only reload the sprite and notify the weapons. Hit
 * points are read from and written to the save data. A zip charge counter is compared against a
 * set of thresholds that drive the charging vortex and the strobe shading, and EnterZip can start
 * a timed turbo phase that damages characters and tiles and grants invincibility.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	class THDrone : THHero
	{
		// particles
		THNanoSwarm mSpawnSwarm;
		THNanoSwarm mTransformSwarm;

		// sounds
		internal THSoundEffect mEmergeSound;
		internal THSoundEffect mReturnToIndraSound;
		internal THSoundEffect mZipTurboSound;

		/// <summary>
		/// Assigned by RebuildInventory when the item named ArmEskiri is present; Die and BreakZip
		/// do nothing zip-related while it is null.
		/// </summary>
		internal THSilkLine mSilkLine;

		// turbo zip
		float mZipChargeFrames;
		/// <summary>
		/// Phase value passed to the strobe shader. UpdateInternal adds elapsed frames times a rate
		/// between 1/400 and 1/8 each update, so a higher rate advances it faster.
		/// </summary>
		float mZipStrobeFrames;
		/// <summary>
		/// Remaining frames of the turbo phase. A positive value means turbo is active; EnterZip
		/// sets it to 120 and UpdateInternal counts it down.
		/// </summary>
		float mZipTurboDamageFrames;
		/// <summary>
		/// Fetched from the weapon factory on every RebuildInventory. Together with the tile
		/// destroyer below it deals the turbo damage in ComputeTurboZipDamage.
		/// </summary>
		THWeapon mTurboZipWeapon;
		THWeapon mTurboZipTileDestoyer;

		// visuals
		THSprite mZipChargeSprite;
		/// <summary>
		/// Allocated once, on the first RebuildInventory. Its emission stays at zero except during
		/// turbo frames.
		/// </summary>
		THParticleSpawner mTurboZipSpawner;

		/// <summary>
		/// Frames spent flying, read and written through the accessors below; SetState clears it
		/// for most states.
		/// </summary>
		float mFlightFrames;

		// drone regen rate
		float mRegenCounter;

		/// <summary>
		/// Registers one instance of every state the drone can enter, so SetState can look each one
		/// up by type. RebuildInventory runs before any use of mSprite, since it loads the sprite
		/// through InitializeSprite.
		/// </summary>
		public THDrone(ContentManager content, Vector2 position, THSaveData saveData)
			: base (content, position, saveData, THHeroType.Drone)
		{
			this.AddState(new THHeroDeathState());
			this.AddState(new THHeroEnergyCageState());
			this.AddState(new THHeroFlyState());
			this.AddState(new THHeroHackingState());
			this.AddState(new THDroneHatchState());
			this.AddState(new THHeroIdleState());
			this.AddState(new THHeroJumpState(true));
			this.AddState(new THHeroNanoCloudState());
			this.AddState(new THHeroParalysisState());
			this.AddState(new THDroneProjectileState());
			this.AddState(new THHeroRunState());
			this.AddState(new THHeroWoundState());
			this.AddState(new THDroneZipState());
			
			mMaxAmbulationSpeed = 2f; // needed to allow drone to pick up running
			
			mEmergeSound = DalviLin.mGame.mAudio.CreateSoundEffect("SpitbugSpawn", 2);
			mReturnToIndraSound = DalviLin.mGame.mAudio.CreateSoundEffect("DroneReturnToTrace", 1);
			mJumpSound = DalviLin.mGame.mAudio.CreateSoundEffect("DroneJumpLight", 4);
			mUnderwaterJumpSound = DalviLin.mGame.mAudio.CreateSoundEffect("UnderwaterJump", 4);
			mZipTurboSound = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("ZipTurbo", 1);
			mWoundSound = DalviLin.mGame.mAudio.CreateSoundEffect("DroneWound");	
			// Death reuses the return sound.
			mDeathSound = mReturnToIndraSound;
			
			RebuildInventory();
			
			mSprite.SetPosition(position);
			mSprite.SetCameraFollowOffset(new Vector2(0, -4f));
			
			mZipChargeSprite = new THSprite(DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsData(),
				DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsTexture());
			mZipChargeSprite.PlayAnimation("ChargingVortex1", true);
			mZipChargeSprite.SetTint(new Vector4(0.02f, 0, 1, 1));
			
			mDefaultSurfaceEffect = DalviLin.GetGameplay().GetEffectsManager().GetSurfaceEffect("DroneDefault");
			mCurrentSurfaceEffect = mDefaultSurfaceEffect;
			
			PlayIdleAnim(true);
			// Starting in idle also clears the flight counter through SetState.
			mCurrentState = SetState(THHeroStates.IDLE);
			mClipOnFlashlight = new THClipOnFlashlight(this);
			mClipOnFlashlight.OnRebuildInventory();
		}
		
        internal bool CanFly()
        {
			// Flight needs the unlock in save data and fewer than 180 flight frames. The count
			// goes back to zero only through ResetFlightTimer, SetFlightFrames or SetState.
			return GetSaveData().GetHasDroneFlight() && mFlightFrames < 60*3; // three seconds
        }
        
        internal void ResetFlightTimer()
        {
        	mFlightFrames = 0f;
        }
        
        internal float GetFlightFrames()
        {
        	return mFlightFrames;
        }
        
        internal void SetFlightFrames(float val)
        {
        	mFlightFrames = val;
        }
        
		/// <summary>
		/// Airborne-related states keep the flight counter, so a jump, wound or paralysis in
		/// mid-flight does not restore the 180-frame allowance, while any other state, such as idle
		/// or run, resets it. Example: after 100 frames flown, switching to WOUND leaves 80 frames
		/// of flight.
		/// </summary>
		internal override THCharacterState SetState(THHeroStates state)
		{
			switch(state)
			{
				case THHeroStates.FLY:
				case THHeroStates.JUMP:
				case THHeroStates.PARALYSIS:
				case THHeroStates.WOUND:
					break;
				default:
					ResetFlightTimer();
					break;
			}
			return base.SetState(state);
		}
        
        /// <summary>
        /// Launches the drone from the gun. TakeControl first revives it and makes it the hero. The
        /// camera then follows it with heavy smoothing that is eased off, and the projectile state
        /// is initialised with the gun that fired it.
        /// </summary>
        internal void BeginProjectileFlight(Vector2 position, Vector2 velocity, THDroneGun droneGun)
        {
			mSprite.PlayAnimation("Projectile", true);
			TakeControl();
			
			DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(30);
			DalviLin.GetGameplay().GetCamera().Follow(GetSprite());
			DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
			
			SetPosition(position);
			SetVelocity(velocity);
			// The cast relies on the PROJECTILE state registered in the constructor being a
			// THDroneProjectileState.
			mCurrentState = (SetState(THHeroStates.PROJECTILE) as THDroneProjectileState).Init(this, droneGun);
		}
        
        /// <summary>
        /// Pauses the other character's input, revives the drone and adds it to the current room.
        /// Until the key point KP_DRONEFIRSTUSE is recorded, which the hatch state does, each call
        /// copies slot positions from the other character's equipment onto matching drone items.
        /// </summary>
        internal void TakeControl()
        {
			THIndra indra = DalviLin.GetGameplay().GetIndra();
			indra.SetInputPaused(true);
			if(!indra.DroneControlActive())
			{
				indra.EnableDroneControl(true);
			}

			mIsAlive = true;
			mIsDying = false;
			DalviLin.GetGameplay().GetCurrentRoom().AddHero(this);
			
			SetPaused(false);
			SetVisible(true);
			
			mSaveData.GetEquippedItems(THHeroType.Drone);
			if(!mSaveData.IsCompleted("KP_DRONEFIRSTUSE"))
			{
				string[] equippedItems = mSaveData.GetEquippedItems(THHeroType.Indra);
				THItemFactory factory = DalviLin.mGame.GetItemFactory();
				
				// The slot index is kept, so an item in slot 2 maps to drone slot 2; unrecognised
				// items leave that drone slot unchanged.
				for(int i = 0; i < equippedItems.Length; ++i)
				{
					if(equippedItems[i] == "Iceaxe" || equippedItems[i] == "BronzeAxe")
					{
						mSaveData.EquipItem(THHeroType.Drone, "TetheredCharge", i);
					}
					else if(equippedItems[i] == "ArmUman")
					{
						// The exit item variant depends on the avatar state: normal, trapped as
						// drone, or any other state.
						if(mSaveData.GetAvatarState() == THAvatarState.NORMAL)
						{
							mSaveData.EquipItem(THHeroType.Drone, "ExitDrone", i);
						}
						else if(mSaveData.GetAvatarState() == THAvatarState.TRAPPED_AS_DRONE)
						{
							mSaveData.EquipItem(THHeroType.Drone, "ExitDroneGateBroken", i);
						}
						else
						{
							mSaveData.EquipItem(THHeroType.Drone, "ExitDroneNano", i);
						}
					}
					else if(equippedItems[i] == "ArmMushhus")
					{
						mSaveData.EquipItem(THHeroType.Drone, "ArmMushhusDrone", i);
					}
					else if(equippedItems[i] == "ArmTilhar")
					{
						mSaveData.EquipItem(THHeroType.Drone, "ArmTilharDrone", i);
					}
				}
			}
			
			// Rebuilt after remapping so the new slot items become weapon instances.
			RebuildInventory();
			DalviLin.GetGameplay().SetHero(this);
        }
		/// <summary>
		/// Places the drone and enters the hatch state. The hatch Init may return a different
		/// state, such as a falling jump, which is why its return value becomes mCurrentState.
		/// </summary>
		internal void Deploy(Vector2 position, THDroneHatchConditions hatchConditions)
		{
			DalviLin.GetGameplay().GetIndra().SetDroneFiring(false);
			SetPosition(position);
			mCurrentState = (SetState(THHeroStates.HATCH) as THDroneHatchState).Init(this, hatchConditions);
			SetPaused(false);
			SetVisible(true);
		}
		
		/// <summary>
		/// Cancels every weapon in progress and detaches from any ground NPC. It then marks the
		/// drone not alive and switches it to the death state.
		/// </summary>
		internal void ReturnToIndra()
		{
			foreach(THWeapon weapon in mAllItems)
			{
				if(weapon != null)
				{
					weapon.Interrupt();
				}
			}
			SetGroundNPC(null);
			mReturnToIndraSound.Play(mPosition);
			mIsAlive = false;
			SetState(THHeroStates.DEATH);
		}
		
		/// <summary>
		/// Unlike ReturnToIndra, this does not change state. It pauses drone input, plays the
		/// explosion at the collision centre, and moves both the camera and the hero slot back to
		/// the other character.
		/// </summary>
		internal void OnIndraDeath()
		{
			foreach(THWeapon weapon in mAllItems)
			{
				if(weapon != null)
				{
					weapon.Interrupt();
				}
			}
			SetGroundNPC(null);
			mReturnToIndraSound.Play(mPosition);

			mInput.SetPaused(true);

			Vector2 pos = GetWorldCollisionBounds().GetCenter();
			
			DalviLin.GetGameplay().GetEffectsManager().StartExplosion("DroneSpriteExplosion",
				pos, null, null, THAllegiance.NONE);

			// The distortion effect is added only when graphics detail is above zero.
			if(DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
			{
				DalviLin.GetGameplay().GetEffectsManager().StartExplosion("StaticDeathSpriteDistortion", pos, null, null, THAllegiance.NONE);
			}
			
			DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(30);
			DalviLin.GetGameplay().GetCamera().Follow(DalviLin.GetGameplay().GetIndra().GetSprite());
			DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
			
			DalviLin.GetGameplay().SetHero(DalviLin.GetGameplay().GetIndra());
		}
		
		/// <summary>
		/// Drains the whole pool by subtracting the value GetHitPoints reports, then returns to the
		/// other character. It does nothing when the drone is already dead or dying.
		/// </summary>
		public override void InstaKill()
		{
			if(mIsAlive && !IsDying())
			{
				mSaveData.SubtractDroneHitPoints(GetHitPoints());
				BeginDeath();
				ReturnToIndra();
			}
		}

		/// <summary>
		/// The swarms wrap mSprite, so they are rebuilt after each successful sprite load and the
		/// previous pair is shut down first. A failed load keeps the old swarms.
		/// </summary>
		internal override bool InitializeSprite(ContentManager content, string rootName, string colorScheme)
		{
			bool ret = base.InitializeSprite(content, rootName, colorScheme);
			if(ret)
			{
				// Both swarms are created together, so checking one is enough.
				if(mSpawnSwarm != null)
				{
					mSpawnSwarm.Shutdown();
					mTransformSwarm.Shutdown();
				}
				THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
				Effect indraEffect = DalviLin.GetGameplay().GetIndraEffect();
				// must initialize after sprite initiated
				mSpawnSwarm = new THNanoSwarm(particleManager, mSprite, indraEffect, 16, 16, 4);
				mTransformSwarm = new THNanoSwarm(particleManager, mSprite, indraEffect, 16, 16, 1);
			}
			return ret;
		}
		
		/// <summary>
		/// Reloads the sprite for the current layer, then replaces both item collections with new
		/// ones and refills them.
		/// </summary>
		public override void RebuildInventory()
		{
			THDebug.Print(THLogPriority.DEBUG, "THDrone.RebuildInventory()");
			string colorScheme = null;
			colorScheme = mSaveData.GetColorScheme();
			if(DalviLin.GetGameplay().IsBreach())
			{
				InitializeSprite(DalviLin.GetGameplay().GetContent(), "DroneBreach", colorScheme);
			}
			else
			{
				InitializeSprite(DalviLin.GetGameplay().GetContent(), "Drone", colorScheme);
			}
				
			mAllItems = new List<THWeapon>();
			mAllItemsDictionary = new Dictionary<string, THWeapon>();
			
			// Exactly five drone slots are equipped, so the save data's drone slot array needs at
			// least five entries.
			for(int i = 0; i < 5; ++i)
			{
				EquipItem(mSaveData.GetEquippedItems(THHeroType.Drone)[i], i);
			}
			
			List<THItemData> equippableItems = DalviLin.mGame.GetCurrentSave().GetEquippableItems(THHeroType.Drone);
			List<THItemData> usableItems = DalviLin.mGame.GetCurrentSave().GetUsableItems(THHeroType.Drone);
			List<THItemData> allItems = new List<THItemData>(equippableItems);
			allItems.AddRange(usableItems);
			
			// Every equippable and usable item gets a weapon instance that is told whether the
			// game is in the breach. A repeated name overwrites the dictionary entry but is still
			// added to the list.
			foreach(THItemData item in allItems)
			{
				THWeapon weapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(item.mItemRecord.mName);
				mAllItems.Add(weapon);
				mAllItemsDictionary[item.mItemRecord.mName] = weapon;
				if(DalviLin.GetGameplay().IsBreach())
				{
					weapon.OnBreachEnter();
				}
				else
				{
					weapon.OnBreachExit();
				}
								
				if(item.mItemRecord.mName == "ArmEskiri")
				{
					mSilkLine = weapon as THSilkLine;
				}
				else if(item.mItemRecord.mName == "ArmMushhusDrone")
				{
					mHackingTool = weapon as THHackingTool;
				}
			}
			
			mTurboZipWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("TurboZipWeapon");
			mTurboZipTileDestoyer = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("TurboZipTileDestroyer");
			
			// Allocated once and kept across rebuilds, starting with zero emission.
			if(mTurboZipSpawner == null)
			{
				THParticleManager manager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
				mTurboZipSpawner = manager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), 
					manager.GetSpawnerData("TurboZipSparks"), DalviLin.mGame.GetSpriteEffect());
				mTurboZipSpawner.SetEmissionScale(0);
			}
			
			// The base version runs last, after the item lists are filled.
			base.RebuildInventory();
		}
        internal override void OnTransformTo()
        {
            base.OnTransformTo();
            mIsAlive = true;
            // Integer halving: 7 hit points become 3.
            mSaveData.SetHitPoints(mSaveData.GetHitPoints() / 2);
            DalviLin.GetGameplay().GetEffectsManager().StartExplosion("TransformToDrone", Vector2.Zero,
            	null, this, GetSprite(), null, THAllegiance.NONE);
        }

		protected override void OnItemUsed(THWeapon weapon)
		{
			base.OnItemUsed(weapon);
			
			// Using any item other than the silk line during turbo cancels the turbo.
			if(mZipTurboDamageFrames > 0 && !(weapon is THSilkLine))
			{
				InterruptTurboZip();
			}
		}

		/// <summary>
		/// Swaps to the breach sprite and notifies each weapon; InitializeSprite also rebuilds the
		/// swarms.
		/// </summary>
		internal void OnBreachEnter()
		{
			string colorScheme = null;
			colorScheme = mSaveData.GetColorScheme();
			InitializeSprite(DalviLin.GetGameplay().GetContent(), "DroneBreach", colorScheme);
			foreach(THWeapon weapon in mAllItems)
			{
				weapon.OnBreachEnter();
			}
		}

		/// <summary>
		/// Mirror of OnBreachEnter, loading the normal sprite.
		/// </summary>
		internal void OnBreachExit()
		{
			string colorScheme = null;
			colorScheme = mSaveData.GetColorScheme();
			InitializeSprite(DalviLin.GetGameplay().GetContent(), "Drone", colorScheme);
			foreach(THWeapon weapon in mAllItems)
			{
				weapon.OnBreachExit();
			}
		}
		
		internal override Vector2 GetMouthPosition()
		{
			Vector2 pos = mPosition;
			pos.Y -= 2;
			return pos;
		}

		internal override THNanoSwarm GetSpawnSwarm()
		{
			return mSpawnSwarm;
		}
		internal override THNanoSwarm GetTransformSwarm()
		{
			return mTransformSwarm;
		}

		internal override float GetJumpHeight()
		{
			// A field effect that can drown selects the underwater tuning; the three getters below
			// follow the same rule.
			if(mCurrentFieldEffect.GetCanDrown())
			{
				return GetSaveData().GetDroneUnderwaterJumpHeight();
			}
			return GetSaveData().GetDroneJumpHeight();
		}

		internal override float GetGravity()
		{
			if(mCurrentFieldEffect.GetCanDrown())
			{
				return GetSaveData().GetDroneUnderwaterGravity();
			}
			return GetSaveData().GetDroneGravity();
		}
		internal override float GetJumpReleaseGravity()
		{
			if(mCurrentFieldEffect.GetCanDrown())
			{
				return GetSaveData().GetDroneUnderwaterJumpReleaseGravity();
			}
			return GetSaveData().GetDroneJumpReleaseGravity();
		}
		internal override float GetInitialJumpVelocity()
		{
			if(mCurrentFieldEffect.GetCanDrown())
			{
				return GetSaveData().GetDroneUnderwaterJumpVelocity();
			}
			return GetSaveData().GetDroneJumpVelocity();
		}

		public override int GetHitPoints()
		{
			// When the avatar state is not normal, the drone reports the shared save hit points;
			// only the normal state uses the drone's own pool. The max, add and subtract methods
			// always use the drone pool.
			if(GetSaveData().GetAvatarState() != THAvatarState.NORMAL) // if hosting nano
			{
				return GetSaveData().GetHitPoints();
			}
			return mSaveData.GetDroneHitPoints();
		}
		public override int GetMaxHitPoints()
		{
			return GetSaveData().GetDroneMaxHitPoints();
		}

		public override void Die()
		{
			// A zip in progress is broken and the silk line reverted before the base death runs.
			if(mSilkLine != null)
			{
				BreakZip();
				mSilkLine.RevertToBaseState();
			}
			
			base.Die();
		}

		public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults, THCollisionDirs collisionDir)
		{
			THDamageResult result = THDamageResult.NONE;
			
			// While hatching, the drone takes no damage and NONE is returned. Any damage that
			// lands in other states ends the turbo phase.
			if(mCurrentState != GetState(THHeroStates.HATCH))
			{
				result = base.TakeDamage(weapon, attacker, ref collisionResults, collisionDir);
				if(result != THDamageResult.NONE)
				{
					EndTurboZipDamage();
				}
			}

			return result;
		}
		
		public override void AddHitPoints(int hitPoints)
		{
			mSaveData.AddDroneHitPoints(hitPoints);
		}

		public override void SubtractHitPoints(int damage)
		{
			// Damage is scaled and then truncated: 5 damage with a multiplier of 1.5 subtracts 7.
			mSaveData.SubtractDroneHitPoints((int)(damage * DalviLin.mGame.GetEnemyDamageMultiplier()));
		}
		
		internal void SetZipChargeFrames(float frames)
		{
			mZipChargeFrames = frames;
		}
		
		internal float GetZipChargeFrames()
		{
			return mZipChargeFrames;
		}
		
		/// <summary>
		/// The thresholds here are multiples of the save data's turbo zip charge time T: the vortex
		/// starts at 15T, turbo speed runs from 30T to 60T, the strobe from 40T to 60T, and turbo
		/// damage starts at 40T. With T of 1, a charge of 45 frames strobes and qualifies for turbo
		/// damage.
		/// </summary>
		internal float GetZipChargingVortexBegin()
		{
			return 15*mSaveData.GetTurboZipChargeTime();
		}
		
		internal float GetTurboSpeedBegin()
		{
			return 30*mSaveData.GetTurboZipChargeTime();
		}
		
		internal float GetTurboSpeedEnd()
		{
			return 60*mSaveData.GetTurboZipChargeTime();
		}
				
		internal float GetStrobeBegin()
		{
			return 40*mSaveData.GetTurboZipChargeTime();
		}
		
		internal float GetStrobeEnd()
		{
			return 60*mSaveData.GetTurboZipChargeTime();
		}
		
		internal float GetTurboDamageBegin()
		{
			return 40*mSaveData.GetTurboZipChargeTime();
		}
		
		/// <summary>
		/// Reads the grounded flag before SetState replaces the current state, passes the charge to
		/// the zip state, and clears the charge afterwards. Turbo starts when the charge reached
		/// 40T or the Zaltu flag is set, giving 120 frames of turbo damage and invincibility. The
		/// method always returns true.
		/// </summary>
		internal bool EnterZip()
		{
			bool grounded = mCurrentState.GetGrounded();
			mCurrentState = SetState(THHeroStates.ZIP);
			(mCurrentState as THDroneZipState).Init(this, grounded, mZipChargeFrames);
			if(mZipChargeFrames >= GetTurboDamageBegin() || GetSaveData().GetHasZaltu())
			{
				mZipTurboDamageFrames = 60*2;
				mInvincibilityFrames = 60*2;
				mZipTurboSound.Play(mPosition);
			}
			mZipChargeFrames = 0;
			return true;
		}
		
		/// <summary>
		/// Turbo-specific cleanup runs only when turbo is active; the charge and spark emission are
		/// cleared in every case.
		/// </summary>
		internal void EndTurboZipDamage()
		{
			if(mZipTurboDamageFrames > 0)
			{
				mZipTurboSound.FadeOut();
				mInvincibilityFrames = 0;
				mZipTurboDamageFrames = 0;
			}
			mZipChargeFrames = 0;
			mTurboZipSpawner.SetEmissionScale(0);
		}

		/// <summary>
		/// Detaching the line also ends any turbo, but only when a silk line exists.
		/// </summary>
		internal void BreakZip()
		{
			if(mSilkLine != null)
			{
				EndTurboZipDamage();
				mSilkLine.Detach();
			}
		}
		
		/// <summary>
		/// After turbo is cancelled mid-jump, the sprite switches to the matching standing
		/// animation; a rising jump is held on the last key frame of StandingJump.
		/// </summary>
		internal void InterruptTurboZip()
		{
			EndTurboZipDamage();

			if(GetStateType() == THHeroStates.JUMP)
			{
				if((mCurrentState as THHeroJumpState).GetSubState() == THJumpSubState.FALL)
				{
					mSprite.PlayAnimation("StandingFall", true);
				}
				else
				{
					mSprite.PlayAnimation("StandingJump", true);
					mSprite.SetFrameIndex(mSprite.GetCurrentAnimation().GetKeyFrameCount() - 1);
				}
			}
		}
		

		/// <summary>
		/// Adds half a point per elapsed frame and carries the fraction. For example, 3 frames add
		/// 1 point and leave 0.5, so the next single frame adds another.
		/// </summary>
		internal void UpdateHPRegen(float elapsedFrames)
		{
			mRegenCounter += elapsedFrames * 0.5f;
			if(mRegenCounter >= 1)
			{
				int gain = (int)mRegenCounter;
				mRegenCounter %= 1;
				mSaveData.AddDroneHitPoints(gain);
			}
		}

		internal override void UpdateFootsteps()
		{
			// Footsteps fall on odd key frames, once as each such frame starts, at quarter volume.
			// Running effects also play when ambulation speed is above 1.4.
			if(mSprite.IsNewFrame() && ((mSprite.GetKeyFrameIndex() & 1) == 1))
			{
				THSurfaceEffect effect = GetCurrentSurfaceEffect();
				THSoundEffect footstep = effect.PlayFootstep(GetPosition());
				if(footstep != null)
				{
					footstep.SetVolume(0.25f);
				}
				if(GetAmbulationSpeed() > 1.4f)
				{
					effect.PlayRunningExplosion(this);
					GetCurrentFieldEffect().PlayRunningExplosion(this);
				}
			}
		}
		
		/// <summary>
		/// The hurt bounds are the local hit bounds moved to where the drone will be after this
		/// step (position plus velocity times elapsed frames). They damage characters and tiles
		/// only during turbo.
		/// </summary>
		internal void ComputeTurboZipDamage(Vector2 position, Vector2 velocity, float elapsedFrames)
		{
			if(mZipTurboDamageFrames > 0)
			{
				THCollidable hurtBounds = GetLocalHitBounds();
				hurtBounds.mCenter += position + (velocity * elapsedFrames);
				mTurboZipWeapon.ComputeAOECharacterCollisionAndDamage(this, THAllegiance.FRIEND, hurtBounds);
				mTurboZipTileDestoyer.DamageTilesInBounds(hurtBounds);
			}
		}
		
		/// <summary>
		/// Chooses a strobe rate: 1/8 during turbo, otherwise ramped from 1/400 to 1/8 while the
		/// charge moves from 40T to 60T, and zero below 40T.
		/// </summary>
		protected override void UpdateInternal(float elapsedFrames)
		{
			if(!mPaused)
			{
				float strobeRate = 0;
				if(mZipTurboDamageFrames > 0)
				{
					strobeRate = 1f/8f;
				}
				else if(mZipChargeFrames > 0)
				{
					float vortexRamp = GetZipChargingVortexBegin();
					if(mZipChargeFrames >= vortexRamp)
					{
						// The vortex stage runs from 1 to 4 as the charge goes from 15T to 60T,
						// truncated. With T of 1, a charge of 37.5 gives a ratio of 0.5, a lerp of
						// 2.5 and stage 2; stage 4 needs the full 60.
						float lerpVal = (mZipChargeFrames - vortexRamp) / (GetTurboSpeedEnd() - vortexRamp);
						lerpVal = MathHelper.Clamp(lerpVal, 0, 1);
						int prefix = (int)MathHelper.Lerp(1, 4, lerpVal);
						if(DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Breach)
						{
							mZipChargeSprite.PlayAnimation("ChargingVortexBreach" + prefix, false);
						}
						else
						{
							mZipChargeSprite.PlayAnimation("ChargingVortex" + prefix, false);
						}
					}
					mZipChargeSprite.Update(elapsedFrames);
					float strobeRamp = GetStrobeBegin();
					if(mZipChargeFrames >= strobeRamp)
					{
						// With T of 1 and a charge of 50, the ratio is 0.5 and the rate is
						// 0.06375.
						float lerpVal = (mZipChargeFrames - strobeRamp) / (GetStrobeEnd() - strobeRamp);
						lerpVal = MathHelper.Clamp(lerpVal, 0, 1);
						strobeRate = MathHelper.Lerp(1f/400f, 1f/8f, lerpVal);
					}
				}
				
				mZipStrobeFrames += elapsedFrames * strobeRate;
				
				if(mZipTurboDamageFrames > 0)
				{
					mZipTurboDamageFrames -= elapsedFrames;
					// Reaching zero ends turbo through EndTurboZipDamage; until then the sound and
					// the spark spawner follow the drone.
					if(mZipTurboDamageFrames <= 0)
					{
						EndTurboZipDamage();
					}
					else
					{
						mZipTurboSound.SetPosition(mPosition);
						if(mTurboZipSpawner != null)
						{
							mTurboZipSpawner.SetPosition(GetWorldHurtBounds().mCenter);
							mTurboZipSpawner.SetVelocity(GetVelocity());
							mTurboZipSpawner.SetEmissionScale(1);
							mTurboZipSpawner.GetBuffer();
						}
					}
				}
				
				if(mTurboZipWeapon != null)
				{
					mTurboZipWeapon.Update(elapsedFrames);
					mTurboZipTileDestoyer.Update(elapsedFrames);
				}
			}

			base.UpdateInternal (elapsedFrames);
			
			// Placed after the base update so the vortex uses the collision centre that update
			// leaves.
			if(mZipChargeFrames > 0)
			{
				Vector2 drawPos = GetWorldCollisionBounds().mCenter;
				mZipChargeSprite.SetPosition(drawPos);
			}
		}
		
		/// <summary>
		/// Drawing is skipped while the drone is invisible, swallowed by an NPC, or on another
		/// world layer. The draw order is weapon backgrounds, charging vortex, drone sprite,
		/// flashlight, then weapon foregrounds.
		/// </summary>
		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if(!mVisible || mSwallowNPC != null)
			{
				return;
			}
			
			THWorldLayer layer = DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer();
			if(mCurrentWorldName != layer.GetName())
			{
				return;
			}

			foreach(THWeapon weapon in mAllItems)
			{
				if(weapon.RequiresUpdate())
				{
					weapon.DrawBG(spriteBatch, camera);
				}
			}

			// The vortex shows only while charging past 15T and not during turbo.
			if(mZipChargeFrames > GetZipChargingVortexBegin() && mZipTurboDamageFrames <= 0)
			{
				Effect fx = DalviLin.mGame.GetSpriteEffect();
				fx.CurrentTechnique = fx.Techniques["TintedAdditiveTechnique"];
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied,
					SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, fx);
				mZipChargeSprite.Draw(spriteBatch);
				spriteBatch.End();
			}
			
			// Shader technique priority is the zip strobe first, then the weapon charge flash from
			// 30 charge frames, then the default.
			if(mZipChargeFrames >= GetStrobeBegin()
				|| mZipTurboDamageFrames > 0)
			{
				effect.CurrentTechnique = effect.Techniques["StrobeTechnique"];
				THGraphics.SetEffectParameter(effect, "StrobeFrames", mZipStrobeFrames);
			}
			else if(mWeaponChargeFrames >= 30)
			{
				effect.CurrentTechnique = effect.Techniques["FlashTechnique"];
				THGraphics.SetEffectParameter(effect, "StrobeFrames", mWeaponStrobeFrames);
				THGraphics.SetEffectParameter(effect, "StrobeLerp", mWeaponStrobeLerp);
			}
			else
			{
				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
			}

			THGraphics.SetEffectParameter(effect, "WhiteFade", mWhiteFade);
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied,
				SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
			mSprite.Draw(spriteBatch);
			spriteBatch.End();
			
			// The clip-on flashlight is drawn on every layer type except Outside.
			if(layer.GetWorldType() != THWorldLayerType.Outside)
			{
				mClipOnFlashlight.DrawSprite(spriteBatch, camera);
			}

			// weapon firings should be drawn on top of nano
			foreach(THWeapon weapon in mAllItems)
			{
				if(weapon.RequiresUpdate())
				{
					weapon.DrawCharacter(spriteBatch, camera);
				}
			}
		}
	}
}
