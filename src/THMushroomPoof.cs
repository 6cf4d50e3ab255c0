/*
 * Drives a walking NPC that paces back and forth and periodically fires spores from seven muzzles
 * when the hero is near. In IDLE it walks at 0.5 pixels per frame and reverses at blocked ground
 * or edges while a rate-of-fire countdown runs. Once the countdown expires and the hero is within
 * 96 pixels horizontally, the Attack animation starts and the state switches to FIRE. In FIRE it
 * stands still and fires one spore per muzzle on the animation's FIRE frame. When the animation
 * ends it returns to walking with a fresh 96-frame countdown. Knockback takes priority over both
 * states.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    [THFactory(typeof(THMushroomPoof))]
    class THMushroomPoof : THNPC
    {
        #region Public Methods & Functions
        private class MushroomPoofFlags
        {
            /// <summary>
            /// Walking speed in pixels per frame, applied with a sign for direction.
            /// </summary>
            public static float SPEED = (0.5f);
        }

        private enum MushroomPoofState
        {
            IDLE,
            FIRE
        }
        private enum MushroomPoofMovingDirs
        {
            Left = 1,
            Right = 3
        }
        #endregion

        #region Initialization
        MushroomPoofState mState;
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate ("THMushroomPoof", new THNPCCreationDelegate (Create)); 
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THMushroomPoof(content, npcData, position);
        }
        #endregion

        #region Variables
        private MushroomPoofMovingDirs mMovingDir = MushroomPoofMovingDirs.Left;
        /// <summary>
        /// Countdown to the next firing check, starting at one full firing interval.
        /// </summary>
        private float mROFCounter = 6 * 16;
        /// <summary>
        /// Horizontal distance to the hero, in pixels, within which an expired countdown starts an
        /// attack; vertical distance is not checked.
        /// </summary>
        const float FIRING_RANGE = 96;
        const int NUM_MUZZLES = 7;
        const float FIRING_RATE = 6 * 16;
        #endregion

        #region Constructor
        public THMushroomPoof (ContentManager content, THNPCData npcData, Vector2 position)
            :base (content, npcData, position, null)
        {
            mSprite.PlayAnimation ("Walk", true);
            // Starts walking right, whatever the field's initial value and the spawn flip.
            mMovingDir = MushroomPoofMovingDirs.Right;
            mVelocity.X = MushroomPoofFlags.SPEED;
            mSprite.SetPosition (position);
            // The weapon is fetched here and fetched again on each room entry.
            mSporeGun = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("MushroomPoofSpore");            
        }
        #endregion

        #region Methods

        THWeapon mSporeGun;
        #region Overridden Methods
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mSporeGun = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("MushroomPoofSpore");
        }

        protected override void UpdateInternal (float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mKnockback == true)
                {
                    UpdateWalkingKnockback(elapsedFrames, false);
                }
                else
                {
                    if (mState == MushroomPoofState.IDLE)
                    {
                        mROFCounter -= elapsedFrames;
                        // Once below zero the counter is held at zero. If the hero is out of range
                        // it drops below zero again on the next frame, so range is rechecked every
                        // frame until an attack starts.
                        if (mROFCounter < 0)
                        {
                            mROFCounter = 0;
                            if (Math.Abs(DalviLin.GetGameplay().GetHero().GetPosition().X - mPosition.X) <= FIRING_RANGE)
                            {
                                mSprite.PlayAnimation ("Attack", true);
                                mState = MushroomPoofState.FIRE;
                            }
                        }
                        // Movement still applies on the frame the attack begins. After that, FIRE
                        // leaves the position unchanged, but the velocity is kept for when walking
                        // resumes.
                        mPosition += mVelocity * elapsedFrames;
                        RectangleF worldRect = GetWorldCollisionBounds().CreateBoundingRect();
                        // Turns around when the point at the leading edge of the collision box one
                        // pixel above mPosition.Y is not passable, or when the point one pixel
                        // below it is passable or a platform.
                        if (mMovingDir == MushroomPoofMovingDirs.Right)
                        {
                            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(worldRect.Right, mPosition.Y - 1)
                                || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(worldRect.Right, mPosition.Y + 1))
                            {
                                mVelocity.X = -MushroomPoofFlags.SPEED;
                                mMovingDir = MushroomPoofMovingDirs.Left;
                            }
                        }
                        else if (mMovingDir == MushroomPoofMovingDirs.Left)
                        {
                            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(worldRect.Left, mPosition.Y - 1)
                                || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(worldRect.Left, mPosition.Y + 1))
                            {
                                mVelocity.X = MushroomPoofFlags.SPEED;
                                mMovingDir = MushroomPoofMovingDirs.Right;
                            }
                        }

                    }
                    else if (mState == MushroomPoofState.FIRE)
                    {
                        // On the first update of the FIRE-flagged frame, fires once from each of
                        // Muzzle0 to Muzzle6 at that attachment's angle.
                        if (mSprite.IsNewFrame() && mSprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                        {
                            for (int muzzleIndex = 0; muzzleIndex < NUM_MUZZLES; muzzleIndex++)
                            {
                                string attachmentName = "Muzzle" + muzzleIndex.ToString();
                                Vector2 pos;
                                float angle;
                                mSprite.GetAttachmentPointAndAngle(attachmentName, out pos, out angle);
                                mSporeGun.Fire(this, attachmentName, mAllegiance, angle);
                            }
                        }
                        // When the attack animation ends, walking resumes and the full 96-frame
                        // countdown restarts.
                        if (mSprite.IsFinished())
                        {
                            mSprite.QueueAnimation("Walk", 0);
                            mState = MushroomPoofState.IDLE;
                            mROFCounter = FIRING_RATE;
                        }

                    }
                }
            }
            base.UpdateInternal (elapsedFrames);
        }
        #endregion

        #endregion
    }
}
