/*
 * Implements a playable hero that registers its movement and special states, then builds its
 * sprite, nano swarms and weapon inventory from the current save data. RebuildInventory drives the
 * rebuild: it calls InitializeSprite, which replaces both swarms for the new sprite, and then
 * refills the item collections. Hit points, death count and jump physics are read from and written
 * to the save data, with underwater physics used whenever the current field effect can drown. A
 * drone-control flag switches the concentrate animations, and Draw layers weapon backgrounds, the
 * sprite, the clip-on flashlight and weapon foregrounds in that order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace WelveRex
{
	class THIndra : THHero
	{
		#region Type Declarations

		/// <summary>
		/// Drone-control mode, switched by EnableDroneControl and read by DroneControlActive.
		/// </summary>
		enum THDroneControlState
		{
			ACTIVE,
			INACTIVE,
		}

		#endregion

		/// <summary>
		/// Both swarms are rebuilt after every successful InitializeSprite so that they are bound
		/// to the sprite currently in use.
		/// </summary>
		private THNanoSwarm mSpawnSwarm;
		private THNanoSwarm mTransformSwarm;
		private THDroneControlState mDroneControlState;
		/// <summary>
		/// Set true by Die; this class never clears it.
		/// </summary>
		public bool mDiedThisGame = false;
		private bool mDroneFiring;

		/// <summary>
		/// Every state is added before the final SetState(IDLE) and before any GetState lookup, so
		/// the idle state exists when it is selected.
		/// </summary>
		public THIndra(ContentManager content, Vector2 position, THSaveData saveData)
			: base(content, position, saveData, THHeroType.Indra)
		{
			this.AddState(new THHeroCrouchState());
			this.AddState(new THHeroCrouchWalkState(0.67f));
			this.AddState(new THHeroDeathState());
			this.AddState(new THHeroEnergyCageState());
			this.AddState(new THHeroHackingState());
			this.AddState(new THIndraHatchState()); // the wake-up animation
			this.AddState(new THHeroIdleState());
			this.AddState(new THHeroJumpState(true));
			this.AddState(new THHeroLedgeGrabState());
			this.AddState(new THHeroNanoCloudState());
			this.AddState(new THHeroParalysisState());
			this.AddState(new THHeroRunState());
			this.AddState(new THHeroSwimState());
			this.AddState(new THHeroWoundState());
			this.AddState(new THHeroWallClimbState());
			mMaxAmbulationSpeed = 2.0f;
			this.SetFacing(THFacingDirs.Right);
			mLastFacing = THFacingDirs.Right;
			mMovingDir = THFacingDirs.None;
			mJumpSound = DalviLin.mGame.mAudio.CreateSoundEffect("TraceJump", 4);
			mUnderwaterJumpSound = DalviLin.mGame.mAudio.CreateSoundEffect("UnderwaterJump", 4);
			mWoundSound = DalviLin.mGame.mAudio.CreateSoundEffect("TraceWound");
			mDeathSound = DalviLin.mGame.mAudio.CreateSoundEffect("TraceDeath", 2);
			// Runs before the sprite calls below because it is what calls InitializeSprite and
			// loads the sprite for the current item set.
			RebuildInventory();
			mSprite.SetPosition(position);
			// Makes the camera follow a point 16 units from the hero's position on the Y axis.
			mSprite.SetCameraFollowOffset(new Vector2(0.0f, -16.0f));
			mDefaultSurfaceEffect = DalviLin.GetGameplay().GetEffectsManager().GetSurfaceEffect("IndraDefault");
			mCurrentSurfaceEffect = mDefaultSurfaceEffect;
			mCurrentState = SetState(THHeroStates.IDLE);
			mClipOnFlashlight = new THClipOnFlashlight(this);
		}

		internal override bool InitializeSprite(ContentManager content, string rootName, string colorScheme)
		{
			bool success = base.InitializeSprite(content, rootName, colorScheme);
			if (success)
			{
				// The two swarms are always created together, so checking only the spawn swarm is
				// enough to shut down both old ones.
				if (mSpawnSwarm != null)
				{
					mSpawnSwarm.Shutdown();
					mTransformSwarm.Shutdown();
				}
				THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
				Effect indraEffect = DalviLin.GetGameplay().GetIndraEffect();
				this.mSpawnSwarm = new THNanoSwarm(particleManager, (THSprite)mSprite, indraEffect, 24, 24, 4);
				// Same setup as the spawn swarm except that the last argument is 1 instead of 4.
				this.mTransformSwarm = new THNanoSwarm(particleManager, (THSprite)mSprite, indraEffect, 24, 24, 1);
			}
			return success;
		}

		public override void RebuildInventory()
		{
			THDebug.Print(THLogPriority.DEBUG, "THIndra.RebuildInventory()");
			string colorScheme = mSaveData.GetColorScheme();
			// Owning "ArmAnuman" switches the sprite root from "Indra" to "IndraNano", so
			// acquiring that item requires a rebuild to change the look.
			if (mSaveData.IsItemAcquired("ArmAnuman")) {
				InitializeSprite(DalviLin.GetGameplay().GetContent(), "IndraNano", colorScheme);
			}
			else {
				InitializeSprite(DalviLin.GetGameplay().GetContent(), "Indra", colorScheme);
			}

			// Fresh collections each call, so repeated rebuilds do not pile up duplicate weapons.
			mAllItems = new List<THWeapon>();
			mAllItemsDictionary = new Dictionary<string, THWeapon>();
			mGishrus = new List<THGishru>();
			// Equips slots 0 to 4 from the save, so the equipped-item list must hold at least five
			// entries.
			for (int i = 0; i < 5; i++) {
				EquipItem(mSaveData.GetEquippedItems(THHeroType.Indra)[i], i);
			}

			// Each equippable item gets a weapon from the factory and goes into both the list and
			// the name-keyed dictionary; a repeated name keeps both list entries but only the last
			// one in the dictionary.
			foreach (THItemData itemData in DalviLin.mGame.GetCurrentSave().GetEquippableItems(THHeroType.Indra))
			{
				THWeapon item = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(itemData.mItemRecord.mName);
				mAllItems.Add(item);
				mAllItemsDictionary[itemData.mItemRecord.mName] = item;
				if (itemData.mItemRecord.mName == "ArmMushhus")
				{
					mHackingTool = item as THHackingTool;
				}
				else if (itemData.mItemRecord.mName.Contains("Gishru"))
				{
					mGishrus.Add(item as THGishru);
				}
			}

			// Usable items are registered the same way, except that no hacking tool is taken from
			// this list.
			foreach (THItemData itemData in DalviLin.mGame.GetCurrentSave().GetUsableItems(THHeroType.Indra))
			{
				THWeapon item = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(itemData.mItemRecord.mName);
				mAllItems.Add(item);
				mAllItemsDictionary[itemData.mItemRecord.mName] = item;
				if (itemData.mItemRecord.mName.Contains("Gishru"))
				{
					mGishrus.Add(item as THGishru);
				}
			}

			// Called last so the base class sees the fully populated collections.
			base.RebuildInventory();
		}

		internal override void OnTransformTo()
		{
			base.OnTransformTo();
			// Doubles current hit points, capped at the maximum: 30 of 100 becomes 60, while 70 of
			// 100 becomes 100.
			mSaveData.SetHitPoints(Math.Min(mSaveData.GetHitPoints() * 2, mSaveData.GetMaxHitPoints()));
			DalviLin.GetGameplay().GetEffectsManager().StartExplosion("TransformToIndra", Vector2.Zero, null, this, GetSprite(), null, THAllegiance.NONE);
		}

		internal override THNanoSwarm GetSpawnSwarm()
		{
			return this.mSpawnSwarm;
		}
		internal override THNanoSwarm GetTransformSwarm()
		{
			return this.mTransformSwarm;
		}

		/// <summary>
		/// This getter and the next three each return the underwater value from the save while the
		/// field effect can drown, and the normal value otherwise.
		/// </summary>
		internal override float GetJumpHeight()
		{
			if (mCurrentFieldEffect.GetCanDrown())
			{
				return (float)mSaveData.GetIndraUnderwaterJumpHeight();
			}
			return (float)mSaveData.GetIndraJumpHeight();
		}

		internal override float GetGravity()
		{
			if (mCurrentFieldEffect.GetCanDrown())
			{
				return mSaveData.GetIndraUnderwaterGravity();
			}
			return mSaveData.GetIndraGravity();
		}

		internal override float GetJumpReleaseGravity()
		{
			if (mCurrentFieldEffect.GetCanDrown())
			{
				return mSaveData.GetIndraUnderwaterJumpReleaseGravity();
			}
			return mSaveData.GetIndraJumpReleaseGravity();
		}
		internal override float GetInitialJumpVelocity()
		{
			if (mCurrentFieldEffect.GetCanDrown())
			{
				return mSaveData.GetIndraUnderwaterJumpVelocity();
			}
			return mSaveData.GetIndraJumpVelocity();
		}

		internal void SetDroneFiring(bool onoff)
		{
			this.mDroneFiring = onoff;
		}
		public bool GetDroneFiring()
		{
			return this.mDroneFiring;
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);
		}

		public override void OnRoomExit(THRoom room)
		{
			base.OnRoomExit(room);
		}

		public bool CanTeleport()
		{
			// Teleporting needs a living hero with input unpaused, no damage stun remaining and no
			// hatch animation in progress.
			if (mIsAlive && !this.GetInputPaused() && this.mDamageStunFrames == 0.0f
				&& this.mCurrentState != this.GetState(THHeroStates.HATCH)) return true;
			return false;
		}

		public override void SubtractHitPoints(int damage)
		{
			// Scales damage by the game's enemy multiplier and truncates toward zero: 10 at 1.5
			// gives 15, and 3 at 0.5 gives 1.
			mSaveData.SubtractHitPoints((int)(damage * DalviLin.mGame.GetEnemyDamageMultiplier()));
		}
		public override Vector2 GetNosePosition()
		{
			Vector2 position = mPosition;
			// Y is reduced by 17 while crouching or crouch-walking and by 24 otherwise, so a hero
			// at (100, 200) standing gives (100, 176).
			if (mCurrentState == GetState(THHeroStates.CROUCH) || mCurrentState == GetState(THHeroStates.CROUCHWALK))
			{
				position.Y -= 17.0f;
			}
			else
			{
				position.Y -= 24.0f;
			}
			return position;
		}

		public override int GetHitPoints()
		{
			return mSaveData.GetHitPoints();
		}
		public override int GetMaxHitPoints()
		{
			return mSaveData.GetMaxHitPoints();
		}
		public override void Die()
		{
			base.Die();
			this.mDiedThisGame = true;
			// add the first death key point:
			if (!DalviLin.mGame.GetCurrentSave().IsCompleted("FirstDeath"))
			{
				DalviLin.mGame.GetCurrentSave().AddKeyPoint("FirstDeath");
				mFirstDeath = true;
			}
			else
			{
				mFirstDeath = false;
			}
			// When another hero is the gameplay's current hero, the drone is told that this one
			// died.
			if (DalviLin.GetGameplay().GetHero() != this)
			{
				DalviLin.GetGameplay().GetDrone().OnIndraDeath();
			}
		}

		public override void InstaKill()
		{
			// The guard keeps repeated calls from double-counting deaths or replaying the death
			// sound and animation.
			if (mIsAlive && !IsDying())
			{
				BeginDeath();
				mDeathSound.Play(mPosition);
				mSprite.PlayAnimation("Death", true);
				mSaveData.mNumDeaths++;
				SetState(THHeroStates.DEATH);
			}
		}
		public override void AddHitPoints(int hitPoints)
		{
			mSaveData.AddHitPoints(hitPoints);
		}

		private bool GroundedAndPressingAgainstWall(float elapsedFrames)
		{
			bool grounded = mCurrentState.GetGrounded();
			if (grounded) {
				Vector2 pressDirection = Vector2.Zero;
				// Any state other than holding Left, including no input, probes to the right.
				if (mInput.ActionDown(THInputActions.Left)) {
					pressDirection.X = -1.0f;
				}
				else {
					pressDirection.X = 1.0f;
				}
				THCollisionResults results;
				// A collision test along the probe direction; the result counts only if the side
				// hit matches the direction pressed.
				if (THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), mPosition, GetLocalCollisionBounds(), pressDirection, elapsedFrames, grounded, out results)) {
					if (pressDirection.X < 0.0f && (results.mCollisionDirs & THCollisionDirs.Left) != 0) {
						return true;
					}
					if (pressDirection.X > 0.0f && (results.mCollisionDirs & THCollisionDirs.Right) != 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		internal THCharacterState EnterDroneControlAnimation()
		{
			// The attack is interrupted before the concentrate animation replaces the current one.
			this.InterruptAttack();

			this.mSprite.PlayAnimation("ToConcentrateCrouching", true);
			// When already crouching, the animation jumps to its last key frame, so the
			// crouch-down part does not replay.
			if (mCurrentState == GetState(THHeroStates.CROUCHWALK) || mCurrentState == GetState(THHeroStates.CROUCH))
			{
				THSprite s = (THSprite)mSprite;
				s.SetFrameIndex(s.GetKeyFrameCount() - 1);
			}

			return this.SetState(THHeroStates.IDLE);
		}

		internal THCharacterState ExitDroneControlAnimation()
		{
			this.mSprite.PlayAnimation("FromConcentrateCrouching", true);
			// Idle is queued to play once the concentrate-exit animation ends.
			this.mSprite.QueueAnimation("Idle", 0);
			return this.SetState(THHeroStates.IDLE);
		}

		internal void EnableDroneControl(bool onoff)
		{
			Vector2 position = mPosition;
			Rectangle collisionBounds = GetLocalCollisionBounds().CreateBoundingRect();
			bool foundTerrain = false;
			int elevation;
			// Ground is searched from a copy of the position; only the found flag is used, to
			// decide whether the exit animation plays.
			foundTerrain = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref position, collisionBounds, false, false, out elevation, this);

			// Requesting the mode that is already set does nothing, so the exit animation runs
			// only on a real change to inactive.
			if (onoff && this.mDroneControlState != THDroneControlState.ACTIVE) {
				this.mDroneControlState = THDroneControlState.ACTIVE;
			}
			else if (!onoff && this.mDroneControlState != THDroneControlState.INACTIVE) {
				this.mDroneControlState = THDroneControlState.INACTIVE;
				if (foundTerrain) {
					// Bring Trace's animation back to normal
					this.ExitDroneControlAnimation();
				}
			}
		}

		internal bool DroneControlActive()
		{
			return this.mDroneControlState == THDroneControlState.ACTIVE;
		}

		internal override void UpdateFootsteps()
		{
			// Only reacts on a new sprite frame, so a footstep is not replayed while the same
			// frame stays on screen.
			if (!mSprite.IsNewFrame()) return;
			// Key frames 3 and 7 are where a foot lands in the walk cycle.
			if (mSprite.GetKeyFrameIndex() == 3 || mSprite.GetKeyFrameIndex() == 7) {
				THSurfaceEffect surfaceEffect = GetCurrentSurfaceEffect();
				THSoundEffect footstepSound = surfaceEffect.PlayFootstep(GetPosition());
				if (footstepSound != null)
				{
					footstepSound.SetVolume(1.0f);
				}
				// Above a speed of 1.4, each footstep also triggers the running effects of both
				// the surface and the field.
				if (GetAmbulationSpeed() > 1.4f) {
					surfaceEffect.PlayRunningExplosion(this);
					GetCurrentFieldEffect().PlayRunningExplosion(this);
				}
			}
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			// Health regenerates only while unpaused, active, and in the NORMAL avatar state. The drone's
			// regen timer drives it.
			if (!this.mPaused && this.GetIsActiveHero() && this.mSaveData.GetAvatarState() == THAvatarState.NORMAL)
			{
				DalviLin.GetGameplay().GetDrone().UpdateHPRegen(elapsedFrames);
			}
			base.UpdateInternal(elapsedFrames);
		}

		internal void DrawNormal(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			// if held by NPC don't draw.
			if (mSwallowNPC != null)
			{
				return;
			}
			// After 30 or more charge frames the sprite strobes using the flash technique and the
			// current strobe values.
			if (this.mWeaponChargeFrames >= 30.0f)
			{
				effect.CurrentTechnique = effect.Techniques["FlashTechnique"];
				THGraphics.SetEffectParameter(effect, "StrobeFrames", this.mWeaponStrobeFrames);
				THGraphics.SetEffectParameter(effect, "StrobeLerp", this.mWeaponStrobeLerp);
			}
			else
			{
				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
			}
			// Runs its own sprite batch so that the chosen effect applies only to the hero sprite.
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect, null);
			mSprite.Draw(spriteBatch);
			spriteBatch.End();
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if (!this.mIsVisible) return;
			// Weapons that need updates draw their background layer behind the hero; their
			// character layer is drawn after the sprite and flashlight.
			foreach (THWeapon weapon in mAllItems)
			{
				if (weapon.RequiresUpdate())
				{
					weapon.DrawBG(spriteBatch, camera);
				}
			}
			THGraphics.SetEffectParameter(effect, "WhiteFade", this.mWhiteFade);
			THGraphics.SetEffectParameter(effect, "ObjectPosition", this.mPosition);
			DrawNormal(spriteBatch, camera, effect);
			this.mClipOnFlashlight.DrawSprite(spriteBatch, camera);
			foreach (THWeapon weapon in mAllItems)
			{
				if (weapon.RequiresUpdate())
				{
					weapon.DrawCharacter(spriteBatch, camera);
				}
			}
		}
	}
}
