/*
 * Drives a flying boss through a five-state machine. In IDLE it hovers at a randomly chosen
 * distance from the hero and height above the floor, while a damage tally, a fighter-launch timer
 * and a fire timer choose the next attack. FIRE, STING, WOUND and LAUNCH_FIGHTERS each play a
 * one-shot body animation, act when given frames are crossed, and return to IDLE once the sprite
 * finishes. Each Switch method sets the state, animation, melee damage and mouth together, and
 * OpenMouth and CloseMouth swap the collision flags of the head's mouth and beak shapes. Draw
 * tints the sprite with a beat-driven pulse and damage values.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THSpitBugBoss))]
	internal class THSpitBugBoss : THBoss
	{
		public static void AddToFactory()
		{
			// Registers Create under the "SpitBugBoss" key so the NPC factory can build this boss
			// by name.
			THNPCFactory.AddDelegate("SpitBugBoss", new THNPCCreationDelegate(THSpitBugBoss.Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			THSaveData currentSave = DalviLin.mGame.GetCurrentSave();
			// Returns null once the save marks "SpitBugBoss" completed, so a beaten boss is not
			// spawned again; mapObject is not passed on.
			if (!currentSave.IsCompleted("SpitBugBoss"))
			{
				return new THSpitBugBoss(content, npcData, position, flipH);
			}
			return null;
		}

		public THSpitBugBoss(ContentManager content, THNPCData npcData, Vector2 position, bool flipH) : base(content, npcData, position, null)
		{
			this.mRoomBounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
			this.mRoomBounds.Inflate(-128f + 16f, -64f);
			this.mGeneralPosition = position;
			// Starts at the far end of the standoff range, (288, 144), until the first
			// UpdatePreferredDistance re-roll.
			this.mPreferredDistance = this.MAX_PREFERRED_DISTANCE;
			this.mMultiSprite = (THMultiSprite)this.mSprite;
			this.mMultiSprite.SetPosition(position);
			this.mBodyGroup = this.mMultiSprite.GetLayer("SpitBugBossGroup");
			if (flipH)
			{
				this.mFacing = THFacingDirs.Right;
				this.mMultiSprite.SetFlip(SpriteEffects.FlipHorizontally);
			}
			else
			{
				this.mFacing = THFacingDirs.Left;
				this.mSprite.SetFlip(SpriteEffects.None);
			}
			this.mMeleeWeapon.mWeaponData.mDamage = 100f;
			this.mMouthCollision = this.mMultiSprite.GetCollision("COL_InvulnerableMouth");
			this.mOpenBeakCollision1 = this.mMultiSprite.GetCollision("COL_InvulnerableBeakOpen1");
			this.mOpenBeakCollision2 = this.mMultiSprite.GetCollision("COL_InvulnerableBeakOpen2");
			this.mBeakClosedCollision = this.mMultiSprite.GetCollision("COL_InvulnerableBeakClosed");
			// The mouth collision's index is kept so TakeDamage can tell head hits from hits
			// elsewhere.
			this.mHeadCollisionIndex = this.mMultiSprite.GetCollisionIndex("COL_InvulnerableMouth");
			this.mHeadLayer = this.mMultiSprite.GetProxyLayer("SpitBugBossHead");
			// Manual control lets the head play its own animations apart from the body animation.
			this.mHeadLayer.SetManualSpriteControl(true);
			// SwitchToIdleState ends in CloseMouth, which plays the head-close animation, so the
			// head idle animation has to be started after it.
			this.SwitchToIdleState(0f);
			this.mHeadLayer.mSprite.PlayAnimation("SpitBugBossHeadIdle", true);
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);
			// The spit weapon is only fetched here, so FIRE relies on OnRoomEnter having run
			// first.
			this.mSpitWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SpitBugBossProj");
		}

		internal void OpenMouth(bool withTongue)
		{
			this.GetAdditionalSound("Roar2").Play();
			if (withTongue)
			{
				this.mHeadLayer.mSprite.PlayAnimation("SpitBugBossHeadTongue", true);
			}
			else
			{
				this.mHeadLayer.mSprite.PlayAnimation("SpitBugBossHeadAttack", true);
			}
			// Open and closed states set complementary flags: here the open-beak shapes take 2 and
			// the closed beak 8, CloseMouth swaps those two values, and the mouth shape moves
			// between 1 and 2.
			this.mMouthCollision.mCollisionFlags = 1U;
			this.mBeakClosedCollision.mCollisionFlags = 8U;
			this.mOpenBeakCollision1.mCollisionFlags = 2U;
			this.mOpenBeakCollision2.mCollisionFlags = 2U;
			this.mMouthOpen = true;
		}

		internal void CloseMouth()
		{
			this.mHeadLayer.mSprite.PlayAnimation("SpitBugBossHeadClose", true);
			this.mMouthCollision.mCollisionFlags = 2U;
			this.mBeakClosedCollision.mCollisionFlags = 2U;
			this.mOpenBeakCollision1.mCollisionFlags = 8U;
			this.mOpenBeakCollision2.mCollisionFlags = 8U;
			this.mMouthOpen = false;
		}

		internal void SwitchToIdleState(float blendFrames)
		{
			this.mState = THSpitBugBoss.THSpitBugBossState.IDLE;
			this.mMultiSprite.PlayAnimation("SpitBugBossIdle", true, blendFrames);
			this.mMultiSprite.SetLooping(true);
			// Random.Next excludes its upper bound, so the countdown is 120 to 239 frames, and
			// IDLE counts it down faster under adrenaline.
			this.mFireCountDown = (float)this.mRandom.Next(120, 240);
			// Resets melee damage, which STING raises to 500.
			this.mMeleeWeapon.mWeaponData.mDamage = 100f;
			this.CloseMouth();
		}

		internal void SwitchToFiringState()
		{
			this.mState = THSpitBugBoss.THSpitBugBossState.FIRE;
			this.mMultiSprite.PlayAnimation("SpitBugBossSpit", true, 15f);
			this.mMultiSprite.SetLooping(false);
			this.mMeleeWeapon.mWeaponData.mDamage = 100f;
			this.OpenMouth(false);
		}

		internal void SwitchToLaunchFightersState()
		{
			this.mState = THSpitBugBoss.THSpitBugBossState.LAUNCH_FIGHTERS;
			this.mMultiSprite.PlayAnimation("SpitBugBossLaunchFighters", true, 15f);
			this.mMultiSprite.SetLooping(false);
			this.mMeleeWeapon.mWeaponData.mDamage = 100f;
			this.OpenMouth(true);
		}

		internal void SwitchToStingState()
		{
			this.GetAdditionalSound("Roar3").Play();
			this.mState = THSpitBugBoss.THSpitBugBossState.STING;
			// Next(0, 2) yields 0 or 1, so claw and sting each play half the time; both use the
			// raised melee damage.
			if (this.mRandom.Next(0, 2) == 1)
			{
				this.mMultiSprite.PlayAnimation("SpitBugBossClaw", true, 15f);
			}
			else
			{
				this.mMultiSprite.PlayAnimation("SpitBugBossSting", true, 15f);
			}
			this.mMultiSprite.SetLooping(false);
			this.mMeleeWeapon.mWeaponData.mDamage = 500f;
			this.OpenMouth(true);
		}

		internal void SwitchToWoundState()
		{
			this.mState = THSpitBugBoss.THSpitBugBossState.WOUND;
			this.GetAdditionalSound("Roar4").Play();
			this.mMultiSprite.PlayAnimation("SpitBugBossWound", true, 15f);
			this.mMultiSprite.SetLooping(false);
			this.mMeleeWeapon.mWeaponData.mDamage = 100f;
			this.OpenMouth(true);
		}

		public bool SpawnSpitBug(int index)
		{
			// Indices 1 to 3 pick the attachment points used at the three spawn frames of
			// LAUNCH_FIGHTERS.
			Vector2 attachmentPoint = this.mMultiSprite.GetAttachmentPoint(index);
			THNPC spawn = (THSpitBugBossSpawn)DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetContent(), null, "SpitBugBossSpawn", attachmentPoint, false, false);
			DalviLin.GetGameplay().GetCurrentRoom().AddNPC(spawn);
			this.GetAdditionalSound("Spawn").Play();
			return true;
		}

		internal void UpdatePreferredDistance()
		{
			// Re-rolls the standoff: X between 160 and 288 px from the hero horizontally, Y
			// between 104 and 144 px above the floor.
			this.mPreferredDistance.X = this.mRandom.NextFloat(this.MIN_PREFERRED_DISTANCE.X, this.MAX_PREFERRED_DISTANCE.X);
			this.mPreferredDistance.Y = this.mRandom.NextFloat(this.MIN_PREFERRED_DISTANCE.Y, this.MAX_PREFERRED_DISTANCE.Y);
		}

		public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
		{
			THDamageResult damageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
			// Every hit the base reports as WOUNDED adds the weapon's damage to mToStingDamage,
			// whether it landed on the head collision or elsewhere; IDLE turns the total into a
			// STING at 250.
			if (damageResult == THDamageResult.WOUNDED)
			{
				if (collisionResults.mMultiCollidableIndex == this.mHeadCollisionIndex)
				{
					this.mToStingDamage += weapon.GetDamage();
					if (this.mIsAlive && !this.mIsDying)
					{
						return damageResult;
					}
				}
				else
				{
					this.mToStingDamage += weapon.GetDamage();
				}
			}
			return damageResult;
		}

		public override float GetSpeedFactor()
		{
			if (DalviLin.mGame.GetCurrentSave().mDifficulty == THDifficultySetting.HARD)
			{
				// On hard this uses the data speed factor times 1.05 in place of THBoss's 1.25
				// multiplier.
				return this.mNPCData.mSpeedFactor * 1.05f;
			}
			return base.GetSpeedFactor();
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			// The AI is skipped while dead or dying, but base.UpdateInternal still runs every
			// update.
			if (this.mIsAlive && !this.mIsDying)
			{
				Vector2 toHero = DalviLin.GetGameplay().GetHero().GetPosition() - this.mPosition;
				float damageAmount = this.GetDamageAmount();
				// At a damage amount of 0.5, adrenaline is Lerp(1, 1.5, 0.5) = 1.25, so idle
				// acceleration becomes 0.125 and idle timers run 25% faster.
				float adrenalineFactor = MathHelper.Lerp(1f, THSpitBugBoss.MAX_ADRENALINE_FACTOR, damageAmount);
				// The animation slowdown divisor runs from 1 to 2. Time stretch is set to 1/animationSlowdown,
				// so at full damage the stretch is 0.5.
				float animationSlowdown = MathHelper.Lerp(1f, 2f, damageAmount);
				Vector2 acceleration = this.IDLE_ACCELERATION * adrenalineFactor;
				RectangleF roomBounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
				// Counts down in every state and without adrenaline, so time spent attacking
				// counts toward the 720-frame interval.
				this.mLaunchFighterCountDown -= elapsedFrames;
				// Facing only turns after the hero has stayed past the unwaved hover position for
				// 30 frames in a row; any frame back on the facing side resets the count, which
				// stops rapid flipping.
				if (this.mFacing == THFacingDirs.Left)
				{
					if (DalviLin.GetGameplay().GetHero().GetPosition().X > this.mGeneralPosition.X)
					{
						this.mFlipFrames += elapsedFrames;
						if (this.mFlipFrames >= 30f)
						{
							this.mFacing = THFacingDirs.Right;
							this.mFlipFrames = 0f;
						}
					}
					else
					{
						this.mFlipFrames = 0f;
					}
				}
				else if (this.mFacing == THFacingDirs.Right)
				{
					if (DalviLin.GetGameplay().GetHero().GetPosition().X < this.mGeneralPosition.X)
					{
						this.mFlipFrames += elapsedFrames;
						if (this.mFlipFrames >= 30f)
						{
							this.mFacing = THFacingDirs.Left;
							this.mFlipFrames = 0f;
						}
					}
					else
					{
						this.mFlipFrames = 0f;
					}
				}
				switch (this.mState)
				{
				case THSpitBugBoss.THSpitBugBossState.IDLE:
				{
					this.mSprite.SetTimeStretch(1f / animationSlowdown);
					this.mFireCountDown -= elapsedFrames * adrenalineFactor;
					this.mPositionCountDown -= elapsedFrames * adrenalineFactor;
					if (this.mPositionCountDown <= 0f)
					{
						this.UpdatePreferredDistance();
						this.mPositionCountDown = this.mRandom.NextFloat(60f, 120f);
					}
					// Checks run in priority order: the damage tally forces STING, then a fighter
					// launch (only while the room holds fewer than 50 NPCs), then firing; each
					// break skips movement for this frame.
					if (this.mToStingDamage >= 250)
					{
						this.mToStingDamage = 0;
						this.SwitchToStingState();
						break;
					}
					if (this.mLaunchFighterCountDown <= 0f && DalviLin.GetGameplay().GetCurrentRoom().GetNPCs().Count < 50)
					{
						this.SwitchToLaunchFightersState();
						break;
					}
					if (this.mFireCountDown <= 0f)
					{
						this.SwitchToFiringState();
						break;
					}
					Vector2 steering = Vector2.Zero;
					// Keeps the hero about mPreferredDistance.X away with a 16 px dead zone.
					// Facing right with a distance of 200, a hero 250 px away (over 216) pulls the
					// boss toward it, one 150 px away (under 184) pushes it back, and in between
					// speed decays 5% per frame. A cornered flag sends the boss into the other
					// side's rule, which steers it away from that wall when the hero is on the far
					// side.
					if (!this.mCorneredOnLeft && (this.mFacing == THFacingDirs.Right || this.mCorneredOnRight))
					{
						if (toHero.X > this.mPreferredDistance.X + 16f)
						{
							this.mCorneredOnRight = false;
							steering.X = acceleration.X;
						}
						else if (toHero.X < this.mPreferredDistance.X - 16f)
						{
							steering.X = -acceleration.X;
						}
						else
						{
							this.mCorneredOnRight = false;
							this.mVelocity.X = this.mVelocity.X * (1f - 0.05f * elapsedFrames);
						}
					}
					else if (!this.mCorneredOnRight && (this.mFacing == THFacingDirs.Left || this.mCorneredOnLeft))
					{
						// Mirror of the branch above with the hero to the left: with a distance of
						// 200, a hero at -250 pulls left and one at -150 pushes right.
						if (toHero.X < -(this.mPreferredDistance.X + 16f))
						{
							this.mCorneredOnLeft = false;
							steering.X = -acceleration.X;
						}
						else if (toHero.X > -(this.mPreferredDistance.X - 16f))
						{
							steering.X = acceleration.X;
						}
						else
						{
							this.mCorneredOnLeft = false;
							this.mVelocity.X = this.mVelocity.X * (1f - 0.05f * elapsedFrames);
						}
					}
					float floorY = 0f;
					// A 1024 px ray straight down from the hover position finds the floor; with no
					// hit floorY stays 0 and the target height is measured from y = 0.
					Vector2 rayEnd = new Vector2(this.mGeneralPosition.X, this.mGeneralPosition.Y + 1024f);
					THRay ray = new THRay(this.mGeneralPosition, rayEnd);
					THCollisionResults collisionResults = new THCollisionResults(this.mPosition, this.mVelocity, elapsedFrames, THCollisionDirs.None);
					if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, DalviLin.GetGameplay().GetCurrentTileMapGroup(), true, true, false, 0U, ref collisionResults, false, true))
					{
						floorY = collisionResults.mCollisionPos.Y;
					}
					float targetY = floorY - this.mPreferredDistance.Y;
					// Y grows downward, so being over 8 px below the target steers up; inside the
					// ±8 px band vertical speed decays instead.
					if (this.mPosition.Y > targetY + 8f)
					{
						steering.Y = -acceleration.Y;
					}
					else if (this.mPosition.Y < targetY - 8f)
					{
						steering.Y = acceleration.Y;
					}
					else
					{
						this.mVelocity.Y = this.mVelocity.Y * (1f - 0.05f * elapsedFrames);
					}
					// Acceleration is applied per elapsed frame, then each axis is clamped to
					// ±1.75 px per frame before moving.
					this.mVelocity += steering * elapsedFrames;
					this.mVelocity.X = MathHelper.Clamp(this.mVelocity.X, -this.MAX_IDLE_VELOCITY.X, this.MAX_IDLE_VELOCITY.X);
					this.mVelocity.Y = MathHelper.Clamp(this.mVelocity.Y, -this.MAX_IDLE_VELOCITY.Y, this.MAX_IDLE_VELOCITY.Y);
					this.mGeneralPosition += this.mVelocity * elapsedFrames;
					// The wave clock also speeds up with adrenaline, so the bobbing quickens as
					// damage grows.
					this.mElapsedFrames += elapsedFrames * adrenalineFactor;
					// Within 192 px of a side wall the matching cornered flag is set and the other
					// cleared; the steering above clears it later.
					if (this.mGeneralPosition.X <= roomBounds.X + 192f)
					{
						this.mCorneredOnRight = false;
						this.mCorneredOnLeft = true;
					}
					else if (this.mGeneralPosition.X >= roomBounds.Right - 192f)
					{
						this.mCorneredOnLeft = false;
						this.mCorneredOnRight = true;
					}
					// The drawn position is the hover position plus a wave offset; steering, wall
					// checks and the floor ray use the unwaved mGeneralPosition.
					this.mPosition = this.mGeneralPosition + DalviLinObject.ComputeWaveMotion(this.mElapsedFrames, 0f, 0.5f, 1f, 10f, 10f);
					break;
				}
				case THSpitBugBoss.THSpitBugBossState.FIRE:
					// Firing when the animation crosses frame 12 or 43 shoots once even if a long
					// time step skips that frame; the else-if allows at most one shot per update.
					if (this.mMultiSprite.GetCurrentFrame() >= 12f && this.mMultiSprite.GetPreviousFrame() < 12f)
					{
						this.mSpitWeapon.Fire(this, "MUZ_Head", this.mAllegiance, this.mMultiSprite.GetMuzzle("MUZ_Head").mAngle);
					}
					else if (this.mMultiSprite.GetCurrentFrame() >= 43f && this.mMultiSprite.GetPreviousFrame() < 43f)
					{
						this.mSpitWeapon.Fire(this, "MUZ_Head", this.mAllegiance, this.mMultiSprite.GetMuzzle("MUZ_Head").mAngle);
					}
					if (this.mSprite.IsFinished())
					{
						this.UpdatePreferredDistance();
						this.SwitchToIdleState(15f);
					}
					break;
				case THSpitBugBoss.THSpitBugBossState.WOUND:
					// The head's open animation is let finish before closing, and mMouthOpen stops
					// CloseMouth from restarting the close animation every update.
					if (this.mHeadLayer.mSprite.IsFinished() && this.mMouthOpen)
					{
						this.CloseMouth();
					}
					if (this.mSprite.IsFinished())
					{
						this.UpdatePreferredDistance();
						this.SwitchToIdleState(15f);
					}
					break;
				case THSpitBugBoss.THSpitBugBossState.STING:
					if (this.mSprite.IsFinished())
					{
						this.UpdatePreferredDistance();
						this.SwitchToIdleState(15f);
					}
					break;
				case THSpitBugBoss.THSpitBugBossState.LAUNCH_FIGHTERS:
					// Three fighters spawn as frames 42, 105 and 168 are crossed, each from its
					// own attachment point.
					if (this.mMultiSprite.GetCurrentFrame() >= 42f && this.mMultiSprite.GetPreviousFrame() < 42f)
					{
						this.SpawnSpitBug(1);
					}
					else if (this.mMultiSprite.GetCurrentFrame() >= 105f && this.mMultiSprite.GetPreviousFrame() < 105f)
					{
						this.SpawnSpitBug(2);
					}
					else if (this.mMultiSprite.GetCurrentFrame() >= 168f && this.mMultiSprite.GetPreviousFrame() < 168f)
					{
						this.SpawnSpitBug(3);
					}
					if (this.mSprite.IsFinished())
					{
						// The launch timer only restarts once the animation ends.
						this.mLaunchFighterCountDown = 720f;
						this.UpdatePreferredDistance();
						this.SwitchToIdleState(15f);
					}
					break;
				}
				// Flip follows mFacing every update, attacks included.
				if (this.mFacing == THFacingDirs.Right)
				{
					this.mSprite.SetFlip(SpriteEffects.FlipHorizontally);
				}
				else
				{
					this.mSprite.SetFlip(SpriteEffects.None);
				}
			}
			base.UpdateInternal(elapsedFrames);
		}

		public override void BeginDeath()
		{
			base.BeginDeath();
		}

		public override void Die()
		{
			base.Die();
			// Adds a speedrun checkpoint on top of THBoss's death handling.
			DalviLin.mGame.GetCurrentSave().AddSpeedrunCheckpoint(this.mNPCData.mName);
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if (this.mIsAlive)
			{
				float nonSyncedBeatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
				Vector4 pulseColor;
				// A four-beat bar picks the tint: beats 0 and 2 red, 1 dark red, 3 white; a beat
				// count of 5.5 gives 1.5, dark red.
				float beatInBar = nonSyncedBeatCount % 4f;
				if (beatInBar < 1f)
				{
					pulseColor = Color.Red.ToVector4();
				}
				else if (beatInBar < 2f)
				{
					pulseColor = Color.DarkRed.ToVector4();
				}
				else if (beatInBar < 3f)
				{
					pulseColor = Color.Red.ToVector4();
				}
				else
				{
					pulseColor = Color.White.ToVector4();
				}
				// The sine is shifted a quarter turn, scaled by 1.5, clamped and mapped to 0..1,
				// so the pulse holds at full and at zero for part of each cycle; at beat 0,
				// sin(π/2) = 1 becomes 1.5, clamped to 1, full colour.
				float pulse = (float)Math.Sin(nonSyncedBeatCount * MathHelper.Pi * this.mNPCData.mPulseRate + MathHelper.PiOver2);
				pulse *= 1.5f;
				pulse = MathHelper.Clamp(pulse, -1f, 1f);
				pulse = (pulse + 1f) * 0.5f;
				pulseColor *= pulse;
				// Fraction of hit points lost: 300 of 1000 left gives 0.7.
				float damageFraction = 1f - (float)this.mHitPoints / (float)this.mMaxHitPoints;
				damageFraction = MathHelper.Clamp(damageFraction, 0f, 1f);
				if (this.mDamageFlashFrames > 0f)
				{
					effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
				}
				else
				{
					effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
				}
				// With 20 flash frames left the strength is 0.75, scaling linearly with the frames
				// remaining.
				float flashStrength = this.mDamageFlashFrames * 0.75f / 20f;
				THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(flashStrength, damageFraction, 0f, 0f));
				THGraphics.SetEffectParameter(effect, "PulseColor", pulseColor);
				this.mMultiSprite.Draw(spriteBatch);
			}
		}

		/// <summary>
		/// Adrenaline multiplier reached at a full damage amount.
		/// </summary>
		private static float MAX_ADRENALINE_FACTOR = 1.5f;

		private const float SLOWDOWN_DRAG = 0.05f;

		private const float WAVE_AMPLITUDE_Y = 10f;

		private const float WAVE_PER_BEAT_Y = 1f;

		private const float WAVE_AMPLITUDE_X = 10f;

		private const float WAVE_PER_BEAT_X = 0.5f;

		private const float MIN_FLIP_FRAMES = 30f;

		private const float MAX_FIRING_ROF = 90f;

		private const float MIN_FIRING_ROF = 45f;

		private const float MAX_ANIMATION_SPEED = 2f;

		private const float MIN_ANIMATION_SPEED = 1f;

		private const float LENGTH_THRESHOLD = 16f;

		private const float HEIGHT_THRESHOLD = 8f;

		private const float ARM_MUZZLE_INTERVAL = 30f;

		private const float CROUCH_FRAMES = 240f;

		private const float MIN_FIRE_COUNTDOWN = 120f;

		private const float MAX_FIRE_COUNTDOWN = 240f;

		private const float MIN_POSITION_COUNTDOWN = 60f;

		private const float MAX_POSITION_COUNTDOWN = 120f;

		/// <summary>
		/// Frames until IDLE re-rolls the standoff; later values are drawn from 60 to 120.
		/// </summary>
		private float mPositionCountDown = 120f;

		private const float ANIMATION_BLEND_FRAMES = 15f;

		private const int DAMAGE_BEFORE_STING = 250;

		private const float TIME_TO_LAUNCH_FIGHTERS = 720f;

		private const float ROOM_BOUNDS_INSET = 192f;

		public const float BASE_DAMAGE = 100f;

		public const float STING_DAMAGE = 500f;

		private Vector2 mPreferredDistance;

		private Vector2 MAX_IDLE_VELOCITY = new Vector2(1.75f, 1.75f);

		private Vector2 IDLE_ACCELERATION = new Vector2(0.1f, 0.1f);

		private Vector2 MAX_PREFERRED_DISTANCE = new Vector2(288f, 144f);

		private Vector2 MIN_PREFERRED_DISTANCE = new Vector2(160f, 104f);

		public float mElapsedFrames;

		private float mFlipFrames;

		/// <summary>
		/// Damage gathered since the last sting; 250 triggers STING from IDLE.
		/// </summary>
		private int mToStingDamage;

		private float mFireCountDown;

		/// <summary>
		/// Starting at 720 keeps a fighter launch from happening in the first 720 frames.
		/// </summary>
		private float mLaunchFighterCountDown = 720f;

		private bool mCorneredOnLeft;

		private bool mCorneredOnRight;

		private THWeapon mSpitWeapon;

		private THSpitBugBoss.THSpitBugBossState mState;

		private THMultiSprite mMultiSprite;

		private THMSHierarchyLayer mBodyGroup;

		private THMSHierarchyLayer mHeadLayer;

		private THMSCollisionData mMouthCollision;

		private THMSCollisionData mOpenBeakCollision1;

		private THMSCollisionData mOpenBeakCollision2;

		private THMSCollisionData mBeakClosedCollision;

		private int mHeadCollisionIndex;

		private RectangleF mRoomBounds;

		/// <summary>
		/// Unwaved hover position moved by steering; mPosition adds the wave offset to it.
		/// </summary>
		private Vector2 mGeneralPosition;

		/// <summary>
		/// Whether OpenMouth's collision flags are in effect.
		/// </summary>
		private bool mMouthOpen;

		private enum THSpitBugBossState
		{
			IDLE,
			FIRE,
			WOUND,
			STING,
			LAUNCH_FIGHTERS
		}
	}
}
