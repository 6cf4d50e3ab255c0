/*
 * Drives a scorpion boss enemy as a frame-based state machine. UpdateInternal runs the current
 * state each frame (idle, stun, crouch, walking, jump or flamethrower), and the SwitchTo methods
 * set up each state's animation, timers and counters. TakeDamage keeps two damage tallies, one for
 * stun and one for flame, and changes state when either passes its threshold. ExposeHead and
 * RetractHead toggle whether the head hitbox only takes damage or also deals it. Outside the
 * flamethrower state, a timed volley pulses the node sprites and then fires the arm projectile
 * from three muzzles in turn. Speed, rate of fire and crouch chance all scale with the base
 * class's damage amount.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THScorpionBoss))]
    class THScorpionBoss : THBoss
    {
        #region Type Declarations

        /// <summary>
        /// Bit values written to the head collision's flags. TAKES_DAMAGE alone marks the head as
        /// exposed, and TAKES_DAMAGE combined with DAMAGES marks it as retracted. ExposeHead and
        /// RetractHead compare against exactly these values.
        /// </summary>
        [Flags]
        enum THAttackFlags : uint
        {
            TAKES_DAMAGE = 1,
            DAMAGES = 2,
        }

        #endregion

        /// <summary>
        /// Upper end of the multiplier applied to the idle countdown and the volley timer as damage
        /// amount rises. At damage amount 0 these timers run at 1x, and at 1 they run 1.25x faster.
        /// </summary>
        private static float MAX_ADRENALINE_FACTOR = 1.25f;
        /// <summary>
        /// Zoom ramps over a horizontal distance from 192 to 800 pixels. ZOOM_DELTA is their
        /// difference (800 - 192 = 608) and is what divides the distance in UpdateInternal, so it
        /// must change along with either bound.
        /// </summary>
        private const float MIN_ZOOM_RANGE = 192;
        private const float MAX_ZOOM_RANGE = 800;
        private const float ZOOM_DELTA = 608;
        /// <summary>
        /// Frames between volleys, interpolated from 90 at damage amount 0 down to 45 at 1.
        /// </summary>
        private const float MAX_FIRING_ROF = 90.0f;
        private const float MIN_FIRING_ROF = 45.0f;
        private const float WALK_SPEED = 1.0f;
        private const float JUMP_X_SPEED = 4.0f;
        /// <summary>
        /// Animation and walk speed multiplier, interpolated from 2 to 3 by damage amount. Sprites
        /// get a time stretch equal to its reciprocal.
        /// </summary>
        private const float MAX_ANIMATION_SPEED = 3.0f;
        private const float MIN_ANIMATION_SPEED = 2.0f;

        private const float MIN_ENEMY_DISTANCE = 128.0f;
        private const float MAX_ENEMY_DISTANCE = 175.0f;
        /// <summary>
        /// Each volley fires one projectile from each arm muzzle, MUZ_0 through MUZ_2. The shots
        /// are spaced 30 scaled frames apart after the opening pulse.
        /// </summary>
        private const int NUM_ARM_MUZZLES = 3;
        private const float ARM_MUZZLE_INTERVAL = 30.0f;

        public float mElapsedFrames = 0;

        /// <summary>
        /// Maps the "ScorpionBoss" key in the NPC factory to Create.
        /// </summary>
        public new static void AddToFactory()
        {
            THNPCFactory.AddDelegate("ScorpionBoss", new THNPCCreationDelegate(THScorpionBoss.Create));
        }

        /// <summary>
        /// Returns null when the save already marks ScorpionBoss completed, so a defeated boss is
        /// not spawned again. mapObject and the flip flags are not used.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            THSaveData save = DalviLin.mGame.GetCurrentSave();
            if (!save.IsCompleted("ScorpionBoss"))
                return new THScorpionBoss(content, npcData, position);
            else
                return null;
        }

        /// <summary>
        /// States run by UpdateInternal's switch. Each has a SwitchTo method that sets its
        /// animation and resets its timers.
        /// </summary>
        enum THScorpionBossState
        {
            IDLE,
            STUN,
            CROUCH,
            WALKING,
            JUMP,
            FLAMETHROWER
        };

        /// <summary>
        /// Volley progress: 0 means waiting for the rate-of-fire timer, 1 means the nodes have
        /// pulsed, and 2 to 4 count the muzzles fired. It resets to 0 when it reaches
        /// NUM_ARM_MUZZLES + 1.
        /// </summary>
        private int mFireCounter;

        private THFacingDirs mMovementDir = THFacingDirs.Left;

        THWeapon mAuxWeapon;
        THWeapon mMainWeapon;

        /// <summary>
        /// Crouch lasts at least this many frames. The flamethrower state also ends at this same
        /// count, after a 60-frame priming phase.
        /// </summary>
        private const float CROUCH_FRAMES = 240.0f;
        private const float STUN_FRAMES = 90.0f;
        private const float MIN_IDLE_FRAMES = 0.0f;
        private const float MAX_IDLE_FRAMES = 120.0f;
        private const float PRIME_FLAMETHROWER_FRAMES = 60.0f;
        private const float FLAME_FRAMES = 180.0f;
        private const float ANIMATION_BLEND_FRAMES = 15;

        /// <summary>
        /// Running damage tallies fed by TakeDamage. Body hits add to both, while head hits add
        /// only to mFlameDamage. Reaching 100 stun damage or 500 flame damage triggers a state
        /// change.
        /// </summary>
        private int mStunDamage;
        private int mFlameDamage;

        private const int DAMAGE_BEFORE_STUN = 100;
        private const int DAMAGE_BEFORE_FLAME = 500;

        private float mFiringFrames;
        private float mCrouchFrames;
        private float mStunFrames;

        private const int NUM_NODE_SPRITES = 10;

        private THParticleSpawner mSpawner;

        private THScorpionBossState mState;

        private float mIdleFrames;
        private float mFlameFrames;

        /// <summary>
        /// Steps left in the current walk. One step is one play-through of the non-looping
        /// ScorpionWalk animation.
        /// </summary>
        private int mWalkSteps;

        private THMultiSprite mMultiSprite;
        private THMSHierarchyLayer mBodyGroup;

        private List<THSprite> mNodeSprites;

        /// <summary>
        /// Idle walks keep mStepsFromCenter within plus or minus 3 by forcing the direction at the
        /// limits. Recoil walks take 3 or 4 steps, because Random.Next excludes its upper bound.
        /// </summary>
        private const int MAX_STEPS_FROM_CENTER = 3;
        private const int MIN_RECOIL_STEPS = 3;
        private const int MAX_RECOIL_STEPS = 5;

        /// <summary>
        /// Set for recoil walks. When the walk ends, mStepsFromCenter is reset to 0, so the idle
        /// wander treats the landing spot as the new center.
        /// </summary>
        private bool mRecoilingFromStun;

        private int mStepsFromCenter = 0;
        /// <summary>
        /// Chance to crouch after a walk, from 10% at damage amount 0 to 20% at 1.
        /// </summary>
        private const float MIN_CROUCH_CHANCE = 0.1f;
        private const float MAX_CROUCH_CHANCE = 0.2f;

        private THMSHierarchyLayer mHeadLayer;
        private THMSCollisionData mHeadCollision;
        private int mHeadCollisionIndex = 0;

        /// <summary>
        /// Room pixel bounds, shrunk inward by the constructor. Walking past the left or right edge
        /// triggers a jump, and the jump targets and lands on the bottom center.
        /// </summary>
        private RectangleF mRoomBounds;

        private const float JUMP_HEIGHT = 128;
        /// <summary>
        /// Jump state: mRising is cleared once vertical velocity turns downward, mJumpTime is the
        /// total jump length in frames, and mJumpFrames counts the frames elapsed.
        /// </summary>
        private bool mRising = true;

        private float mJumpTime = 0;
        private float mGravity = 0;
        private float mJumpFrames = 0;

        private bool mFlameFiring = false;
        THSoundEffect mFlameThrowerSound;

        /// <summary>
        /// Assumes the base class created a THMultiSprite as mSprite. The flame spawner is
        /// allocated with zero emission and the looped flame sound is paused, so both stay silent
        /// until the flamethrower state fires. Node sprites are collected for whichever of
        /// ScorpionNode0 to ScorpionNode9 exist. The head starts exposed, with its hitbox only
        /// taking damage.
        /// </summary>
        public THScorpionBoss(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, (THMapObject)null)
        {
            mRoomBounds = (RectangleF)DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
            // Negative inflation pulls the edges inward, by 112 horizontally and 64 vertically.
            // This copy is separate from the full bounds read each frame in UpdateInternal.
            mRoomBounds.Inflate(-112, -64);

            this.mMultiSprite = (THMultiSprite)(object)this.mSprite;
            this.mMultiSprite.SetPosition(position);

            this.mBodyGroup = this.mMultiSprite.GetLayer("ScorpionBossGroup");

            mFacing = THFacingDirs.Left;

            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

            THParticleSpawnerData scornpionFlames = particleManager.GetSpawnerData("ScorpionFlames");

            mSpawner = particleManager.AllocateSpawner(content, scornpionFlames, DalviLin.mGame.GetSpriteEffect());

            mSpawner.SetEmissionScale(0);

             mFlameThrowerSound = DalviLin.mGame.mAudio.mFlameThrower2Sound;
             mFlameThrowerSound.SetLooped(true);
             mFlameThrowerSound.Pause();

            mNodeSprites = new List<THSprite>();

            for (int i = 0; i < NUM_NODE_SPRITES; i++)
            {
                THMSHierarchyLayer layer = this.mMultiSprite.GetProxyLayer("ScorpionNode" + i);
                if (layer != null)
                {
                    layer.SetManualSpriteControl(true);
                    layer.mSprite.PlayAnimation("ScorpionNodeIdle", true);
                    mNodeSprites.Add(layer.mSprite);
                }
            }

            mHeadCollision = this.mMultiSprite.GetCollision("COL_VulnerableHead");
            mHeadCollision.mCollisionFlags = (uint)THAttackFlags.TAKES_DAMAGE;
            mHeadCollisionIndex = mMultiSprite.GetCollisionIndex("COL_VulnerableHead");

            mHeadLayer = this.mMultiSprite.GetProxyLayer("ScorpionHead");
            mHeadLayer.SetManualSpriteControl(true);
            mHeadLayer.mSprite.PlayAnimation("ScorpionHeadExposed", true);

            SwitchToIdleState();
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            THWeaponFactory weaponFactory = DalviLin.GetGameplay().GetWeaponFactory();

            // Weapons are looked up on each room entry. The arm volley fires mAuxWeapon, and the
            // flame particles compute damage with mMainWeapon.
            mAuxWeapon = weaponFactory.GetWeapon("ScorpionArmProj");
            mMainWeapon = weaponFactory.GetWeapon("ScorpionFlames");
        }

        internal void SwitchToIdleState()
        {
            mState = THScorpionBossState.IDLE;

            mMultiSprite.SetReverse(false);
            mMultiSprite.PlayAnimation("ScorpionIdle", true, ANIMATION_BLEND_FRAMES);
            mMultiSprite.SetLooping(true);

            // Random.Next excludes the upper bound, so the idle pause is 0 to 119 frames before
            // scaling by firingScale.
            mIdleFrames = mRandom.Next((int)MIN_IDLE_FRAMES, (int)MAX_IDLE_FRAMES);
        }

        internal void SwitchToStunState()
        {
            mState = THScorpionBossState.STUN;

            mMultiSprite.SetReverse(false);
            mMultiSprite.PlayAnimation("ScorpionIdle", true, ANIMATION_BLEND_FRAMES);
            mMultiSprite.SetLooping(true);

            // Stun exposes the head and zeroes the volley timer. The boss then holds still for 90
            // frames before dropping into a crouch.
            ExposeHead();

            mStunFrames = STUN_FRAMES;

            mFiringFrames = 0.0f;

            mFireCounter = 0;
        }

        internal void SwitchToCrouchState()
        {
            mState = THScorpionBossState.CROUCH;

            mMultiSprite.SetReverse(false);
            mMultiSprite.PlayAnimation("ScorpionCrouch", true, ANIMATION_BLEND_FRAMES);
            mMultiSprite.SetLooping(true);

            // Crouch hides the head, making its hitbox damaging as well. The volley timer starts
            // at 45 rather than 0, which brings the first volley forward.
            RetractHead();

            mCrouchFrames = 0;
            mFiringFrames = MIN_FIRING_ROF;

            mFireCounter = 0;
        }

        private void SwitchToJumpState()
        {
            mState = THScorpionBossState.JUMP;

            float damageAmount = GetDamageAmount();

            float animSpeed = MathHelper.Lerp(MIN_ANIMATION_SPEED, MAX_ANIMATION_SPEED, damageAmount);

            mMultiSprite.PlayAnimation("ScorpionJump", true, 12);
            mMultiSprite.SetLooping(false);

            GetAdditionalSound("Jump").Play();

            // The jump always targets the bottom center of the shrunk room bounds and moves
            // horizontally at 4 pixels per frame. Its duration in frames is therefore the
            // horizontal gap divided by 4.
            Vector2 bottomCenter = mRoomBounds.GetBottomCenter();

            float xDist = Math.Abs((bottomCenter - mPosition).X);

            mJumpFrames = 0;
            mJumpTime = xDist / JUMP_X_SPEED;

            // Stretches the non-looping jump animation so it lasts as long as the jump itself.
            mMultiSprite.SetTimeStretch(mJumpTime / mMultiSprite.GetDuration());

            float halfJumpT = mJumpTime * 0.5f;

            // With launch speed -2H/(T/2) and gravity 2H/(T/2)^2, upward speed reaches zero
            // exactly at T/2, after rising H = 128. For a 400-pixel gap: T = 100, T/2 = 50, launch
            // speed -5.12 and gravity 0.1024 per frame.
            mVelocity.Y = -2 * JUMP_HEIGHT / halfJumpT;
            mGravity = 2 * JUMP_HEIGHT / (halfJumpT * halfJumpT);

            mRising = true;

            if (bottomCenter.X < mPosition.X)
            {
                mFacing = THFacingDirs.Left;
                mMovementDir = THFacingDirs.Left;
            }
            else
            {
                mFacing = THFacingDirs.Right;
                mMovementDir = THFacingDirs.Right;
            }
        }

        public override void OnRoomExit(THRoom room)
        {
            // Stops the looped flame sound so it does not keep playing after the room is left.
            mFlameThrowerSound.Stop();

            base.OnRoomExit(room);
        }

        public override void OnHeroDied()
        {
            // Silences the flames and returns to idle when the hero dies, so a flamethrower in
            // progress does not keep running.
            mFlameFiring = false;
            mFlameThrowerSound.Stop();
            mSpawner.SetEmissionScale(0);

            SwitchToIdleState();

            base.OnHeroDied();
        }

        internal void SwitchToFlameState()
        {
            mState = THScorpionBossState.FLAMETHROWER;

            GetAdditionalSound("Roar2").Play();

            mMultiSprite.SetReverse(false);
            mMultiSprite.PlayAnimation("ScorpionFlameThrower", true, ANIMATION_BLEND_FRAMES);
            mMultiSprite.SetLooping(true);

            RetractHead();

            // Both tallies reset on entry, so the next flamethrower needs another 500 damage.
            mFlameDamage = 0;
            mStunDamage = 0;

            mFlameFrames = 0;
            mFiringFrames = 0;

            mFireCounter = 0;
        }

        /// <summary>
        /// Faces the hero horizontally; a hero at exactly the same X counts as Right. The return
        /// value is always true.
        /// </summary>
        public bool UpdateFacing()
        {
            if ((DalviLin.GetGameplay().GetHero().GetPosition() - mPosition).X < 0)
            {
                mFacing = THFacingDirs.Left;
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }

            return true;
        }

        /// <summary>
        /// Sets up a walk without touching facing or reverse playback, so a recoil keeps facing the
        /// hero while moving away. blend chooses whether the first step blends from the previous
        /// animation over 15 frames.
        /// </summary>
        internal void SwitchToWalkState(THFacingDirs movementDir, int numSteps, bool blend)
        {
            mMovementDir = movementDir;

            if (blend)
            {
                mMultiSprite.PlayAnimation("ScorpionWalk", true, ANIMATION_BLEND_FRAMES);
            }
            else
            {
                mMultiSprite.PlayAnimation("ScorpionWalk", true);
            }

            mState = THScorpionBossState.WALKING;

            mWalkSteps = numSteps;

            mMultiSprite.SetLooping(false);
        }

        /// <summary>
        /// Only wounding hits outside the jump and flamethrower states count toward the tallies. A
        /// head hit adds only to flame damage. Unless the boss is walking, a head hit also makes it
        /// roar, retract the head and recoil 3 or 4 steps away from its facing, with the walk
        /// played in reverse. After tallying, flame damage is checked before stun damage, and
        /// either threshold becomes a walk when the hero is within 64 pixels horizontally.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult ret = base.TakeDamage(weapon, attacker, ref collisionResults);

            if (ret == THDamageResult.WOUNDED && mState != THScorpionBossState.JUMP && mState != THScorpionBossState.FLAMETHROWER)
            {
                if (collisionResults.mMultiCollidableIndex == mHeadCollisionIndex)
                {
                    mFlameDamage += weapon.GetDamage();

                    if (mIsAlive && !mIsDying && mState != THScorpionBossState.WALKING)
                    {
                        GetAdditionalSound("Roar4").Play();

                        mSprite.SetReverse(true);

                        THFacingDirs recoilDir;

                        if (mFacing == THFacingDirs.Left)
                        {
                            recoilDir = THFacingDirs.Right;
                        }
                        else
                        {
                            recoilDir = THFacingDirs.Left;
                        }

                        mRecoilingFromStun = true;

                        RetractHead();
                        SwitchToWalkState(recoilDir, mRandom.Next(MIN_RECOIL_STEPS, MAX_RECOIL_STEPS), false);
                    }
                }
                else
                {
                    mStunDamage += weapon.GetDamage();
                    mFlameDamage += weapon.GetDamage();
                }

                float enemyDist = DalviLin.GetGameplay().GetHero().GetPosition().X - mPosition.X;

                if (mFlameDamage >= DAMAGE_BEFORE_FLAME)
                {
                    mStunDamage = 0;

                    // With the hero close, the boss walks off first. mFlameDamage stays at or
                    // above 500, so the WALKING state starts the flamethrower when those steps
                    // end.
                    if (Math.Abs(enemyDist) < 64)
                    {
                        SwitchToWalkState(mMovementDir, mRandom.Next(MIN_RECOIL_STEPS, MAX_RECOIL_STEPS), false);
                    }
                    else
                    {
                        mFlameDamage = 0;
                        SwitchToFlameState();
                    }
                }
                else if (mStunDamage >= DAMAGE_BEFORE_STUN)
                {
                    mStunDamage = 0;

                    // Close to the hero, a stun becomes a recoil walk instead. The stun tally is
                    // already cleared, so that stun is dropped rather than deferred.
                    if (Math.Abs(enemyDist) < 64)
                    {
                        mRecoilingFromStun = true;
                        SwitchToWalkState(mMovementDir, mRandom.Next(MIN_RECOIL_STEPS, MAX_RECOIL_STEPS), false);
                    }
                    else
                    {
                        SwitchToStunState();
                    }
                }
            }

            return ret;
        }

        internal void ExposeHead()
        {
            // The flag check makes repeated calls do nothing, so the expose animation and roar
            // play only on a real change.
            if (mHeadCollision.mCollisionFlags != (uint)THAttackFlags.TAKES_DAMAGE)
            {
                GetAdditionalSound("Roar2").Play();

                mHeadLayer.mSprite.PlayAnimation("ScorpionHeadExpose", true);
                mHeadLayer.mSprite.QueueAnimation("ScorpionHeadExposed");
                mHeadCollision.mCollisionFlags = (uint)THAttackFlags.TAKES_DAMAGE;
            }
        }

        internal void RetractHead()
        {
            if (mHeadCollision.mCollisionFlags == (uint)THAttackFlags.TAKES_DAMAGE)
            {
                mHeadLayer.mSprite.PlayAnimation("ScorpionHeadRetract", true);
                mHeadLayer.mSprite.QueueAnimation("ScorpionHeadIdle");
                // Adding DAMAGES marks the head as retracted. The queued idle head animation
                // follows once the retract animation ends.
                mHeadCollision.mCollisionFlags = (uint)(THAttackFlags.TAKES_DAMAGE | THAttackFlags.DAMAGES);
            }
        }

        public override void BeginDeath()
        {
            base.BeginDeath();

            // Zooms from the current screen scale toward 2, reusing the 60-frame priming constant
            // as the zoom's third argument.
            THZoomState zoomState = new THZoomState(DalviLin.GetGameplay().mCamera.GetScreenScale(), 2, PRIME_FLAMETHROWER_FRAMES);
            DalviLin.mGame.AddUIState(zoomState);
        }

        /// <summary>
        /// Stops the flames and removes the spawner before the base death handling. It then records
        /// a speedrun checkpoint under this NPC's name and queues the defeat dialogue, unless the
        /// save already marks that dialogue completed.
        /// </summary>
        public override void Die()
        {
            mFlameThrowerSound.Stop();
            mFlameFiring = false;
            mSpawner.SetEmissionScale(0);
            DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mSpawner);

            base.Die();

            DalviLin.mGame.GetCurrentSave().AddSpeedrunCheckpoint(mNPCData.mName);

            if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DIALOGUE_ScorpionBossDefeat"))
            {
                THCutsceneState cutsceneState = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_ScorpionBossDefeat", DalviLin.GetGameplay().GetContent(), null);
                DalviLin.mGame.AddUIState(cutsceneState);
            }
        }

        /// <summary>
        /// Runs the AI only while alive and not dying, but base.UpdateInternal runs every frame
        /// regardless. The three lerps share one damage amount: at 0.5, animSpeed is 2.5,
        /// firingScale is 1.125 and firingRof is 67.5.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (this.mIsAlive && !this.mIsDying)
            {
                THHero hero = DalviLin.GetGameplay().GetHero();

                Vector2 heroDist = hero.GetPosition() - mPosition;

                float damageAmount = GetDamageAmount();

                float animSpeed = MathHelper.Lerp(MIN_ANIMATION_SPEED, MAX_ANIMATION_SPEED, damageAmount);

                float firingScale = MathHelper.Lerp(1, MAX_ADRENALINE_FACTOR, damageAmount);

                float firingRof = MathHelper.Lerp(MAX_FIRING_ROF, MIN_FIRING_ROF, damageAmount);

                RectangleF roomBounds = (RectangleF)DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();

                if (DalviLin.GetGameplay().GetCurrentRoom().GetFullyInRoom() == true)
                {
                    // The zoom measures from a point 64 pixels beyond the boss on the side away
                    // from the hero, which adds 64 to the distance. With the hero 400 pixels to
                    // the left: (464 - 192) / 608 ≈ 0.45, smoothed between scale 1 and 2.
                    Vector2 heroAimTarget = mPosition;

                    if (hero.GetPosition().X < mPosition.X)
                    {
                        heroAimTarget.X += 64;
                    }
                    else
                    {
                        heroAimTarget.X -= 64;
                    }

                    float zoomAmount = Math.Abs(hero.GetPosition().X - heroAimTarget.X) - MIN_ZOOM_RANGE;
                    zoomAmount /= ZOOM_DELTA;
                    zoomAmount = MathHelper.Clamp(zoomAmount, 0, 1);

                    float screenScale = MathHelper.SmoothStep(1, 2, zoomAmount);

                    DalviLin.GetGameplay().mCamera.SetScreenScale(screenScale, 30);
                }

                switch (mState)
                {
                    case THScorpionBossState.IDLE:
                        {
                            this.mSprite.SetTimeStretch(1.0f / animSpeed);

                            this.UpdateFacing();

                            // firingScale shortens the idle pause as damage grows.
                            mIdleFrames -= (elapsedFrames * firingScale);
                            if (mIdleFrames <= 0)
                            {
                                THFacingDirs movementDir;

                                // At the limit of 3 steps from center, the direction is forced
                                // back toward center; otherwise it is a coin flip.
                                if (mStepsFromCenter >= MAX_STEPS_FROM_CENTER)
                                {
                                    movementDir = THFacingDirs.Left;
                                }
                                else if (mStepsFromCenter <= -MAX_STEPS_FROM_CENTER)
                                {
                                    movementDir = THFacingDirs.Right;
                                }
                                else if (mRandom.NextDouble() < 0.5)
                                {
                                    movementDir = THFacingDirs.Left;
                                }
                                else
                                {
                                    movementDir = THFacingDirs.Right;
                                }

                                // numSteps is first the distance to the far limit in that
                                // direction. Random.Next(1, n) then picks 1 to n - 1 steps, or 1
                                // when n is 1. Going Left from center, n = 3, giving 1 or 2 steps.
                                int numSteps = 0;

                                if (movementDir == THFacingDirs.Left)
                                {
                                    numSteps = Math.Abs(-MAX_STEPS_FROM_CENTER - mStepsFromCenter);
                                }
                                else
                                {
                                    numSteps = MAX_STEPS_FROM_CENTER - mStepsFromCenter;
                                }

                                numSteps = mRandom.Next(1, numSteps);

                                SwitchToWalkState(movementDir, numSteps, false);
                            }
                        }
                        break;
                    case THScorpionBossState.STUN:
                        {
                            // Stun only counts down here; the stun animation and the exposed head
                            // were set on entry.
                            mStunFrames -= elapsedFrames;
                            if (mStunFrames <= 0)
                            {
                                mStunFrames = 0;
                                SwitchToCrouchState();
                            }
                        }
                        break;
                    case THScorpionBossState.CROUCH:
                        {
                            this.mSprite.SetTimeStretch(1.0f / animSpeed);

                            mCrouchFrames += (elapsedFrames);
                            // After the minimum crouch, the boss stands only when the hero is
                            // exposed. That means Indra not crouching, crouch-walking or wounded,
                            // or any other hero, treated as THDrone, in mid-jump. Otherwise the
                            // boss stays crouched, and volleys keep firing meanwhile.
                            if (mCrouchFrames >= CROUCH_FRAMES)
                            {
                                if (hero == DalviLin.GetGameplay().GetIndra())
                                {
                                    THIndra indra = (THIndra)hero;

                                    if (indra.GetCurrentState() != indra.GetState(THHeroStates.CROUCHWALK) &&
                                        indra.GetCurrentState() != indra.GetState(THHeroStates.CROUCH) &&
                                        indra.GetCurrentState() != indra.GetState(THHeroStates.WOUND))
                                    {
                                        SwitchToIdleState();
                                    }
                                }
                                else
                                {
                                    THDrone drone = (THDrone)hero;

                                    if (drone.GetCurrentState() == drone.GetState(THHeroStates.JUMP))
                                    {
                                        SwitchToIdleState();
                                    }
                                }
                            }
                        }
                        break;
                    case THScorpionBossState.WALKING:
                        {
                            this.mSprite.SetTimeStretch(1.0f / animSpeed);

                            // Each finished play of the walk animation counts as one step and
                            // moves mStepsFromCenter by one in the walk direction.
                            if (this.mSprite.IsFinished())
                            {
                                mWalkSteps--;

                                if (mMovementDir == THFacingDirs.Left)
                                {
                                    mStepsFromCenter--;
                                }
                                else
                                {
                                    mStepsFromCenter++;
                                }

                                if (mWalkSteps <= 0)
                                {
                                    this.UpdateFacing();

                                    if (mRecoilingFromStun == true)
                                    {
                                        mStepsFromCenter = 0;
                                        mRecoilingFromStun = false;
                                    }

                                    if (mFlameDamage >= DAMAGE_BEFORE_FLAME)
                                    {
                                        SwitchToFlameState();
                                    }
                                    else
                                    {
                                        float crouchChance = MathHelper.Lerp(MIN_CROUCH_CHANCE, MAX_CROUCH_CHANCE, damageAmount);

                                        if (mRandom.NextDouble() < crouchChance)
                                        {
                                            SwitchToCrouchState();
                                        }
                                        else
                                        {
                                            SwitchToIdleState();
                                        }
                                    }
                                }
                                else
                                {
                                    // Replays the walk animation, without blending, for the next
                                    // step.
                                    mMultiSprite.PlayAnimation("ScorpionWalk", true);
                                    mSprite.RestartAnimation();
                                }
                            }

                            // Movement applies only if the step logic above kept the state as
                            // WALKING. Speed is WALK_SPEED times animSpeed, so 2 to 3 pixels per
                            // frame.
                            if (mState == THScorpionBossState.WALKING)
                            {
                                mVelocity = new Vector2(WALK_SPEED * animSpeed, 0);

                                if (mMovementDir == THFacingDirs.Left)
                                {
                                    mVelocity.X = -mVelocity.X;
                                }

                                mPosition.X += mVelocity.X * elapsedFrames;
                            }

                            mSprite.SetPosition(mPosition);

                            // Leaving the shrunk room bounds on either side starts a jump back to
                            // the bottom center.
                            RectangleF bounds = this.GetWorldCollisionBounds().CreateBoundingRect();

                            if (bounds.X < mRoomBounds.X || bounds.Right > mRoomBounds.Right)
                            {
                                SwitchToJumpState();
                            }
                        }
                        break;
                    case THScorpionBossState.JUMP:
                        {
                            mJumpFrames += elapsedFrames;

                            if (mMovementDir == THFacingDirs.Left)
                            {
                                mVelocity.X = -JUMP_X_SPEED;
                            }
                            else
                            {
                                mVelocity.X = JUMP_X_SPEED;
                            }

                            // When velocity turns downward at the apex, it is snapped to zero once
                            // and mRising is cleared. Gravity then keeps adding every frame.
                            if (mRising == true)
                            {
                                if (mVelocity.Y > 0)
                                {
                                    mRising = false;
                                    mVelocity.Y = 0;
                                }
                            }

                            mVelocity.Y += (mGravity * elapsedFrames);

                            mPosition += (mVelocity * elapsedFrames);

                            // The jump ends by elapsed frames, not by contact. Y is snapped to the
                            // bottom of the shrunk bounds, whatever the integration reached.
                            if (mJumpFrames >= mJumpTime)
                            {
                                GetAdditionalSound("Land").Play();

                                mPosition.Y = mRoomBounds.Bottom;
                                mVelocity.Y = 0;
                                mMultiSprite.SetPaused(false);
                                SwitchToIdleState();
                                // Replaces the jump's stretch so idle plays at the damage-scaled
                                // speed.
                                mSprite.SetTimeStretch(1.0f / animSpeed);
                            }
                        }
                        break;
                    case THScorpionBossState.FLAMETHROWER:
                        {
                            // Timeline: 0 to 60 frames priming with the sound paused, 60 to 240
                            // frames emitting flames from the MUZ_Tail_0 muzzle, then back to
                            // idle.
                            mFlameFrames += elapsedFrames;

                            if (mFlameFrames >= CROUCH_FRAMES)
                            {
                                mFlameFiring = false;
                                mFlameThrowerSound.Pause();
                                mSpawner.SetEmissionScale(0);

                                SwitchToIdleState();
                            }
                            else
                            {
                                if (mFlameFrames >= PRIME_FLAMETHROWER_FRAMES && mFlameFiring == false)
                                {
                                    mFlameFiring = true;
                                    mFlameThrowerSound.Resume();
                                }

                                // The spawner follows the tail muzzle's position and angle each
                                // frame, since the animation moves the muzzle.
                                if (mFlameFiring == true)
                                {
                                    THMSMuzzleData muzzleData = this.mMultiSprite.GetMuzzle("MUZ_Tail_0");
                                    mSpawner.SetPosition(new Vector2(muzzleData.mX, muzzleData.mY));
                                    mSpawner.SetRotation(muzzleData.mAngle);
                                    mSpawner.SetEmissionScale(1);
                                }
                            }
                        }
                        break;
                }

                // The art faces left unflipped; facing Right mirrors it.
                if (mFacing == THFacingDirs.Right)
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }

                // Volley sequence with firingRof 90: the first frame past 90 pulses all node
                // sprites and roars. Past 120, 150 and 180 it fires MUZ_0, MUZ_1 and MUZ_2. After
                // the third shot the counter reaches 4 and the timer resets. The flamethrower
                // state pauses this timer.
                if (mState != THScorpionBossState.FLAMETHROWER)
                {
                    mFiringFrames += (elapsedFrames * firingScale);
                    if (mFiringFrames > firingRof)
                    {
                        if (mFireCounter == 0)
                        {
                            GetAdditionalSound("Roar3").Play();

                            for (int i = 0; i < this.mNodeSprites.Count; ++i)
                            {
                                this.mNodeSprites[i].PlayAnimation("ScorpionNodePulsate", true);
                                this.mNodeSprites[i].RestartAnimation();
                            }

                            mFireCounter++;
                        }
                        else if (mFiringFrames > firingRof + (ARM_MUZZLE_INTERVAL * mFireCounter))
                        {
                            // mFireCounter is one ahead of the muzzle index, because its first
                            // increment marks the pulse.
                            int muzzleIndex = mFireCounter - 1;

                            string muzzleName = "MUZ_" + muzzleIndex;

                            mAuxWeapon.Fire((THCharacter)this, muzzleName, mAllegiance,
                                this.mMultiSprite.GetMuzzle(muzzleName).mAngle);

                            mFireCounter++;
                        }

                        if (mFireCounter >= (NUM_ARM_MUZZLES + 1))
                        {
                            mFireCounter = 0;
                            mFiringFrames = 0;
                        }
                    }
                }

                // The flame particles compute damage through mMainWeapon on every frame the boss
                // is alive.
                mSpawner.GetBuffer().ComputeDamage((THCharacter)this, THAllegiance.FOE, mMainWeapon, 0.85f);
            }

            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Draws only while alive, passing the shader a pulse color, a health ratio and a damage
        /// flash value.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsAlive == true)
            {
                float beatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();

                Vector4 pulseColor;

                // The beat count modulo 4 picks the color for each beat of a four-beat bar: red,
                // dark red, red, white.
                float beatTime = beatCount % 4;

                if (beatTime < 1)
                {
                    pulseColor = Color.Red.ToVector4();
                }
                else if (beatTime < 2)
                {
                    pulseColor = Color.DarkRed.ToVector4();
                }
                else if (beatTime < 3)
                {
                    pulseColor = Color.Red.ToVector4();
                }
                else
                {
                    pulseColor = Color.White.ToVector4();
                }

                // Adding π/2 makes this a cosine of beat × π × pulse rate. Scaling by 1.5 and
                // clamping flattens the peaks, and the next step maps -1..1 to 0..1. At beat 0 the
                // sine is 1, giving full color; the result is 0 wherever the cosine is at or below
                // -2/3.
                float sineVal = (float)Math.Sin(((beatCount * MathHelper.Pi * mNPCData.mPulseRate) + MathHelper.PiOver2));

                sineVal *= 1.5f;

                sineVal = MathHelper.Clamp(sineVal, -1.0f, 1.0f);
                sineVal = (sineVal + 1.0f) * 0.5f;

                pulseColor *= sineVal;

                // 0 at full health, rising to 1 as hit points fall to zero; the clamp keeps it in
                // that range if hit points leave it.
                float healthRatio = 1.0f - ((float)mHitPoints / (float)mMaxHitPoints);
                healthRatio = MathHelper.Clamp(healthRatio, 0.0f, 1.0f);

                if (mDamageFlashFrames > 0)
                {
                    // The damage technique is used while flash frames remain.
                    effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
                }
                else
                {
                    effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                }

                // Scales the remaining flash frames by 0.75/20, so 20 remaining flash frames give
                // 0.75.
                float damageType = (mDamageFlashFrames * 0.75f) / 20;

                THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(damageType, healthRatio, 0, 0));

                THGraphics.SetEffectParameter(effect, "PulseColor", pulseColor);

                mMultiSprite.Draw(spriteBatch);
            }
        }
    }
}
