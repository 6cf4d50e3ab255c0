/*
 * Controls a bomb launched by a parent carrier: it rides the parent's muzzle while its launch
 * animation plays, then homes in on the target and detonates after a countdown. Launch must be
 * called after construction, because the LAUNCH state reads the parent object and muzzle index it
 * stores. Homing gives way to the countdown when the bomb gets within DETONATE_RANGE of its aim
 * point or runs into tiles. The countdown beeps until Detonate sets off an explosion with the
 * death weapon.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    [THFactory(typeof(THTrackingBomb))]
    class THTrackingBomb : THNPC
    {
        const float MAX_SPEED = 2.0f;
        const float ACCELERATION = 0.075f;
        const float BEEP_PERIOD = 8.0f; // frames between beeps

        const float DISTANCE = 16.0f; // prefered distance between tracking target and bomb

        const float DETONATE_RANGE = 16.0f; // bomb explodes when closer to target than this range

        /// <summary>
        /// Frames accumulated since the last beep; it starts at BEEP_PERIOD, so the first countdown
        /// update beeps straight away.
        /// </summary>
        float mBeepFrames;

        const float COUNTDOWN_FRAMES = 90.0f;

        /// <summary>
        /// Frames elapsed in the countdown, counted up to COUNTDOWN_FRAMES.
        /// </summary>
        float mCountDownFrames;

        // parent-related information
        THCarrierDrone mParent;
        THWeapon mDeathWeapon;
        /// <summary>
        /// Object whose sprite attachment point holds the bomb in place during LAUNCH.
        /// </summary>
        DalviLinObject mParentSubObject;
        int mMuzzleIndex;

        THSoundEffect mMineBeep;

        /// <summary>
        /// Overwritten to LAUNCH by the constructor.
        /// </summary>
        THTrackingBombState mState = THTrackingBombState.ATTRACT;
        /// <summary>
        /// Random offset, scaled by DISTANCE, added to the target's centre, so each bomb aims at
        /// its own point around the target.
        /// </summary>
        Vector2 mTargetOffset;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THTrackingBomb", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
            Vector2 position, bool flipH, bool flipV)
        {
            return new THTrackingBomb(content, npcData, position);
        }

        public THTrackingBomb(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mPosition = position;
            mState = THTrackingBombState.LAUNCH;
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("TrackingBomb");
            mMineBeep = DalviLin.mGame.mAudio.CreateSoundEffect("MineBeep", 3);
        }

        /// <summary>
        /// Stores the parent and muzzle, places the sprite at that muzzle and picks a random angle
        /// from 0 to 2π for the aim offset.
        /// </summary>
        internal void Launch(DalviLinObject parentSubObject, int muzzleIndex)
        {
            mParentSubObject = parentSubObject;
            mMuzzleIndex = muzzleIndex;
            Vector2 spawnPoint = parentSubObject.GetSprite().GetAttachmentPoint(muzzleIndex);
            mSprite.PlayAnimation("TrackingBombLaunch", true);
            mSprite.SetPosition(spawnPoint);
            mState = THTrackingBombState.LAUNCH;

            float angle = mRandom.NextFloat() * 2.0f * (float)Math.PI;
            mTargetOffset = THUtil.GetVectorFromAngle(angle) * DISTANCE;
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Fetches the death weapon again by name, so detonation uses the weapon factory's
            // current instance.
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mDeathWeapon.mWeaponData.mName);
        }

        internal void SetParent(THCarrierDrone parent)
        {
            mParent = parent;
        }

        /// <summary>
        /// Explodes at the bomb's position with the death weapon under FOE allegiance, and lets the
        /// explosion deal damage.
        /// </summary>
        internal void Detonate()
        {
            THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("RovingMineExplosion", mPosition,
                mDeathWeapon, this, THAllegiance.FOE);
            if (explosion != null)
            {
                // only certain special effects should cause secondary damage
                explosion.SetCausesDamage(true);
            }

            // die, but do not destroy parent
            Die(false);
        }

        /// <summary>
        /// Freezes the bomb, restarts the countdown from zero and primes the beep timer.
        /// </summary>
        void BeginCountdown()
        {
            mVelocity = Vector2.Zero;
            mSprite.PlayAnimation("TrackingBombCountdown", true);
            mCountDownFrames = 0;
            mBeepFrames = BEEP_PERIOD;
            mState = THTrackingBombState.COUNTDOWN;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive == false || mPaused == true)
            {
                return;
            }
            DalviLinObject target = GetTargetEnemy();

            if (mDamageStunFrames > 0)
            {
                UpdateFlyingKnockback(elapsedFrames, false, false);
            }
            else
            {
                switch (mState)
                {
                    case THTrackingBombState.LAUNCH:

                        // While the launch animation plays, the bomb is pinned to the muzzle each
                        // frame; once the animation finishes, homing starts from there.
                        if (mSprite.IsFinished())
                        {
                            // play tracking animation
                            mSprite.PlayAnimation("TrackingBomb", true);
                            // ready to track
                            mState = THTrackingBombState.ATTRACT;
                        }
                        else
                        {
                            // stay attached to front of parent
                            Vector2 spawnPoint = mParentSubObject.GetSprite().GetAttachmentPoint(mMuzzleIndex);
                            SetPosition(spawnPoint);
                        }
                        break;
                    case THTrackingBombState.ATTRACT:
                        // With no target the state changes to COUNTDOWN directly, without
                        // BeginCountdown, so velocity, animation and frame counters are left as
                        // they are.
                        if (target == null )
                        {
                            mState = THTrackingBombState.COUNTDOWN;
                        }
                        else
                        {
                            // target main body centre!
                            Vector2 targetDist = (target.GetWorldHurtBounds().mCenter + mTargetOffset) - mPosition;
                            // Velocity is set straight to full speed toward the aim point each
                            // frame. An aim point 40 pixels away is closed to 14 after 13 updates
                            // at 2 pixels per frame, and the next update starts the countdown.
                            float distLength = targetDist.Length();
                            Vector2 targetDir = targetDist / distLength;
                            mVelocity = targetDir * MAX_SPEED;
                            if (distLength >= DETONATE_RANGE)
                            {
                                THCollisionResults collResults;
                                // Moves through the tile map with collision; touching a tile
                                // starts the countdown where the bomb stopped.
                                bool hit = THRectanglePhysics.ComputeCollision(
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                    mPosition,
                                    GetLocalCollisionBounds().CreateBoundingRect(),
                                    mVelocity, elapsedFrames, false, out collResults);

                                mPosition = collResults.mNewPosition;
                                mVelocity = collResults.mNewVelocity;

                                if (hit)
                                {
                                    BeginCountdown();
                                }
                            }
                            else
                            {
                                BeginCountdown();
                            }
                            mSprite.SetPosition(mPosition);
                        }

                        break;
                    case THTrackingBombState.COUNTDOWN:

                        // With one frame per update, beeps fall on the 1st, 8th, 16th and so on up
                        // to the 88th update, and the 90th detonates instead of beeping.
                        mCountDownFrames += elapsedFrames;
                        if (mCountDownFrames >= COUNTDOWN_FRAMES)
                        {
                            Detonate();
                        }
                        else
                        {
                            mBeepFrames += elapsedFrames;
                            if (mBeepFrames >= BEEP_PERIOD)
                            {
                                // Subtracting rather than zeroing keeps leftover frames, so the
                                // beeps stay on an 8-frame rhythm when frame times are fractional.
                                mBeepFrames -= BEEP_PERIOD;
                                mMineBeep.Play(mPosition);
                            }
                        }
                        break;
                }
            }
            mSprite.SetFacing(mFacing);

            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// LAUNCH rides the parent's muzzle, ATTRACT homes in on the target, and COUNTDOWN beeps
        /// until detonation.
        /// </summary>
        enum THTrackingBombState
        {
            LAUNCH,
            ATTRACT,
            COUNTDOWN
        }
    }
}
