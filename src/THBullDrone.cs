/*
 * Runs a boss NPC built from a Spine skeleton plus four sub-NPCs (barrels, laser, missile pod and
 * face), which the constructor creates, adds to the room and attaches to bones. UpdateInternal
 * drives a state machine. In idle the drone waits, then wanders a few steps around its starting
 * point. Walking past the shrunken room bounds sets off a jump toward the bottom center. Once
 * aggro with the cooldown spent, it picks an attack from the sub-NPCs' CanFire results, in an
 * order set by whether hit points are above half. Spine animation events reach OnEvent, which
 * plays footstep sounds and fires the weapons fetched in OnRoomEnter. ApplyDamage builds up damage
 * toward a stun that makes the drone back away and then attack; Die kills any sub-NPC still alive.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    enum THBullDroneState
    {
        IDLE,
        WALKING,
        TOJUMP,
        JUMP,
        LAND,
        TURN,
        TOGUN,
        FIREGUN,
        FROMGUN,
        TOLASER,
        FIRELASER,
        FROMLASER,
        FIREMISSILES
    };

    [THFactory(typeof(THBullDrone))]
    class THBullDrone : THNPC
    {
        public float mElapsedFrames;

        const float WALK_SPEED = 1f;
        const float JUMP_X_SPEED = 4f;

        const float MAX_AGGRO_SPEED = 1.5f;
        const float MIN_AGGRO_SPEED = 1.0f;
        const float IDLE_SPEED = 0.75f;
        const float STUN_FRAMES = 90; // 1.5 sec
        /// <summary>
        /// Idle delays come from Random.Next, whose upper bound is exclusive, so they run 0 to 119
        /// frames before actGrowth scaling.
        /// </summary>
        const float MIN_IDLE_FRAMES = 0;
        const float MAX_IDLE_FRAMES = 120;
        /// <summary>
        /// Frames between attacks. The cooldown is reset on entering aggro and when an attack
        /// finishes, and actGrowth drains it faster.
        /// </summary>
        const float COOLDOWN_FRAMES = 120;
        /// <summary>
        /// Distance in pixels from the face bone to the enemy's collision center within which the
        /// drone can notice the enemy.
        /// </summary>
        const float VISION_RANGE = 180;
        /// <summary>
        /// Cooldown and idle timers drain up to this much faster as GetDamageAmount rises toward 1.
        /// </summary>
        const float MAX_ADRENALINE_FACTOR = 1.25f;
        /// <summary>
        /// Idle wandering is kept within this many walk steps to either side of the start. Reaching
        /// the limit forces the next walk back toward the center.
        /// </summary>
        const int MAX_STEPS_FROM_CENTER = 3;
        /// <summary>
        /// With both bounds at 2, mRandom.Next(2, 2) returns 2, so every stun recoil is two steps.
        /// </summary>
        const int MIN_RECOIL_STEPS = 2;
        const int MAX_RECOIL_STEPS = 2;
        /// <summary>
        /// Peak height in pixels of the jump arc, reached at half the jump time.
        /// </summary>
        const float JUMP_HEIGHT = 96;
        
        THBullDroneBarrels mBarrels;
        THBullDroneLaser mLaser;
        THBullDroneMissiles mMissiles;
        THWeapon mBarrelsWeapon;
        THWeapon mMissileWeapon;
        THBullDroneState mState;
        THSpineSprite mSpineSprite;
        /// <summary>
        /// The current room's pixel bounds, shrunk by Inflate with negative amounts. The walk check
        /// compares the collision box against its side edges, and its bottom center is the jump
        /// target.
        /// </summary>
        RectangleF mRoomBounds;
        THSpineSubNPC mFace;
        /// <summary>
        /// Damage taken since the last stun or since the laser started firing. Reaching
        /// mDamageBeforeStun triggers a recoil.
        /// </summary>
        int mStunDamage;
        float mIdleFrames;
        int mWalkSteps;
        /// <summary>
        /// Signed step count from the start: each Left step subtracts one and each Right step adds
        /// one. It is reset to zero when a stun recoil walk ends.
        /// </summary>
        int mStepsFromCenter;
        /// <summary>
        /// Its Y is the ground level: a jump ends when the drone falls back to it.
        /// </summary>
        Vector2 mStartPosition;
        /// <summary>
        /// Set from the stun until the follow-up attack. A recoil walk, or a jump, landing or turn
        /// that interrupts it, ends in EnterAfterStun instead of idle. The flag also blocks attack
        /// selection while the recoil walk lasts.
        /// </summary>
        bool mRecoilingFromStun;
        float mJumpTime;
        float mGravity;
        float mJumpFrames;
        bool mAggro;
        int mDamageBeforeStun = 100;
        float mCoolDown = COOLDOWN_FRAMES;
        THFacingDirs mMovementDir = THFacingDirs.Right;
        /// <summary>
        /// True during the upward half of a jump. It is cleared when vertical speed turns positive
        /// and the Fall animation starts.
        /// </summary>
        bool mRising = true;

        new public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THBullDrone", new THNPCCreationDelegate(THBullDrone.Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THBullDrone(content, npcData, position, mapObject);
        }

        public THBullDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {
            // Uses whichever room is current during construction. The sub-NPCs below are added to
            // that same room.
            mRoomBounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
            mRoomBounds.Inflate(-112f, -64f);
            mSpineSprite = (THSpineSprite)mSprite;
            mStartPosition = position;
            mSpineSprite.SetPosition(position);
            mFacing = THFacingDirs.Right;

            // Each sub-NPC is created by factory name at the drone's position and added to the
            // room. It is then parented to a bone, a name and a hurt-bounds name on this skeleton.
            mBarrels = (THBullDroneBarrels)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "BullDroneBarrels", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mBarrels);
            mBarrels.SetParent(this, "BarrelsBone", "barrels", "BarrelsHurtBounds");

            mLaser = (THBullDroneLaser)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "BullDroneLaser", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mLaser);
            mLaser.SetParent(this, "LaserBone", "laser", "LaserHurtBounds");

            mMissiles = (THBullDroneMissiles)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "BullDroneMissiles", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mMissiles);
            mMissiles.SetParent(this, "MissilePodBone", "missiles", "MissilePodHurtBounds");

            mFace = (THSpineSubNPC)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "BullDroneFace", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mFace);
            mFace.SetParent(this, "facebone", "face", "FaceHurtBounds");

            mSpineSprite.SetBlendFrames(5);

            // EnterIdle sets the starting state and a random idle delay before the first walk.
            EnterIdle();

            // From here on, Spine animation events reach OnEvent.
            mSpineSprite.SetOnEventDelegate(new THSpriteDelegate(OnEvent));
        }

        internal override void OnSubNPCDied(THSubNPC subNPC)
        {
            base.OnSubNPCDied(subNPC);
        }
        
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // The weapons are fetched on room entry, not in the constructor. Muzzle and Missile
            // events in OnEvent call Fire on them, so those events depend on this having run
            // first.
            mBarrelsWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("BullDroneProj");
            mMissileWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("BullDroneMissile");
        }

        /// <summary>
        /// Dispatches Spine animation events by name prefix. Each footstep sound plays at its own
        /// foot bone, so the sound comes from the foot that landed.
        /// </summary>
        internal void OnEvent(THBaseSprite sprite, string eventName)
        {
            Vector2 bonePos;
            float boneAngle;

            if (eventName.StartsWith("FootStep"))
            {
                if (eventName == "FootStep1")
                {
                    mSpineSprite.GetBonePositionAndAngle("FrontLeftFootConstraintBone", out bonePos, out boneAngle);
                    PlayAdditionalSound("FootStepFront", bonePos, 1.0f);
                }
                else if (eventName == "FootStep2")
                {
                    mSpineSprite.GetBonePositionAndAngle("FrontRightFootConstraintBone", out bonePos, out boneAngle);
                    PlayAdditionalSound("FootStepFront", bonePos, 1.0f);
                }

                else if (eventName == "FootStep3")
                {
                    mSpineSprite.GetBonePositionAndAngle("RearLeftFootConstraintBone", out bonePos, out boneAngle);
                    PlayAdditionalSound("FootStepRear", bonePos, 1.0f);
                }

                else if (eventName == "FootStep4")
                {
                    mSpineSprite.GetBonePositionAndAngle("RearRightFootConstraintBone", out bonePos, out boneAngle);
                    PlayAdditionalSound("FootStepRear", bonePos, 1.0f);
                }
            }

            else if (eventName.StartsWith("Muzzle"))
            {
                mSpineSprite.GetBonePositionAndAngle(eventName, out bonePos, out boneAngle);
                // The bone angle is replaced by the barrels' turret angle, so shots follow the
                // turret; the event name itself is what goes to Fire.
                boneAngle = mBarrels.GetTurretAngle();
                mBarrelsWeapon.Fire(this, eventName, GetAllegiance(), boneAngle);
            }

            else if (eventName.StartsWith("Missile"))
            {
                // MissileLoad only plays a sound and returns before the Fire call below.
                if (eventName == "MissileLoad")
                {
                    PlayAdditionalSound("MIssileLoad", mPosition);
                    return;
                }
                mSpineSprite.GetPointAttachmentPosAndAngle(eventName, out bonePos, out boneAngle);
                mMissileWeapon.Fire(this, eventName, GetAllegiance(), boneAngle);
                // A SLOW hack on the missile pod slows each missile launched while it lasts: the
                // projectile just fired runs at 0.75 time scale. A null last projectile is
                // skipped.
                if (mMissiles.HasStatusHack(THHackEffectType.SLOW) == true)
                {
                    THProjectile proj = mMissileWeapon.GetLastProjectile();
                    if (proj != null)
                    {
                        proj.SetTimeScale(0.75f);
                    }
                }
            }
        }

        internal void EnterIdle()
        {
            mState = THBullDroneState.IDLE;
            mSpineSprite.SetReverse(false);
            mSpineSprite.PlayAnimation("Idle", true);
            mSpineSprite.SetLooping(true);
            // The idle delay is drained in UpdateInternal, faster when actGrowth is above 1.
            mIdleFrames = mRandom.Next((int)MIN_IDLE_FRAMES, (int)MAX_IDLE_FRAMES);            
        }

        void EnterToJump()
        {
            mSpineSprite.PlayAnimation("ToJump", true);
            mSpineSprite.SetReverse(false);
            mState = THBullDroneState.TOJUMP;
        }

        void EnterJump()
        {
            mState = THBullDroneState.JUMP;
            mSpineSprite.PlayAnimation("Jump", true);
            mSpineSprite.SetLooping(false);
            GetAdditionalSound("Jump").Play();
            // Launch speed and gravity are chosen so the arc peaks at JUMP_HEIGHT halfway through.
            // Example: 320 pixels to the destination gives mJumpTime 80 and halfTime 40. Velocity
            // Y is then -192/40 = -4.8 and gravity 192/1600 = 0.12, so speed reaches zero after 40
            // frames at 4.8²/(2·0.12) = 96 pixels up.
            Vector2 destination = mRoomBounds.GetBottomCenter();
            float dist = Math.Abs((destination - mPosition).X);
            mJumpFrames = 0;
            mJumpTime = dist / JUMP_X_SPEED;
            float halfTime = mJumpTime / 2;
            mVelocity.Y = -2 * JUMP_HEIGHT / halfTime;
            mGravity = 2 * JUMP_HEIGHT / (halfTime * halfTime);
            mRising = true;

            // Facing and movement both point at the destination, so the jump always heads toward
            // the center.
            if (destination.X < mPosition.X)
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

        internal void EnterLand()
        {
            mState = THBullDroneState.LAND;
            mSpineSprite.SetReverse(false);
            mSpineSprite.PlayAnimation("Land", true);
            mSpineSprite.SetLooping(false);
        }

        void EnterToGun()
        {
            GetAdditionalSound("Roar3").Play();
            mSpineSprite.SetBlendFrames(5);
            mSpineSprite.PlayAnimation("ToGun", true);
            mSpineSprite.SetReverse(false);
            mState = THBullDroneState.TOGUN;            
        }

        void EnterFireGun()
        {
            mSpineSprite.PlayAnimation("FireGun", true);
            mSpineSprite.SetReverse(false);
            mState = THBullDroneState.FIREGUN;
        }

        void EnterFromGun()
        {
            mSpineSprite.PlayAnimation("FromGun", true);
            mSpineSprite.SetReverse(false);
            mState = THBullDroneState.FROMGUN;
        }

        void EnterToLaser()
        {
            GetAdditionalSound("Roar2").Play();
            mSpineSprite.SetBlendFrames(5);
            mSpineSprite.PlayAnimation("ToLaser", true);
            mSpineSprite.SetReverse(false);
            // Laser targeting starts with the ToLaser animation, before the FIRELASER state.
            mLaser.BeginTargeting();
            mState = THBullDroneState.TOLASER;
        }

        internal void EnterFireLaser()
        {
            mState = THBullDroneState.FIRELASER;
            mSpineSprite.SetReverse(false);
            mSpineSprite.PlayAnimation("FireLaser", true);
            mSpineSprite.SetLooping(true);
            // Stun damage is cleared when the laser starts firing, and ApplyDamage adds nothing
            // while in FIRELASER. Damage taken before or during the laser therefore never carries
            // into a stun afterward.
            mStunDamage = 0;
        }

        internal void EnterFromLaser()
        {
            mSpineSprite.PlayAnimation("FromLaser", true);
            mSpineSprite.SetReverse(false);
            mState = THBullDroneState.FROMLASER;
        }

        void EnterFireMissiles()
        {
            GetAdditionalSound("Roar2").Play();
            // Missiles are launched by Missile events during this animation, and the state ends
            // when it finishes.
            mSpineSprite.PlayAnimation("FireMissiles", true);
            mSpineSprite.SetReverse(false);
            mState = THBullDroneState.FIREMISSILES;
        }

        internal void EnterWalk(THFacingDirs movementDir, int numSteps, bool blend)
        {
            mMovementDir = movementDir;

            // Walking toward the facing side plays Walk, otherwise WalkBackward. An aggro drone
            // facing the hero can therefore back away without turning.
            if (movementDir == mFacing)
            {
                mSpineSprite.PlayAnimation("Walk", true);
            }
            else
            {
                mSpineSprite.PlayAnimation("WalkBackward", true);
            }
            mState = THBullDroneState.WALKING;
            // Looping is off because each finished walk animation counts as one step in
            // UpdateInternal.
            mWalkSteps = numSteps;
            mSpineSprite.SetLooping(false);
        }

        void EnterAfterStun()
        {
            mRecoilingFromStun = false;
            // After a stun recoil the drone acts at once, without waiting on mCoolDown. It fires
            // the laser if the laser can fire and hit points are at least half the maximum,
            // otherwise missiles, otherwise it idles.
            if (mLaser.CanFire() == true && mHitPoints >= GetMaxHitPoints() * 0.5f)
            {
                EnterToLaser();
                return;
            }
            if (mMissiles.CanFire() == true)
            {
                EnterFireMissiles();
                return;
            }

            EnterIdle();
        }

        /// <summary>
        /// When aggro the drone wants to face the hero, otherwise its movement direction. A
        /// mismatch starts the Turn animation and TURN state and returns true, so the caller stops
        /// its own state work this frame. mFacing itself flips only when the turn finishes.
        /// </summary>
        bool UpdateFacing()
        {
            THFacingDirs desiredFacing;
            if (mAggro == true)
            {
                if ((DalviLin.GetGameplay().GetHero().GetPosition() - mPosition).X < 0)
                {
                    desiredFacing = THFacingDirs.Left;
                }
                else
                {
                    desiredFacing = THFacingDirs.Right;
                }
            }
            else
            {
                desiredFacing = mMovementDir;
            }

            if (desiredFacing != mFacing)
            {
                mState = THBullDroneState.TURN;
                mSpineSprite.SetBlendFrames(5);
                mSprite.PlayAnimation("Turn", true);
                return true;
            }
            return false;
        }

        public override void OnRoomExit(THRoom room)
        {
            base.OnRoomExit(room);
        }

        public override void OnHeroDied()
        {
            // Any laser shot is cancelled and the drone returns to idle; mAggro is left as it was.
            mLaser.CancelFire();
            mSpineSprite.SetBlendFrames(5);
            EnterIdle();
            base.OnHeroDied();
        }

        internal override THDamageResult ApplyDamage(int damage, THCharacter attacker)
        {
            THDamageResult result = base.ApplyDamage(damage, attacker);            
            // If the hit killed the drone or started its death, no aggro or stun handling runs.
            if (IsDyingOrDead() == true)
            {
                return result;
            }

            // Only WOUNDED hits outside JUMP and FIRELASER count. Any such hit makes the drone
            // aggro, even if it never saw the attacker.
            if (result == THDamageResult.WOUNDED && mState != THBullDroneState.JUMP && mState != THBullDroneState.FIRELASER)
            {
                if (mAggro == false)
                {
                    mAggro = true;
                    PlayAdditionalSound("Roar1", mPosition);
                }
                // Example: hits of 40, 40 and 30 reach 110, which passes mDamageBeforeStun of 100,
                // so the counter resets and the drone recoils.
                mStunDamage += damage;
                if (mStunDamage >= mDamageBeforeStun)
                {
                    mStunDamage = 0;                    
                    GetAdditionalSound("Roar4").Play();
                    mSprite.SetReverse(true);
                    // The recoil moves away from the facing side, so EnterWalk plays WalkBackward.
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
                    if (mState == THBullDroneState.TURN)
                    {
                        // A stun during a turn uses no blend frames, so the recoil replaces the
                        // Turn animation without blending.
                        mSpineSprite.SetBlendFrames(0);
                    }
                    mLaser.CancelFire();
                    EnterWalk(recoilDir, mRandom.Next(MIN_RECOIL_STEPS, MAX_RECOIL_STEPS), false);                    
                }                
            }
            return result;
        }

        public override void BeginDeath()
        {
            base.BeginDeath();
            mLaser.CancelFire();
            // The trophy is unlocked only if it is not unlocked yet. The NPC's name is then
            // recorded as a key point in the current save.
            if (DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.BullDrone) == false)
            {
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.BullDrone);
            }

            DalviLin.mGame.GetCurrentSave().AddKeyPoint(mNPCData.mName);
        }

        public override void Die()
        {
            // Sub-NPCs still alive are set dead along with the drone; any already dying or dead
            // are left alone.
            base.Die();
            if (mLaser.IsDyingOrDead() == false)
            {
                mLaser.SetDead();
            }
            if (mBarrels.IsDyingOrDead() == false)
            {
                mBarrels.SetDead();
            }
            if (mMissiles.IsDyingOrDead() == false)
            {
                mMissiles.SetDead();
            }
            if (mFace.IsDyingOrDead() == false)
            {
                mFace.SetDead();
            }
        }
                
        bool TryToEnterAggro(Vector2 eyePos, THCollidable enemyBounds)
        {
            // Does nothing once already aggro. It returns true only when this call switched aggro
            // on.
            if (mAggro == false)
            {               
                Vector2 enemyPos = enemyBounds.mCenter;
                Vector2 direction = enemyPos - eyePos;                                
                if (direction.Length() < VISION_RANGE)
                {
                    // The player is seen only in front of the drone and within VISION_RANGE, and
                    // only when line of sight returns a distance.
                    if ((mFacing == THFacingDirs.Right && direction.X >= 0) ||
                        (mFacing == THFacingDirs.Left && direction.X < 0))
                    {
                        float? collisionPt = THAIComponent.HasLineOfSight(eyePos, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), enemyBounds);
                        if (collisionPt != null)
                        {
                            EnterAggro();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        void EnterAggro()
        {
            if (mAggro == false)
            {
                // Resetting the cooldown makes the first attack wait COOLDOWN_FRAMES after the
                // drone notices the enemy. Any state other than IDLE is dropped to idle.
                mCoolDown = COOLDOWN_FRAMES;
                mAggro = true;
                PlayAdditionalSound("Roar1", mPosition);
                if (mState != THBullDroneState.IDLE)
                {
                    EnterIdle();
                }
            } 
        }

        internal bool IsAggro()
        {
            return mAggro;
        }

        internal THBullDroneState GetState()
        {
            return mState;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // All behavior stops once the drone is dying, but base.UpdateInternal still runs each
            // frame.
            if (mIsAlive == true && mIsDying == false)
            {
                THCharacter enemy = GetTargetEnemy();
                Vector2 eyePos;
                float eyeAngle;
                mSpineSprite.GetBonePositionAndAngle("facebone", out eyePos, out eyeAngle);
                float damageAmount = GetDamageAmount();
                
                float animStretch = 1;
                float actGrowth = 1;

                if (mAggro == true)
                {
                    // Example with GetDamageAmount 0.4: animStretch is Lerp(1.0, 1.5, 0.4) = 1.2,
                    // so the sprite time stretch is 1/1.2 ≈ 0.83 and walk speed is 1.2 pixels per
                    // frame. actGrowth is Lerp(1, 1.25, 0.4) = 1.1, which drains the timers 10%
                    // faster.
                    animStretch = MathHelper.Lerp(MIN_AGGRO_SPEED, MAX_AGGRO_SPEED, damageAmount);
                    mSprite.SetTimeStretch(1f / animStretch);
                    actGrowth = MathHelper.Lerp(1f, MAX_ADRENALINE_FACTOR, damageAmount);
                }
                else
                {
                    // Out of aggro the walk speed is 0.75 pixels per frame. The sprite time
                    // stretch is not set on this path and keeps its last value.
                    animStretch = IDLE_SPEED;
                    actGrowth = 1f;
                }
                
                // The cooldown drains in every state but is read only by the attack choice after
                // the switch.
                mCoolDown -= elapsedFrames * actGrowth;
                if (mCoolDown < 0)
                {
                    mCoolDown = 0f;
                }

                switch (mState)
                {
                    case THBullDroneState.IDLE:
                        {
                            if (enemy != null)
                            {
                                TryToEnterAggro(eyePos, enemy.GetWorldCollisionBounds());
                            }

                            mIdleFrames -= elapsedFrames * actGrowth;
                            if (mIdleFrames <= 0f)
                            {
                                THFacingDirs dir = mMovementDir;
                                // At +3 steps the drone heads left and at -3 it heads right.
                                // Otherwise an aggro drone picks a side at random and a calm one
                                // keeps its last movement direction.
                                if (mStepsFromCenter >= MAX_STEPS_FROM_CENTER)
                                {
                                    dir = THFacingDirs.Left;
                                }
                                else if (mStepsFromCenter <= -MAX_STEPS_FROM_CENTER)
                                {
                                    dir = THFacingDirs.Right;
                                }
                                else if (mAggro == true)
                                {
                                    if (mRandom.NextDouble() < 0.5)
                                    {
                                        dir = THFacingDirs.Left;
                                    }
                                    else
                                    {
                                        dir = THFacingDirs.Right;
                                    }
                                }
                                // num is the room left toward the chosen side, and Random.Next
                                // excludes its upper bound except when both bounds are 1. Example:
                                // at +1 going right, num is 2 and the walk is 1 step; going left,
                                // num is 4 and the walk is 1 to 3 steps.
                                int num = 0;
                                if (dir == THFacingDirs.Left)
                                {
                                    num = Math.Abs(-MAX_STEPS_FROM_CENTER - mStepsFromCenter);
                                }
                                else
                                {
                                    num = MAX_STEPS_FROM_CENTER - mStepsFromCenter;
                                }
                                int numSteps = mRandom.Next(1, num);
                                mSpineSprite.SetBlendFrames(5);
                                EnterWalk(dir, numSteps, false);
                            }

                            // If a calm drone's new walk points away from mFacing, UpdateFacing
                            // switches to TURN here. The turn ends in EnterIdle, so that walk is
                            // dropped and the next idle usually picks the same direction again.
                            if (UpdateFacing() == true)
                            {
                                break;
                            }
                        }
                        break;

                    case THBullDroneState.WALKING:
                        {
                            if (mSprite.IsFinished() == true)
                            {
                                // A needed turn takes over mid-walk, and the step counting and
                                // movement below are skipped for this frame.
                                if (UpdateFacing() == true)
                                {
                                    break;
                                }
                                if (enemy != null)
                                {
                                    TryToEnterAggro(eyePos, enemy.GetWorldCollisionBounds());
                                }                                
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
                                    if (mRecoilingFromStun == true)
                                    {
                                        // The center count restarts at zero where the recoil ends,
                                        // before the follow-up attack.
                                        mStepsFromCenter = 0;
                                        EnterAfterStun();
                                        break;
                                    }
                                    else
                                    {
                                        mSpineSprite.SetBlendFrames(5);
                                        EnterIdle();
                                        break;
                                    }
                                    
                                }
                                else
                                {
                                    mSpineSprite.PlayAnimation("Walk", true);
                                }
                            }

                            // Movement runs only if the state is still WALKING, since
                            // TryToEnterAggro above can drop the drone to idle without a break.
                            if (mState == THBullDroneState.WALKING)
                            {
                                mVelocity = new Vector2(WALK_SPEED * animStretch, 0);
                                if (mMovementDir == THFacingDirs.Left)
                                {
                                    mVelocity.X = -mVelocity.X;
                                }
                                mPosition.X += mVelocity.X * elapsedFrames;
                            }
                            mSprite.SetPosition(mPosition);

                            RectangleF collisionBounds = GetWorldCollisionBounds().CreateBoundingRect();
                            // Crossing either side edge of mRoomBounds starts a jump back toward
                            // the bottom center, with longer blending.
                            if (collisionBounds.X < mRoomBounds.X || collisionBounds.Right > mRoomBounds.Right)
                            {
                                mSpineSprite.SetBlendFrames(15);
                                EnterToJump();
                                break;
                            }                                                        
                        }
                        break;

                    case THBullDroneState.TOJUMP:
                        {
                            if (mSprite.IsFinished() == true)
                            {                                
                                EnterJump();
                            }
                        }
                        break;

                    case THBullDroneState.JUMP:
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

                            // At the apex the rising phase ends: the Fall animation starts and
                            // vertical speed is set to zero, then gravity brings the drone down.
                            if (mRising == true && mVelocity.Y > 0)
                            {
                                mSprite.PlayAnimation("Fall", true);
                                mSpineSprite.SetLooping(false);
                                mRising = false;
                                mVelocity.Y = 0;
                            }
                            mVelocity.Y += mGravity * elapsedFrames;                            
                            mPosition += mVelocity * elapsedFrames;                            
                            // The landing height is the start position's Y, not the destination's,
                            // and any overshoot is clamped to it.
                            if (mPosition.Y >= mStartPosition.Y)
                            {
                                GetAdditionalSound("Land").Play();
                                mPosition.Y = mStartPosition.Y;
                                mVelocity.Y = 0;
                                EnterLand();
                            }
                        }
                        break;

                    case THBullDroneState.LAND:
                        {
                            // Landing waits for the animation to finish and for any needed turn. A
                            // stun recoil that ended in a jump goes on to EnterAfterStun.
                            if (mSprite.IsFinished() == true && UpdateFacing() == false)
                            {
                                if (mRecoilingFromStun == true)
                                {
                                    mSpineSprite.SetBlendFrames(5);                                    
                                    EnterAfterStun();                                    
                                }
                                else
                                {
                                    mSpineSprite.SetBlendFrames(15);                                    
                                    EnterIdle();
                                }
                            }
                        }
                        break;
                    case THBullDroneState.TURN:
                        {
                            if (mSprite.IsFinished() == true)
                            {
                                if (mFacing == THFacingDirs.Right)
                                {
                                    mFacing = THFacingDirs.Left;
                                }
                                else
                                {
                                    mFacing = THFacingDirs.Right;
                                }

                                // Facing is checked again after the flip, so if the target side
                                // changed during the turn another turn starts at once. Otherwise
                                // the laser and barrels are told about the turn.
                                if (UpdateFacing() == false)
                                {
                                    mLaser.OnTurn();
                                    mBarrels.OnTurn();
                                    mSpineSprite.SetBlendFrames(0);
                                    if (mRecoilingFromStun == true)
                                    {
                                        mRecoilingFromStun = false;                                        
                                        EnterAfterStun();
                                    }
                                    else
                                    {
                                        EnterIdle();
                                    }
                                }
                            }
                        }
                        break;

                    case THBullDroneState.TOGUN:
                        {
                            if (mSprite.IsFinished() == true)
                            {
                                EnterFireGun();
                            }
                        }
                        break;

                    case THBullDroneState.FIREGUN:
                        {
                            if (mSprite.IsFinished() == true)
                            {
                                EnterFromGun();
                            }
                        }
                        break;

                    case THBullDroneState.FROMGUN:
                        {
                            if (mSprite.IsFinished() == true)
                            {
                                // Each attack's last animation resets the cooldown, so attacks are
                                // COOLDOWN_FRAMES apart at normal rate. At actGrowth 1.25 that is
                                // 120 / 1.25 = 96 frames.
                                mCoolDown = COOLDOWN_FRAMES;
                                mSpineSprite.SetBlendFrames(15);
                                EnterIdle();
                            }
                        }
                        break;

                    case THBullDroneState.TOLASER:
                        {
                            if (mSprite.IsFinished() == true)
                            {
                                EnterFireLaser();                                
                            }                            
                        }
                        break;                        
                    
                    // Nothing in this switch leaves FIRELASER; the state changes when another
                    // method, such as EnterFromLaser or OnHeroDied, is called.
                    case THBullDroneState.FROMLASER:
                        {
                            if (mSprite.IsFinished() == true)
                            {
                                mCoolDown = COOLDOWN_FRAMES;
                                // The laser shot is ended only after the FromLaser animation
                                // finishes.
                                mLaser.EndFire();
                                mSpineSprite.SetBlendFrames(15);
                                EnterIdle();
                            }
                        }
                        break;
                    case THBullDroneState.FIREMISSILES:
                        {
                            if (mSprite.IsFinished() == true)
                            {
                                mCoolDown = COOLDOWN_FRAMES;
                                mSpineSprite.SetBlendFrames(15);
                                EnterIdle();
                            }
                        }
                        break;
                }

                // The flip follows mFacing after the state update, so a finished turn shows its
                // new direction on that same frame.
                if (mFacing == THFacingDirs.Right)
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }

                // Attacks start only when the drone is aggro with the cooldown spent, and only
                // from IDLE or an ordinary walk, never mid-recoil. Above half hit points the order
                // is barrels, laser, missiles; at or below half it is missiles, laser, barrels. If
                // none can fire, the state is kept.
                if (mAggro == true && mCoolDown <= 0f)
                {
                    if (mState == THBullDroneState.IDLE || (mState == THBullDroneState.WALKING && mRecoilingFromStun == false))
                    {
                        if (mHitPoints > GetMaxHitPoints() * 0.5f)
                        {
                            if (mBarrels.CanFire() == true)
                            {
                                EnterToGun();
                            }
                            else if (mLaser.CanFire() == true)
                            {
                                EnterToLaser();
                            }
                            else if (mMissiles.CanFire() == true)
                            {
                                EnterFireMissiles();
                            }
                        }
                        else
                        {
                            if (mMissiles.CanFire() == true)
                            {
                                EnterFireMissiles();
                            }
                            else if (mLaser.CanFire() == true)
                            {
                                EnterToLaser();
                            }
                            else if (mBarrels.CanFire() == true)
                            {
                                EnterToGun();
                            }
                        }
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsAlive == true)
            {
                if (mSprite.GetVisible() == true)
                {
                    // The supplied effect is replaced by the game's Spine effect, which the
                    // sub-NPCs below also draw with.
                    effect = DalviLin.mGame.GetSpineEffect();
                    BeginNPCDraw(effect);
                    // Draw order sets the layering: the main group first, then the missile pod and
                    // face, then the right group, with the barrels and laser drawn last.
                    mSpineSprite.DrawMatching("main");
                    EndNPCDraw();

                    mMissiles.CustomDraw(spriteBatch, camera, effect);
                    mFace.CustomDraw(spriteBatch, camera, effect);

                    BeginNPCDraw(effect);
                    mSpineSprite.DrawMatching("right");
                    EndNPCDraw();

                    mBarrels.CustomDraw(spriteBatch, camera, effect);
                    mLaser.CustomDraw(spriteBatch, camera, effect);
                }
            }
        }

        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            // Only the laser's weapon drawing is done here, and only while the laser is alive.
            if (mLaser.IsDyingOrDead() == false)
            {
                mLaser.DrawWeapons(spriteBatch, camera);
            }
        }
    }
}
