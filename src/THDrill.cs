/*
 * Drives a spinning drill weapon whose speed follows how hard the drill input is pressed. Each
 * Update reads that pressure and raises mCurrentRPM toward the matching speed. Afterwards the
 * speed decays by a fixed amount per frame. The normalized speed mDrillLerp then sets damage,
 * damage period, sound pitch and volume, and the spin angle that picks sprite frames. While the
 * input is pressed, UpdateLasers places four lasers around the drill axis, fakes their rotation
 * with a cosine, and sums their surface pushback into the recoil returned by GetWielderPushBack.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;

namespace WelveRex
{
    [THFactory(typeof(THDrill))]
    class THDrill : THWeapon
    {
        #region Type Declarations

        /// <summary>
        /// Visible lifecycle of the drill sprite. Update moves RETRACTED to EMERGING on the first
        /// press, and EMERGING to EMERGED when the spin wraps the frame index back to zero. Only
        /// Retract enters RETRACTING, which returns to RETRACTED once the retract animation
        /// finishes. Without a sprite the state jumps straight to EMERGED.
        /// </summary>
        enum THDrillState
        {
            RETRACTED,
            EMERGING,
            EMERGED,
            RETRACTING,
        }

        #endregion

        #region CONSTANTS

        /// <summary>
        /// Resting speed and lower bound of the spin: once mCurrentRPM decays to this value or
        /// below, mDrillLerp is zero and the drill sound pauses.
        /// </summary>
        private const float START_RPM = 15.0f;
        /// <summary>
        /// Speed at full input pressure, so the spin range is END_RPM minus START_RPM, which is
        /// 145.
        /// </summary>
        private const float END_RPM = 160.0f;
        /// <summary>
        /// RPM lost per elapsed frame; from full speed, 145 / 2 gives about 73 frames before the
        /// spin comes to rest.
        /// </summary>
        private const float FRAME_DECELERATION = 2.0f;

        /// <summary>
        /// Laser scroll rate at no pressure; Update also reuses it as the lowest drill sound
        /// volume.
        /// </summary>
        private const float LASER_START_SCROLL_RATE = 0.125f;
        private const float LASER_END_SCROLL_RATE = 0.25f;

        /// <summary>
        /// Multipliers on GetWidth that give the lasers' spread from the drill axis, narrowing as
        /// pressure rises.
        /// </summary>
        private const float LASER_START_BASE_SCALE = 1.0f;
        private const float LASER_END_BASE_SCALE = 0.75f;

        /// <summary>
        /// Exponent applied to pressure so its effects stay near their start values until the input
        /// is almost full: 0.9 raised to 8 is about 0.43.
        /// </summary>
        private const float LASER_LERP_POWER = 8.0f;
        /// <summary>
        /// Scales the summed laser pushback into wielder recoil; GetDamage also uses it as the
        /// fraction of base damage dealt at rest.
        /// </summary>
        private const float PUSHBACK_MULTIPLIER = 0.25f;

        /// <summary>
        /// Laser spread, in world units, that maps to a vertical sprite scale of one.
        /// </summary>
        private const float DRILL_SPRITE_WIDTH = 10.0f;

        #endregion

        #region MEMBER_VARIABLES

        /// <summary>
        /// Four lasers, spaced a quarter turn apart around the drill axis in UpdateLasers.
        /// </summary>
        public THDrillLaser[] mDrillLasers = new THDrillLaser[4];
        public THSprite mSprite;
        private THSoundEffect mDrillSound;

        // Internal state
        private int mAnimationFrame = 0;
        private THDrillState mDrillState = THDrillState.RETRACTED;
        /// <summary>
        /// Only raised by input and only lowered by FRAME_DECELERATION, so easing off the input
        /// lets the spin wind down gradually instead of dropping.
        /// </summary>
        private float mCurrentRPM = START_RPM; // desired RPM
        private Vector2 mPushBack = new Vector2(0.0f, 0.0f);
        private bool mSoundPlaying = false;
        /// <summary>
        /// Track whether the base class impact and damage loop sounds are resumed, so Resume and
        /// Pause run once per change.
        /// </summary>
        private bool mImpactSoundPlaying = false;
        private bool mDamageSoundPlaying = false;

        /// <summary>
        /// Spin speed normalized to 0..1 above START_RPM. It stays above zero after unequipping
        /// until the spin decays, which keeps RequiresUpdate true.
        /// </summary>
        private float mDrillLerp = 0.0f;
        /// <summary>
        /// Input pressure from 0 to 1, forced to zero whenever the weapon is not equipped.
        /// </summary>
        private float mTriggerLerp = 0.0f;
        /// <summary>
        /// Accumulated spin angle, never wrapped; frame selection and laser placement reduce it to
        /// their own periods.
        /// </summary>
        private float mDrillRadians = 0.0f;

        #endregion

        #region FACTORY

        /// <summary>
        /// Registers Create under the key "Drill" so the weapon factory can build this weapon by
        /// name.
        /// </summary>
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("Drill", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THDrill(content, weaponData, spriteData, texture);
        }

        #endregion
        
        #region CORE_METHODS

        public THDrill(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) 
            : base(content, weaponData, spriteData, texture)
        {
            // Shared resources
            mDrillSound = DalviLin.mGame.mAudio.mDrillSound;
            mImpactSoundPlaying = false;
            mDamageSoundPlaying = false;

            // Set up visual representation of spinning drill
            mSprite = new THSprite(mSpriteData,mSpriteTexture);
            // The sprite stays paused because Update picks frames itself from the spin angle
            // through SetFrameIndex instead of letting the animation play.
            mSprite.PlayAnimation(GetAnimation(), true);
            mSprite.SetVisible(false);
            mSprite.SetPaused(true);

            // Set up Laser object
            Texture2D laserTexture = content.Load<Texture2D>("Art/Textures/Effects/"+GetLaserTexture());   
            // All four lasers share one texture, and the texture's height is passed as the laser
            // width.
            for (int i = 0; i < mDrillLasers.Length; i++)
            {
                mDrillLasers[i].mLaser = new THLaser(this, content, laserTexture, laserTexture.Height, spriteData, texture, GetImpactName());
                mDrillLasers[i].mLaser.SetVisible(false);
                mDrillLasers[i].mLaser.SetRenderType(THRenderType.Alpha);
            }
            mCurrentRPM = START_RPM;
        }

        public override void Shutdown()
        {
            for (int i = 0; i < mDrillLasers.Length; i++)
            {
                // Each laser is shut down before the base weapon.
                mDrillLasers[i].mLaser.Shutdown();
            }
            base.Shutdown();
        }

        #endregion

        #region ACCESSORS
        public override Vector2 GetWielderPushBack()
        {
            return mPushBack;
        }

        internal override int GetDamage()
        {
            // Damage ramps from a quarter of base damage up to full as the spin speeds up,
            // weighted by the eighth power of the spin. With base 40, full spin gives 40. Half
            // spin gives 0.5^8 ≈ 0.004, and (int)(10 + 30 × 0.004) = 10.
            float baseDamage = base.GetDamage();
            return (int)MathHelper.Lerp(baseDamage * PUSHBACK_MULTIPLIER, baseDamage, (float)Math.Pow(mDrillLerp, LASER_LERP_POWER));
        }

        public override float GetDamagePeriod()
        {
            // The pause between damage ticks is twice the configured period at rest and shrinks
            // linearly to that period at full spin.
            return MathHelper.Lerp(mWeaponData.mDamagePeriod * 2.0f, mWeaponData.mDamagePeriod, mDrillLerp);
        }

        public override void Unequip()
        {
            // Resets the visuals to RETRACTED at once, without playing the retraction, and pauses
            // the drill sound. mDrillLerp is left as it is, so RequiresUpdate keeps Update running
            // while the spin decays.
            base.Unequip();
            if (mSprite != null)
            {
                mSprite.PlayAnimation("Drill1Retract_H", true);
                mSprite.SetVisible(false);
            }
            mDrillState = THDrillState.RETRACTED;
            if (mSoundPlaying) 
            {
                mDrillSound.Pause();
                mSoundPlaying = false;
            }
            for (int i = 0; i < mDrillLasers.Length; i++)
            {
                mDrillLasers[i].mLaser.SetVisible(false);
            }
        }

        public override bool RequiresUpdate()
        {
            return IsEquipped() || mDrillLerp > 0.0f;
        }

       #endregion

        #region UPDATE

       public override bool Update(float elapsedFrames,  bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
       {
            // The anchor for the sprite and lasers sits two units behind the given position along
            // the aim direction, and base.Update receives this shifted position.
            Vector2 offset = THUtil.GetVectorFromAngle(angle);
            position -= offset*2.0f;

            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            THIndra indra = character as THIndra;
            if (IsEquipped())
            {
                // Pressure comes from the wielder's drill input and is read only while the weapon
                // is equipped.
                mTriggerLerp = indra.mInput.GetDrillPress();
            }
            else
            {
                mTriggerLerp = 0.0f;
            }
            

            // Pressing while allowed to fire starts the emerge animation from rest and shows the
            // sprite. Math.Max means lighter pressure never cuts the speed directly. At pressure
            // 0.5 the target is 15 + 145 × 0.5 = 87.5 RPM, and a faster spin left over from
            // earlier keeps decaying instead.
            if (mTriggerLerp > 0.0f && canFire)
            {
                if (mDrillState == THDrillState.RETRACTED)
                {
                    if (mSprite != null)
                    {
                        mSprite.PlayAnimation("Drill1Emerge_H", true);
                        mSprite.SetPaused(true);
                        mDrillState = THDrillState.EMERGING;
                    }
                    else
                    {
                        mDrillState = THDrillState.EMERGED;
                    }
                }
                if (mSprite != null)
                {
                    mSprite.SetVisible(true);
                }
                mIsFiring = true;
                float triggerLerp = mTriggerLerp;
                float rpm = MathHelper.Lerp(START_RPM, END_RPM, triggerLerp);
                mCurrentRPM = Math.Max(mCurrentRPM, rpm);
            }
            else
            {
                mIsFiring = false;
            }

            // While retracting, mDrillLerp is held at zero each frame, which stops the sound and
            // frame stepping until the retract animation finishes and the sprite is hidden.
            if (mDrillState == THDrillState.RETRACTING)
            {
                if (mSprite != null)
                {
                    if (mSprite.IsFinished())
                    {
                        mDrillState = THDrillState.RETRACTED;
                        mSprite.SetVisible(false);
                        mSprite.SetPaused(true);
                    }
                }
                else
                {
                    mDrillState = THDrillState.RETRACTED;
                }
                mDrillLerp = 0.0f;
            }
            else if (mCurrentRPM > START_RPM)
            {
                // mDrillLerp is taken before this frame's deceleration; for example, 87.5 RPM
                // gives 72.5 / 145 = 0.5. mCurrentRPM may end slightly below START_RPM, which
                // sends the next frame to the rest branch.
                mDrillLerp = (mCurrentRPM-START_RPM) / (END_RPM-START_RPM);
                mCurrentRPM -= FRAME_DECELERATION * elapsedFrames;
            }
            else
            {
                mDrillLerp = 0.0f;

                if (mSoundPlaying)
                {
                    mDrillSound.Pause();
                    mSoundPlaying = false;
                }
            }

            // The sprite is positioned and updated only while it is out of the retracted state.
            if (mSprite != null && mDrillState != THDrillState.RETRACTED)
            {
                mSprite.SetPosition(position);
                mSprite.SetAngle(angle);
                mSprite.SetFlip(flip);
                mSprite.Update(elapsedFrames);
            }

            if (mDrillLerp > 0.0f)
            {
                if (!mSoundPlaying)
                {
                    mDrillSound.Resume();
                    mSoundPlaying = true;
                }
                // Pitch runs from -1 at rest to +1 at full spin, and volume runs from
                // LASER_START_SCROLL_RATE (0.125) to 1.
                mDrillLerp = MathHelper.Clamp(mDrillLerp, 0.0f, 1.0f);
                float soundPitch = MathHelper.Lerp(-1.0f, 1.0f, mDrillLerp);
                float soundVolume = MathHelper.Lerp(LASER_START_SCROLL_RATE, 1.0f, mDrillLerp);
                soundVolume = MathHelper.Clamp(soundVolume, 0.0f, 1.0f);
                mDrillSound.SetPitch(soundPitch);
                mDrillSound.SetVolume(soundVolume);

                // Per-frame spin step: at 160 RPM, 2π × 160 / 3600 ≈ 0.28 radians are added for
                // each elapsed frame.
                float radiansPerSecond = MathHelper.TwoPi * mCurrentRPM / 3600.0f;
                float radiansForAFrame = elapsedFrames * radiansPerSecond;

                mDrillRadians += radiansForAFrame;

                if (mSprite != null)
                {
                    // Each key frame covers an eighth of a turn, π/4. The frame is the count of
                    // whole eighths in mDrillRadians, wrapped by the key frame count, so an angle
                    // of 2.0 gives frame 2.
                    float epsilonRadians = 2.0f * MathHelper.Pi / 8.0f;
                    int newFrame = (int)(mDrillRadians / epsilonRadians);
                    newFrame %= (int)mSprite.GetCurrentAnimation().GetKeyFrameCount();
                    if (newFrame != mAnimationFrame)
                    {
                        mAnimationFrame = newFrame;
                        // Wrapping back to frame zero ends a pass through the emerge animation, so
                        // EMERGING switches to the looping spin animation. Emerging therefore only
                        // progresses while the drill is spinning.
                        if (newFrame == 0)
                        {
                            switch (mDrillState)
                            {
                                case THDrillState.EMERGING:
                                    mDrillState = THDrillState.EMERGED;
                                    mSprite.PlayAnimation(GetAnimation(), true);
                                    break;
                                case THDrillState.EMERGED:
                                    break;
                            }
                        }
                        mSprite.SetFrameIndex(mAnimationFrame);
                    }
                }
                else
                {
                    mDrillState = THDrillState.EMERGED;
                }
            }

            // Lasers show and collide only while the input is pressed and firing is allowed.
            // Otherwise they are hidden, both loop sounds pause and the recoil is cleared.
            if (mTriggerLerp > 0.0f && canFire)
            {
                for (int i = 0; i < mDrillLasers.Length; i++)
                {   
                    mDrillLasers[i].mLaser.SetVisible(true);
                }
                UpdateLasers(elapsedFrames, position, angle, character);
            }
            else
            {
                for (int i = 0; i < mDrillLasers.Length; i++)
                {
                    mDrillLasers[i].mLaser.SetVisible(false);
                }
                // clear sounds
                mImpactLoopSoundEffect.Pause();
                mImpactSoundPlaying = false;
                mDamageLoopSoundEffect.Pause();
                mDamageSoundPlaying = false;

                mPushBack = Vector2.Zero;
            }

            return mIsFiring;
        }

       /// <summary>
       /// Positions, colors and collides the four lasers from the muzzle position and angle, then
       /// sets the loop sounds and wielder recoil from what the lasers touch. Update calls it only
       /// while the input is pressed and firing is allowed.
       /// </summary>
       internal void UpdateLasers(float elapsedFrames, Vector2 muzzlePos,float muzzleAngle, THCharacter character)
       {    
            Matrix weaponRotation = Matrix.CreateRotationZ(muzzleAngle);

            // Eighth power of pressure. Colors, scroll rate, spread, impact scale, sound volume
            // and recoil scale all use it, so they change mostly near full pressure.
            float lerpVal = (float)Math.Pow(mTriggerLerp, LASER_LERP_POWER);
            Color startCol = Color.LightGray;
            Color endCol = Color.White;
            Color impactStart = Color.DarkGray;
            Color impactEnd = Color.White;
            Color scrollStart = Color.Gray;
            Color col = Color.Lerp(startCol, endCol, lerpVal);
            Color impactcol = Color.Lerp(impactStart, impactEnd, lerpVal);

            float scrollRate = MathHelper.Lerp(LASER_START_SCROLL_RATE, LASER_END_SCROLL_RATE, lerpVal);
            float width = GetWidth();
            // With a sprite, the lasers start bHeight units forward and converge hDelta units off
            // the axis; without a sprite, both are zero.
            float hDelta = 0.0f;
            float bHeight = 0.0f;
            if (mSprite != null)
            {
                bHeight = 2.0f;
                hDelta = 1.0f;
            }

            // vert is the lasers' starting distance from the drill axis: full width at no
            // pressure, three quarters of it at full pressure.
            float vert = width * MathHelper.Lerp(LASER_START_BASE_SCALE, LASER_END_BASE_SCALE, lerpVal); 
            if (mSprite != null)
            {
                // While emerging, the spread and the forward offset grow from 2 and 1 to their
                // full values in step with the emerge frame; frame 4 of 8 gives halfway.
                if (mDrillState == THDrillState.EMERGING)
                {
                    float per = (float)mAnimationFrame / (float)mSprite.GetCurrentAnimation().GetKeyFrameCount();
                    vert = MathHelper.Lerp(2.0f, vert, per);
                    bHeight = MathHelper.Lerp(1.0f, bHeight, per);
                }
                // Sprite height follows the laser spread, so a vert of 10 gives scale 1 before the
                // extra tenth is added.
                float scaleMult = vert / DRILL_SPRITE_WIDTH;
                scaleMult *= 1.1f;//Hack to cover size of enemy
                Vector2 scaleVec = new Vector2(1.0f, scaleMult);
                mSprite.SetScale(scaleVec);
            }
            Vector2 impactScale = Vector2.Lerp(new Vector2(0.5f, 0.5f), new Vector2(1.0f,1.0f), lerpVal);

            float sad = 0.01f; 
            // Laser length grows linearly with pressure, from the tiny floor sad (0.01) to
            // GetLength.
            float sqrtLenOrig = MathHelper.Lerp(sad, GetLength(), mTriggerLerp);

            // Now start transforms on laser start and end points:
            float startAngle = 0.0f;
            float endAngle = 0.0f; 

            // The end point is tilted toward the axis by atan((vert - hDelta) / length) over the
            // hypotenuse sqrt((vert - hDelta)² + length²). At full tilt the end lands at (bHeight
            // + length, -hDelta), so the lasers form a cone that meets near the axis at the tip.
            float theta = (vert - hDelta) / sqrtLenOrig; // arctangent value
            endAngle = -(float)Math.Atan((double)theta);

            // lerpVal raised to 0.1 equals pressure raised to 0.8, so the tilt follows pressure
            // almost linearly rather than along the steep eighth-power curve.
            float computeLerpVal = (float)Math.Pow(lerpVal, 0.1);
            float rotationAngle = MathHelper.Lerp(startAngle, endAngle, computeLerpVal);

            float sqrtLenRot = new Vector2(vert - hDelta,sqrtLenOrig).Length();
            sqrtLenRot = MathHelper.Lerp(sad, sqrtLenRot, mTriggerLerp);


            float newY = (float)Math.Sin(rotationAngle) * sqrtLenRot;
            float newX = (float)Math.Cos(rotationAngle) * sqrtLenRot;

            Vector2 laserStartPos = new Vector2(bHeight, -vert);
            Vector2 laserEndPos = new Vector2(newX, -newY); // minus since top-left origin
            laserEndPos += laserStartPos;

            float totalPushback = 0.0f;
            bool damageBool = false;
            bool impactBool = false;

            THTileMapGroup map = DalviLin.GetGameplay().GetCurrentTileMapGroup();

            // Now lerp based on the drill's radial origin
            for (int i = 0; i < mDrillLasers.Length; i++)
            {
                // Laser i sits at the spin angle plus i quarter turns, less a fixed tenth of π; a
                // vertically flipped sprite mirrors the spin direction.
                float angleSeparation = (2.0f * (float)Math.PI) / (float)mDrillLasers.Length;
                float epsilonAngle = 0.1f * (float)Math.PI;
                float radians = mDrillRadians + i * angleSeparation - epsilonAngle; 
                if (mSprite != null && mSprite.GetFlip() == SpriteEffects.FlipVertically)
                {
                    radians = -radians;
                }

                // Rotate around X-axis
                Vector2 rotStart = new Vector2(laserStartPos.X, laserStartPos.Y * (float)Math.Cos(radians));
                // Only the sideways offset is scaled by cos(radians), which projects each laser's
                // circle around the axis onto the 2D plane. At a cosine of ±1 a laser is at full
                // spread; at 0 it lies on the axis.
                mDrillLasers[i].mLaser.SetStartPos(muzzlePos + Vector2.Transform(rotStart,weaponRotation));

                Vector2 rotEnd = new Vector2(laserEndPos.X, laserEndPos.Y * (float)Math.Cos(radians));
                mDrillLasers[i].mLaser.SetEndPos(muzzlePos + Vector2.Transform(rotEnd,weaponRotation));

                // Tile Collision for single Laser:
                THRay ray = new THRay(muzzlePos, mDrillLasers[i].mLaser.GetStartPos());
                THCollisionResults results = new THCollisionResults();
                // The ray runs from the muzzle to the laser's start point, and the deepest
                // intersection starts at the ray's full length.
                results.SetDeepestIntersectionPoint(ray.mLength);

                // Check if our aggregate collider has the ray
                bool collides = THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, map, false, true, true, GetDamageTypeMask(), ref results, false, true);
                // When the path from the muzzle is blocked but the start point itself is not
                // inside a collider, the laser's length is zeroed.
                if (collides)
                {
                    if (!THPhysics.ComputePointCollision(mDrillLasers[i].mLaser.GetStartPos(), map, true, true, GetDamageTypeMask(), out results))
                    {
                        // Give the appearance of laser does not stretch because linear projection would extend beyond cornered wall edge:
                        mDrillLasers[i].mLaser.SetLength(0.0f);
                    }
                }

                // Set color based on rotation of drill
                float colorLerpFactor = (float)(-Math.Sin(radians) + 1) * 0.5f;
                // (1 - sin) / 2 runs from 0 to 1 around the turn. Lasers on one side of the spin
                // take the darker gray and those on the opposite side take the full color,
                // suggesting depth.
                mDrillLasers[i].mLaser.SetColor(Color.Lerp(scrollStart, col, colorLerpFactor));
                mDrillLasers[i].mLaser.SetImpactColor(Color.Lerp(impactStart, impactcol, colorLerpFactor));

                mDrillLasers[i].mLaser.SetImpactScale(impactScale);
                mDrillLasers[i].mLaser.SetScrollRate(scrollRate);

                mDrillLasers[i].mLaser.Update(elapsedFrames, character);
                // Only lasers touching a surface add pushback; contact with a damageable tile also
                // selects the damage loop.
                if (mDrillLasers[i].mLaser.GetSurfaceContact())
                {
                    impactBool = true;
                    totalPushback += mDrillLasers[i].mLaser.GetPushBack();
                    if (mDrillLasers[i].mLaser.GetDamageableTileContact())
                    {
                        damageBool = true;
                    }
                }
            }

            // Manage sound depending on what is touching
            if (damageBool)
            {
                // Each loop is resumed once when contact begins and paused once when it ends, with
                // its volume set from 0.5 to 1 by lerpVal.
                if (!mDamageSoundPlaying)
                {
                    mDamageLoopSoundEffect.Resume();
                    mDamageSoundPlaying = true;
                }
                mDamageLoopSoundEffect.SetVolume(MathHelper.Lerp(0.5f, 1.0f, lerpVal));
            }
            else
            {
                if (mDamageSoundPlaying)
                {
                    mDamageLoopSoundEffect.Pause();
                    mDamageSoundPlaying = false;
                }
            }

            if (impactBool)
            {
                if (!mImpactSoundPlaying)
                {
                    mImpactLoopSoundEffect.Resume();
                    mImpactSoundPlaying = true;
                }
                mImpactLoopSoundEffect.SetVolume(MathHelper.Lerp(0.5f, 1.0f, lerpVal));
            }
            else
            {
                if (mImpactSoundPlaying)
                {
                    mImpactLoopSoundEffect.Pause();
                    mImpactSoundPlaying = false;
                }
            }

            // Figure out wielder push back
            Vector2 normal = new Vector2(1.0f,0.0f);
            normal = Vector2.Transform(normal,weaponRotation);
            // Recoil points against the aim direction. Two touching lasers with pushback 4 each at
            // full pressure give 8 × 0.25 × 1 = 2 units backward.
            mPushBack = -1.0f * normal * totalPushback * PUSHBACK_MULTIPLIER * lerpVal;
       }

       public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
       {
           // Lasers are drawn first so the drill sprite covers them. The sprite pass opens and
           // closes its own batch, so spriteBatch must not be inside Begin when this is called.
           for (int i = 0; i < mDrillLasers.Length; i++)
           {
               mDrillLasers[i].mLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
           }
           if (mSprite != null && mDrillState != THDrillState.RETRACTED)
           {
               Effect drillShader = DalviLin.mGame.GetSpriteEffect();
               spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, drillShader);
               mSprite.Draw(spriteBatch);
               spriteBatch.End();
           }
       }

        #endregion

        /// <summary>
        /// Starts the retract animation, unpaused so it plays by itself, but only from EMERGING or
        /// EMERGED. Without a sprite the state is unchanged, and only the drill sound pauses.
        /// </summary>
        internal void Retract()
       {
           if (mDrillState != THDrillState.RETRACTING && mDrillState != THDrillState.RETRACTED)
           {
               if (mSprite != null)
               {
                   mSprite.PlayAnimation("Drill1Retract_H",true);
                   mSprite.SetPaused(false);
                   mDrillState = THDrillState.RETRACTING;
               }
               if (mSoundPlaying)
               {
                   mDrillSound.Pause();
                   mSoundPlaying = false;
               }
           }
       }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
        }
    }
}
