/*
 * Runs a fixed sniper NPC. Its turret sweeps between two angle limits, locks onto an opponent it
 * can see, and fires a projectile after a short pause. UpdateInternal drives a four-state machine:
 * idle, searching, aiming and targeting. Each Enter method resets the frame counters for its
 * state. Every state only sets mTargetAngle, and one shared step then moves mTurretAngle toward it
 * at a capped turn rate. A red laser that deals no damage shows the turret's line of sight while
 * searching and aiming, and its end point also widens the visual bounds.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    [THFactory(typeof(THSniperDrone))]
    class THSniperDrone : THNPC
    {
        /// <summary>
        /// Turret limits in degrees for a right-facing drone. The constructor replaces these
        /// defaults with the map object's MinTurretAngle and MaxTurretAngle, and SEARCHING mirrors
        /// them around 180 when facing left.
        /// </summary>
        float mMinTurretAngle = -15.0f;
        float mMaxTurretAngle = 15.0f;

        /// <summary>
        /// Index of the body sprite's Turret0 attachment, where the turret sprite is mounted.
        /// </summary>
        int mTurretIndex = -1;
        /// <summary>
        /// Angle in degrees the turret turns toward. It is set by the sweep in SEARCHING or by the
        /// clamped aim in AIM, and may be shifted by 360 so the turn takes the short way.
        /// </summary>
        float mTargetAngle;
        /// <summary>
        /// Current turret angle in degrees. It approaches mTargetAngle by at most DEGREES_PER_FRAME
        /// per elapsed frame.
        /// </summary>
        float mTurretAngle;

        /// <summary>
        /// Center of the spotted opponent's hurt bounds, captured once when it is seen. It is not
        /// refreshed during AIM.
        /// </summary>
        Vector2 mEnemyPos;

        /// <summary>
        /// Length in world units of both the sight ray and the drawn targeting laser.
        /// </summary>
        const float VISION_RANGE = 2048.0f;
        const float FOV = 20.0f;

        /// <summary>
        /// Turn rate cap. At 1.5 degrees per frame, crossing default limits from -15 to 15 takes 20
        /// frames.
        /// </summary>
        const float DEGREES_PER_FRAME = 1.5f;

        const float MAX_TARGETING_WIDTH = 3.0f;
        const float TARGETING_SCROLL_RATE = 4f;

        /// <summary>
        /// Per-state durations in frames. Once aggro is set, idle waits AGGRO_IDLE_FRAMES (30)
        /// instead of 180 before searching again.
        /// </summary>
        const float IDLE_FRAMES = 180.0f;
        const float AGGRO_IDLE_FRAMES = 30.0f;
        const float SEARCHING_FRAMES = 3600f;
        /// <summary>
        /// Frames for one full sweep from the max limit to the min limit and back, driven by the
        /// triangle wave in SEARCHING.
        /// </summary>
        const float SWIVEL_PERIOD = 360.0f;
        const float AIMING_FRAMES = 90.0f;
        const float TARGETING_FRAMES = 2.0f;
        const float COOLDOWN_FRAMES = 30.0f;

        float mIdleFrames;
        float mSearchingFrames;
        float mSwivelFrames;
        float mAimingFrames;
        float mTargetingFrames;
        /// <summary>
        /// Drained in IDLE before mIdleFrames starts counting, so a shot's cooldown adds to the
        /// idle wait.
        /// </summary>
        float mCooldownFrames = 0;

        THSprite mTurretSprite;

        THSniperDroneState mState;

        THWeapon mWeapon;
        THLaser mTargetingLaser;
        Texture2D mTargetingLaserTexture;

        /// <summary>
        /// Set when an opponent is first seen and never cleared in this class.
        /// </summary>
        bool mAggro = false;

        public static void AddToFactory()
        {
            // Registers Create under the drone's type name so the NPC factory can build it from
            // map data.
            THNPCFactory.AddDelegate("THSniperDrone", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            // Only flipH is used; flipV is ignored.
            return new THSniperDrone(content, mapObject, npcData, position, flipH);
        }

        public THSniperDrone(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH)
			: base(content, npcData, position, null)
        {
            // Order matters here: the turret is attached before EnterIdle runs, and EnterIdle runs
            // while mTargetingLaser is still null, which its null check allows.
            mSprite.PlayAnimation("Idle", true);
			mSprite.SetPosition(position);

            mTurretIndex = mSprite.GetAttachmentIndex("Turret0");

            mTurretSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mTurretSprite.PlayAnimation("Barrel", true);
            mSprite.AttachSprite(mTurretSprite, mTurretIndex);
            EnterIdle();

            // These values replace the field defaults. EnterIdle above does not read them, so
            // reading them after it has no effect on it.
            mMinTurretAngle = mapObject.GetPropertyAsFloat("MinTurretAngle");
            mMaxTurretAngle = mapObject.GetPropertyAsFloat("MaxTurretAngle");

            if (flipH)
            {
                // A left-facing drone starts its turret at 180 degrees, matching the mirrored
                // sweep range used in SEARCHING.
                mFacing = THFacingDirs.Left;
                mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                mTurretAngle = mTargetAngle = 180.0f;
            }
            else
            {
                mFacing = THFacingDirs.Right;
                mTurretAngle = mTargetAngle = 0.0f;
            }
            // The constructor sets the sprite angle directly from mTurretAngle. UpdateInternal
            // later adds 180 to it for left facing.
            mTurretSprite.SetAngle(THUtil.DegreesToRadians(mTurretAngle));

            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SniperDroneProj");
            mTargetingLaserTexture = content.Load<Texture2D>("Art/Textures/Effects/SlugLaser1");
            // The laser reuses the weapon's sprite data. It starts hidden, deals no damage, shows
            // no impact and spans VISION_RANGE, so it serves only as a sight indicator.
            mTargetingLaser = new THLaser(mWeapon, content, mTargetingLaserTexture, MAX_TARGETING_WIDTH, 
                mWeapon.mSpriteData, mWeapon.mSpriteTexture, null);
            mTargetingLaser.SetColor(new Color(255, 0, 0));
            mTargetingLaser.SetVisible(false);
            mTargetingLaser.ToggleDamage(false);
            mTargetingLaser.ShowImpact(false);
            mTargetingLaser.SetLength(VISION_RANGE);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // The weapon is fetched again from the gameplay weapon factory on every room entry.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SniperDroneProj");
        }

        public override RectangleF GetVisualBounds()
        {
            // Grows the sprite bounds to reach the laser's end point. Example: bounds at X=100
            // with width 50 and a laser end at X=20 become X=20 with width 130.
            RectangleF bounds = mSprite.GetVisualBounds();
            Vector2 laserEnd = bounds.Center;

            if (mTargetingLaser != null)
            {
                laserEnd = mTargetingLaser.GetEndPos();

                if (laserEnd.X < bounds.X)
                {
                    bounds.Width += (bounds.X - laserEnd.X);
                    bounds.X = laserEnd.X;
                }
                else if (laserEnd.X > bounds.Right)
                {
                    bounds.Width += (laserEnd.X - bounds.Right);
                }

                if (laserEnd.Y < bounds.Y)
                {
                    bounds.Height += (bounds.Y - laserEnd.Y);
                    bounds.Y = laserEnd.Y;
                }
                else if (laserEnd.Y > bounds.Bottom)
                {
                    bounds.Height += (laserEnd.Y - bounds.Bottom);
                }

                return bounds;
            }
            else
            {
                // Reached only when the laser has not been created yet.
                return base.GetVisualBounds();
            }
        }

        private void EnterIdle()
        {
            mState = THSniperDroneState.IDLE;
            mSprite.PlayAnimation("Idle", true);
            // After any sighting, the drone returns to searching after 30 idle frames instead of
            // 180.
            if (mAggro)
            {
                mIdleFrames = AGGRO_IDLE_FRAMES;
            }
            else
            {
                mIdleFrames = IDLE_FRAMES;
            }

            if (mTargetingLaser != null)
            {
                mTargetingLaser.SetVisible(false);
            }
        }

        /// <summary>
        /// Starts mSwivelFrames at AIMING_FRAMES (90). At that value the triangle wave gives t =
        /// 0.5, so the sweep begins midway between the limits instead of jumping to one end.
        /// </summary>
        private void EnterSearching()
        {
            mState = THSniperDroneState.SEARCHING;
            mSearchingFrames = SEARCHING_FRAMES;
            mSwivelFrames = AIMING_FRAMES;
            mTargetingLaser.SetVisible(true);
        }

        private void EnterAiming()
        {
            mState = THSniperDroneState.AIM;
            mTargetingLaser.SetVisible(true);
            // AIM lasts at most 90 frames, then moves to TARGET even if the turret has not lined
            // up.
            mAimingFrames = AIMING_FRAMES;
        }

        private void EnterTargeting()
        {
            mState = THSniperDroneState.TARGET;
            // A 2-frame hold before firing, with the laser still visible.
            mTargetingFrames = TARGETING_FRAMES;
        }

        /// <summary>
        /// Fires along the muzzle attachment's current angle. Reaching Fire requires a sighting, so
        /// aggro is always set and the next search starts after 30 cooldown frames plus 30 idle
        /// frames.
        /// </summary>
        private void Fire()
        {
            mSprite.PlayAnimation("Fire", true);
            mSprite.QueueAnimation("Idle", 0);

            float muzzleAngle = mTurretSprite.GetAttachmentAngle("Muzzle0");

            mWeapon.Fire(this, mTurretSprite, "Muzzle0", GetAllegiance(), muzzleAngle);

            mCooldownFrames = COOLDOWN_FRAMES;
            EnterIdle();
        }

        /// <summary>
        /// AI and turret motion are skipped while the drone is dead, paused or damage-stunned.
        /// Otherwise the state machine picks a target angle, then the body flip, turn step, turret
        /// sprite and laser follow in that order.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (!mIsAlive || mPaused)
            {
                base.UpdateInternal(elapsedFrames);
                return;
            }

            if (mDamageStunFrames != 0f)
            {
                base.UpdateInternal(elapsedFrames);
                return;
            }

            // The muzzle point is sampled before this frame's rotation, so the sight ray and laser
            // start from the previous frame's muzzle position.
            Vector2 turretTip = mTurretSprite.GetAttachmentPoint("Muzzle0");
            Vector2 turretCenter = mTurretSprite.GetPosition();

            Vector2 lineOfSightStart = turretTip;

            switch (mState)
            {
                case THSniperDroneState.IDLE:
                    {
                        mCooldownFrames -= elapsedFrames;
                        // Idle frames only count down once the cooldown is spent.
                        if (mCooldownFrames <= 0f)
                        {
                            mCooldownFrames = 0f;
                            mIdleFrames -= elapsedFrames;
                            if (mIdleFrames < 0.0f)
                            {
                                mIdleFrames = 0.0f;
                                EnterSearching();
                            }
                        }
                    }
                    break;
                case THSniperDroneState.SEARCHING:
                    {
                        mSearchingFrames -= elapsedFrames;
                        // EnterIdle is called here, but the opponent scan and sweep below still
                        // run in the same frame.
                        if (mSearchingFrames <= 0f)
                        {
                            EnterIdle();
                        }
                        // Each targetable character is tested with a ray cast from the muzzle
                        // along mTargetAngle. The first one with a hit switches to AIM. The break
                        // exits only the for loop, so the sweep update after it still runs.
                        GetPossibleOpponents(mOpponentsScratch);
                        for (int i = 0; i < mOpponentsScratch.Count; ++i)
                        {
                            THCharacter c = mOpponentsScratch[i] as THCharacter;
                            if (c != null)
                            {
                                if (c.IsTargetable())
                                {
                                    THCollidable cc = c.GetWorldHurtBounds();

                                    Vector2 dir = THUtil.GetVectorFromAngle(THUtil.DegreesToRadians(mTargetAngle));
                                    THRay r = new THRay(lineOfSightStart, dir, VISION_RANGE);

                                    var hit = THAIComponent.HasLineOfSight(r, DalviLin.GetGameplay().GetCurrentTileMapGroup(), cc.CreateBoundingRect());
                                    if (hit != null)
                                    {
                                        mAggro = true;
                                        mEnemyPos = cc.mCenter;
                                        EnterAiming();
                                        break;
                                    }
                                }
                            }
                        }
                        // Triangle wave from 1 down to 0 and back over SWIVEL_PERIOD. Examples: 0
                        // frames gives t=1, 180 gives t=0, 270 gives t=0.5.
                        mSwivelFrames += elapsedFrames;
                        float t = (mSwivelFrames % SWIVEL_PERIOD) / SWIVEL_PERIOD;
                        t *= 2.0f;
                        t--;
                        t = Math.Abs(t);

                        if (mFacing == THFacingDirs.Right)
                        {
                            // Facing right maps t=1 to the max limit and t=0 to the min limit.
                            mTargetAngle = MathHelper.Lerp(mMinTurretAngle, mMaxTurretAngle, t);
                        }
                        else
                        {
                            // Mirrored range. Limits of -15 and 15 give a sweep from 165 to 195
                            // degrees.
                            mTargetAngle = MathHelper.Lerp(180.0f - mMaxTurretAngle, 180.0f - mMinTurretAngle, t);
                        }
                    }
                    break;
                case THSniperDroneState.AIM:
                    {
                        mAimingFrames -= elapsedFrames;
                        if (mAimingFrames <= 0f)
                        {
                            EnterTargeting();
                        }
                        else
                        {
                            // turn sprite to target
                            Vector2 v = mEnemyPos - turretCenter;
                            float m = v.Length();

                            Vector2 vn = v / m;

                            float minAngle = MathHelper.ToRadians(mMinTurretAngle);
                            float maxAngle = MathHelper.ToRadians(mMaxTurretAngle);

                            Vector2 clamped;

                            // Clamps the direction to the turret limits for the current facing
                            // before converting it to a target angle in degrees.
                            THUtil.ClampAimingVector(vn, minAngle, maxAngle, mFacing, out clamped);

                            mTargetAngle = MathHelper.ToDegrees(THUtil.GetAngleFromVector(clamped));

                            // When the two angles are more than half a turn apart, one is shifted
                            // by 360 so the step below turns the short way. Example: turret 350
                            // and target 10 differ by 340, so the target becomes 370.
                            if (mTurretAngle - mTargetAngle > 180.0f)
                            {
                                mTargetAngle += 360.0f;
                            }
                            else if (mTurretAngle - mTargetAngle < -180.0f)
                            {
                                mTurretAngle += 360.0f;
                            }

                            // AIM ends early once the turret has reached the target angle.
                            if (THUtil.IsEqualFloat(mTurretAngle, mTargetAngle))
                            {
                                EnterTargeting();
                            }
                        }
                    }
                    break;
                case THSniperDroneState.TARGET:
                    {
                        mTargetingFrames -= elapsedFrames;
                        if (mTargetingFrames <= 0f)
                        {
                            Fire();
                        }
                    }
                    break;
            }

            // The body flip is refreshed every frame from the current facing.
            if (mFacing == THFacingDirs.Left)
            {
                mSprite.SetFlip(SpriteEffects.FlipHorizontally);
            }
            else
            {
                mSprite.SetFlip(SpriteEffects.None);
            }

            if (HasStatusHack(THHackEffectType.SEIZE))
            {
                // The SEIZE hack pins both angles straight ahead for the current facing, so the
                // turret cannot turn while seized.
                if (mFacing == THFacingDirs.Right)
                {
                    mTargetAngle = 0f;
                    mTurretAngle = 0f;
                }
                else
                {
                    mTargetAngle = 180f;
                    mTurretAngle = 180f;
                }
            }
            else
            {
                if ((mTurretAngle - mTargetAngle) > 180f)
                {
                    mTargetAngle += 360f;
                }
                else if ((mTurretAngle - mTargetAngle) < -180f)
                {
                    mTurretAngle += 360f;
                }

                // Turns by DEGREES_PER_FRAME times elapsed frames, and snaps when the gap is
                // smaller than that. Example: with 2 elapsed frames the step is 3 degrees, so a
                // 10-degree gap shrinks to 7 and a 2-degree gap closes.
                if ((mTargetAngle - mTurretAngle) >= (DEGREES_PER_FRAME * elapsedFrames))
                {
                    mTurretAngle += DEGREES_PER_FRAME * elapsedFrames;
                }
                else if ((mTargetAngle - mTurretAngle) <= (-1.5f * elapsedFrames))
                {
                    mTurretAngle -= DEGREES_PER_FRAME * elapsedFrames;
                }
                else
                {
                    mTurretAngle = mTargetAngle;
                }
            }

            float angle = mTurretAngle;
            if (mFacing == THFacingDirs.Left)
            {
                // The turret sprite angle gets an extra 180 when facing left, in addition to the
                // mirrored turret angle.
                angle += 180f;
            }
            mTurretSprite.SetAngle(MathHelper.ToRadians(angle));

            if (mTargetingLaser.GetVisible())
            {
                // The laser end is the point (VISION_RANGE, 0) rotated by mTurretAngle about Z and
                // offset from the muzzle, so the laser follows the actual turret angle, not the
                // target angle.
                Matrix rot = Matrix.CreateRotationZ(THUtil.DegreesToRadians(mTurretAngle));

                Vector2 end = Vector2.Zero;
                end.X += VISION_RANGE;

                mTargetingLaser.SetStartPos(lineOfSightStart);
                mTargetingLaser.SetEndPos(lineOfSightStart + Vector2.Transform(end, rot));
                mTargetingLaser.SetScrollRate(TARGETING_SCROLL_RATE);
                mTargetingLaser.Update(elapsedFrames, this);
            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            base.DrawWeapons(spriteBatch, camera);
            if (mTargetingLaser.GetVisible())
            {
                // The laser is drawn after the base weapons, and only while visible.
                mTargetingLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
            }
        }

        /// <summary>
        /// States of the sniper AI, in the order of one firing cycle.
        /// </summary>
        private enum THSniperDroneState
        {
            IDLE,
            SEARCHING,
            AIM,
            TARGET
        }
    }
}
