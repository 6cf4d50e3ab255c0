/*
 * Runs a laser enemy that sits on a surface, built on THSnailborg. After the base update, each
 * frame in which it is alive, unpaused and not in damage stun runs a three-state cycle. IDLE waits
 * for the hero inside a range box on the side the attached surface faces. ATTACK keeps the laser
 * on for a fixed tick count, and COOLDOWN blocks the next detection. The laser is then aimed along
 * the surface normal, with turns eased over eight frames, and mWeapon.Update gets the firing flag.
 * Glitch swaps in a recoloured laser; under the ADDRESS glitch it is friendly, attacks twice as
 * long and cools down in half the time.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THGill : THSnailborg
    {
        enum THGillState
        {
            IDLE,
            ATTACK,
            COOLDOWN
        }
        #region Data Members

        /// <summary>
        /// Frames since the current aim turn began. Dividing by 8 gives the lerp fraction, so any
        /// value of 8 or more means the turn is complete.
        /// </summary>
        float mSmoothedAimingFrameCount = 8.0f;
        float mStartAimingAngle;
        float mTargetAimingAngle;
        float mSmoothedAimingAngle;
        /// <summary>
        /// Half-widths of the detection box around mPosition. Which one applies to X and which to Y
        /// depends on the movement axis chosen in UpdateInternal.
        /// </summary>
        const float ATTACK_RANGE_HORIZONTAL = 64.0f;
        const float ATTACK_RANGE_VERTICAL = 112.0f;
        /// <summary>
        /// Counted in update frames and reduced by elapsedFrames: 80 frames of firing, then 60
        /// before the next detection.
        /// </summary>
        const float ATTACK_TICKS = 80.0f;
        const float COOLDOWN_TICKS = 60.0f;
        float mCooldownTicks = 0.0f;
        float mAttackTicks = 0.0f;
        THGillState mState = THGillState.IDLE;

        THNPCLaser mWeapon;

        #endregion
        #region Public Methods

        public THGill(
            ContentManager content,
            THNPCData npcData,
            Vector2 position,
            THMapObject mapObject )
            : base(content, npcData, position, mapObject, false)
        {
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().CreateWeapon(content,
                "GillLaser") as THNPCLaser;
        }

        public override void Shutdown()
        {
            mWeapon.Shutdown();

            base.Shutdown();
        }

        public override void Glitch( THGlitchType glitchType )
        {
            base.Glitch( glitchType );

            // The glitched laser is loaded through the current world layer's content manager, not
            // the one given to the constructor.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().CreateWeapon(
                DalviLin.GetGameplay().GetCurrentWorldLayer().GetContent(), "GlitchedGillLaser" )
                as THNPCLaser;

            THLaser laser = mWeapon.mLaser;

            laser.SetRenderType( THRenderType.Alpha );
            laser.SetColor( new Color( 56, 176, 255 ) );
        }

        /// <summary>
        /// Under the ADDRESS glitch it reports itself as a friend; every other case goes to the
        /// base class.
        /// </summary>
        public override THAllegiance GetAllegiance()
        {
            if ( IsGlitched( THGlitchType.ADDRESS ) == true )
            {
                return THAllegiance.FRIEND;
            }

            return base.GetAllegiance();
        }

        #endregion
        #region Protected Methods

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal( elapsedFrames );

            if (mIsAlive == true && mPaused == false && mDamageStunFrames == 0.0f) {
                float AttackRange, VelAttackRange;
                // X is always tested against AttackRange and Y against VelAttackRange. Moving
                // mostly horizontally gives a box 64 wide by 112 tall; otherwise it is 112 by 64.
                // With velocity (1, 0.5), a hero at delta (50, 100) is inside, but one at (70, 0)
                // is not.
                if ( Math.Abs( mVelocity.X ) > Math.Abs( mVelocity.Y ) ) {
                    AttackRange = ATTACK_RANGE_HORIZONTAL;
                    VelAttackRange = ATTACK_RANGE_VERTICAL;
                } else {
                    AttackRange = ATTACK_RANGE_VERTICAL;
                    VelAttackRange = ATTACK_RANGE_HORIZONTAL;
                }

                bool isFiring = false;
                Vector2 firingPoint;
                float targetAimingAngle, deltaAngle;

                switch ( mState ) {
                    case THGillState.IDLE:
                        Vector2 heroDelta = DalviLin.GetGameplay().GetHero().GetPosition() - mPosition;
                        if ( Math.Abs( heroDelta.X ) < AttackRange &&
                           Math.Abs( heroDelta.Y ) < VelAttackRange ) {
                            // Check to see if the hero is in the direction we're facing
                            Vector2 normHeroDelta = Vector2.Normalize( heroDelta );
                            Vector2.Normalize( mVelocity );

                            // A non-negative dot product with the surface normal accepts a hero
                            // anywhere on the open side of the surface, including exactly side-on.
                            if ( Vector2.Dot( normHeroDelta, mAttachedNormal ) >= 0.0f ) {
                                isFiring = true;
                                mState = THGillState.ATTACK;
                                mAttackTicks = ATTACK_TICKS;
                                if ( IsGlitched( THGlitchType.ADDRESS ) == true ) {
                                    mAttackTicks *= 2.0f;
                                }
                                if ( mWeapon.GetFireSoundEffect() != null ) {
                                    mWeapon.GetFireSoundEffect().Play();
                                }
                            }
                        }
                        break;

                    case THGillState.ATTACK:
                        mAttackTicks -= elapsedFrames;
                        // On the frame the timer runs out, isFiring stays false and the overshoot
                        // is dropped by resetting to zero.
                        if ( mAttackTicks <= 0.0f ) {
                            mAttackTicks = 0.0f;
                            mState = THGillState.COOLDOWN;
                            mCooldownTicks = COOLDOWN_TICKS;
                            if ( IsGlitched( THGlitchType.ADDRESS ) == true ) {
                                mCooldownTicks *= 0.5f;
                            }
                        } else {
                            isFiring = true;
                        }
                        break;

                    case THGillState.COOLDOWN:
                        mCooldownTicks -= elapsedFrames;
                        if ( mCooldownTicks <= 0.0f ) {
                            mCooldownTicks = 0.0f;
                            mState = THGillState.IDLE;
                        }
                        break;
                }

                firingPoint = mSprite.GetAttachmentPoint( 0 );

                targetAimingAngle = THUtil.GetAngleFromVector( mAttachedNormal );

                // Wraps the change into [-pi, pi] so the stored target follows the shortest turn.
                // Example: with a stored target of 3.0 and a new normal angle of -3.0, the delta
                // is -6.0, which becomes 0.283. The target becomes 3.283 instead of jumping to
                // -3.0.
                deltaAngle = targetAimingAngle - mTargetAimingAngle;
                while ( deltaAngle > MathHelper.Pi ) {
                    deltaAngle -= (float)( Math.PI * 2.0 );
                }
                while ( deltaAngle < -MathHelper.Pi ) {
                    deltaAngle += (float)( Math.PI * 2.0 );
                }

                targetAimingAngle = mTargetAimingAngle + deltaAngle;
                if ( targetAimingAngle != mTargetAimingAngle ) {
                    mStartAimingAngle = mSmoothedAimingAngle;
                    mTargetAimingAngle = targetAimingAngle;
                    mSmoothedAimingFrameCount = 0.0f;
                }

                if ( mSmoothedAimingAngle != mTargetAimingAngle ) {
                    mSmoothedAimingFrameCount += elapsedFrames;
                    // Example: 4 frames into a turn from 0 to 1.6 gives a fraction of 0.5 and an
                    // angle of 0.8. From frame 8 on, the fraction is clamped to 1.
                    float smoothFrac = mSmoothedAimingFrameCount / 8.0f;
                    smoothFrac = MathHelper.Min( smoothFrac, 1.0f );
                    mSmoothedAimingAngle = MathHelper.Lerp( mStartAimingAngle, mTargetAimingAngle, smoothFrac );
                }

                // Called on every active frame, firing or not, with both the raw target angle and
                // the eased angle.
                mWeapon.Update( elapsedFrames, isFiring, this, firingPoint, firingPoint,
                    Vector2.Zero, targetAimingAngle, mSmoothedAimingAngle, SpriteEffects.None );
            }
        }

        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            mWeapon.DrawFG( spriteBatch, camera );
        }

        #endregion
    }
}
