/*
 * Runs an NPC that leaps up and drops back when the hero is close beside it. In IDLE a cooldown
 * counts down; once it expires, every frame checks a narrow range. DoJump then faces the hero,
 * breaks tiles under a shrunken collision box and launches upward. JUMP integrates its own
 * velocity and gravity, switches to the fall animation after the apex, caps fall speed and lands
 * on mStartPosition.Y. Glitch swaps the tile-breaking weapon and lowers the landing line. Under
 * the ADDRESS glitch, tiles are broken on every jump frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THGlugg : THNPC
    {
        enum GluggState
        {
            IDLE,
            JUMP
        }

        GluggState mState = GluggState.IDLE;

        const float ATTACK_RANGE_X = 32.0f;
        const float ATTACK_RANGE_Y = 192.0f;
        const float JUMP_HEIGHT = 192.0f;
        const float JUMP_TIME = 32.0f;
        float mCoolDown = 30.0f;
        const float MAX_FALL_SPEED = 8.0f;
        const float COOLDOWN_TICKS = 30.0f;

        Vector2 mStartPosition;
        bool mRising;
        float mJumpVelocity;
        float mGravity;
        THWeapon mWeapon;

        public THGlugg( ContentManager content, THNPCData npcData,
            Vector2 position )
            : base(content, npcData, position, null)
        {
            mStartPosition = position;
            mSprite.PlayAnimation( "GluggIdle", true );
            mSprite.SetPosition( position );

            // Y grows downward. -2 * 192 / 32 gives -12 per frame, and gravity is 12 / 32 = 0.375
            // per frame squared. The rise therefore turns after about 32 frames, near 12 * 32 -
            // 0.5 * 0.375 * 32 * 32 = 192 units up.
            mJumpVelocity = -2.0f * JUMP_HEIGHT / JUMP_TIME;
            mGravity = -mJumpVelocity / JUMP_TIME;

            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon( "GluggTileDestroyer" );
        }

        void DoJump()
        {
            THHero hero = DalviLin.GetGameplay().GetHero();
            Vector2 dPos = hero.GetPosition() - mPosition;

            if ( dPos.X > 0.0f ) {
                mSprite.SetFlip( SpriteEffects.FlipHorizontally );
            } else {
                mSprite.SetFlip( SpriteEffects.None );
            }

            THCollidable collidable = GetWorldCollisionBounds();
            // The box is cut to 70% of its extents and radius, so only tiles within the inner part
            // of the body are hit.
            collidable.mExtents *= 0.7f;
            collidable.mRadius *= 0.7f;

            mWeapon.DamageTilesInBounds( collidable );

            GetAdditionalSound( "Roar1" ).Play();

            mSprite.PlayAnimation( "GluggJump", true );
            mVelocity.Y = mJumpVelocity;
            mState = GluggState.JUMP;
            mRising = true;
        }

        public override void Glitch( THGlitchType glitchType )
        {
            base.Glitch( glitchType );

            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon( "GlitchedGluggTileDestroyer" );
            // A glitched Glugg lands 64 units lower than its spawn height.
            mStartPosition.Y = mStartPosition.Y + 64.0f;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive == true && mPaused == false && mDamageStunFrames == 0.0f) {
                switch ( mState ) {
                    case GluggState.IDLE:
                        mCoolDown -= elapsedFrames;
                        // Once expired, the cooldown stays at zero and the range test repeats each
                        // frame until the hero is in reach.
                        if ( mCoolDown <= 0.0f ) {
                            mCoolDown = 0.0f;
                            Vector2 dPos = DalviLin.GetGameplay().GetHero().GetPosition() - mPosition;
                            if ( Math.Abs( dPos.X ) <= ATTACK_RANGE_X &&
                               Math.Abs( dPos.Y ) <= ATTACK_RANGE_Y ) {
                                DoJump();
                            }
                        }
                        break;

                    case GluggState.JUMP:
                        // The apex is detected when velocity turns positive. Velocity is zeroed
                        // there, so the fall starts from rest and then builds to the 8-per-frame
                        // cap.
                        if ( mRising == true && mVelocity.Y > 0.0f ) {
                            GetAdditionalSound( "Roar2" ).Play();
                            mSprite.PlayAnimation( "GluggFall", true );
                            mRising = false;
                            mVelocity.Y = 0.0f;
                        }
                        mVelocity.Y += mGravity * elapsedFrames;
                        if ( mVelocity.Y > MAX_FALL_SPEED ) {
                            mVelocity.Y = MAX_FALL_SPEED;
                        }
                        mPosition = mPosition + mVelocity * elapsedFrames;
                        // Landing snaps back to the start height and restarts the 30-frame
                        // cooldown.
                        if ( mPosition.Y > mStartPosition.Y ) {
                            mPosition.Y = mStartPosition.Y;
                            mSprite.PlayAnimation( "GluggIdle", true );
                            mState = GluggState.IDLE;
                            mCoolDown = COOLDOWN_TICKS;
                        }

                        if ( IsGlitched( THGlitchType.ADDRESS ) == true ) {
                            THCollidable collidable = GetWorldCollisionBounds();
                            collidable.mExtents *= 0.7f;
                            collidable.mRadius *= 0.7f;

                            mWeapon.DamageTilesInBounds( collidable );
                        }
                        break;
                }
            }
        
            // The base update runs after the custom movement, on paused and stunned frames too.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
