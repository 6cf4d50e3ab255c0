/*
 * Fires aimed projectiles at the hero from a fixed spot, with the idle animation locked to the
 * beat at half time stretch. A tick counter builds to 90 frames and holds there. The shot goes off
 * on the first frame the hero is within 224 units, aimed from muzzle attachment 0 at the hero's
 * collision centre. The weapon is looked up only in OnRoomEnter, so firing expects a room entry
 * first.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THGoolumn : THNPC
    {
        const float FIRING_RANGE = 224.0f;
        const float FIRE_TICKS = 90.0f;
        float mTicks = 0.0f;
        THWeapon mWeapon;

        public THGoolumn( ContentManager content, THNPCData npcData,
            Vector2 position )
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation( "GoolumnIdle", true );
            mSprite.SetLockToBeat( true );
            mSprite.SetTimeStretch( 0.5f );
            mPosition = position;
            mSprite.SetPosition( position );
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon( "GoolumnProj" );
        }

        public override void BeginDeath()
        {
            mIsDying = true;

            mSprite.SetLockToBeat( false );
            mSprite.SetTimeStretch( 1.0f );
            GetAdditionalSound( "Roar1" ).Play();

            mSprite.PlayAnimation( "GoolumnDeath", true );
            // The death lasts as long as the death animation, which plays at normal speed and
            // unlocked from the beat.
            mDeathTicks = mSprite.GetDuration();
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive == true && mIsDying == false && mPaused == false) {
                mTicks += elapsedFrames;
                if ( mTicks >= FIRE_TICKS ) {
                    // Holding at 90 instead of resetting means a hero who steps into range is shot
                    // at once.
                    mTicks = FIRE_TICKS;
                    Vector2 dPos = DalviLin.GetGameplay().GetHero().GetPosition() - 
                        mPosition;
                    if ( dPos.Length() <= FIRING_RANGE ) {
                        string attachmentName = "Muzzle0";
                        Vector2 muzzle = mSprite.GetAttachmentPoint( 0 );
                        Vector2 dir = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() - muzzle;
                        dir.Normalize();

                        float aimingAngle = THUtil.GetAngleFromVector( dir );
                        // The direction comes from attachment point index 0, while the weapon
                        // fires by the attachment name "Muzzle0".
                        mWeapon.Fire( this, attachmentName, mAllegiance, aimingAngle );
                        mTicks = 0.0f;
                    }
                }

            }
        
            base.UpdateInternal(elapsedFrames);
        }

    }
}
