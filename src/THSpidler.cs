/*
 * A hanging enemy that waits at its anchor point, drops straight down on a thread when its target
 * passes close beneath it, then climbs back and rests before it can drop again. UpdateInternal
 * runs a three-state machine (IDLE, DESCEND, RISE). The states share mStartingPosition as the
 * point the climb returns to, and mCoolDownTicks as the pause between drops. Draw reads the same
 * state and positions to stretch the thread texture from the anchor down to the body while it is
 * away from the anchor. During knockback the state machine is skipped for that update.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

//-----------------------------------------------------------------------------
//	THSpidler
//
//	Spidler from Cyst (based on Spidler from metroid), except
// it descends when Don approaches. Awaits at the top of the screens.
//
//-----------------------------------------------------------------------------
namespace WelveRex
{
    [THFactory(typeof(THSpidler))]
    class THSpidler : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// States in cycle order: IDLE waits and checks the trigger, DESCEND falls under tile
        /// collision, and RISE climbs back to mStartingPosition and then returns to IDLE.
        /// </summary>
        enum THSpidlerState
        {
            IDLE,
            DESCEND,
            RISE,
        }

        #endregion

        const float     DIVE_SPEED = 6.0f;
        const float     RISE_SPEED = 2.0f;
        /// <summary>
        /// Trigger window: the target's hurt-bounds center must be less than 40 pixels to either
        /// side, and below the body by more than 0 and at most 240 pixels.
        /// </summary>
        const float     ATTACK_DISTANCE_X = 40.0f;
        const float     ATTACK_DISTANCE_Y = 240.0f;
        /// <summary>
        /// Frames spent in IDLE after reaching the top before another drop is tested; at 1.0
        /// elapsed frames per update that is 30 updates.
        /// </summary>
        const float     COOLDOWN_TICKS = 30;

        THSpidlerState  mState;

        /// <summary>
        /// Set once in the constructor, 32 pixels above the spawn position. RISE snaps back to this
        /// point and Draw starts the thread here.
        /// </summary>
        Vector2         mStartingPosition;

        /// <summary>
        /// Starts at the field default of 0, so the very first update that meets the trigger can
        /// start a drop.
        /// </summary>
        float           mCoolDownTicks;
        Texture2D       mThreadTexture;

        //--------------------------------------------------------------------------------------------
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSpidler", Create);
        }

        //--------------------------------------------------------------------------------------------
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THSpidler(content, npcData, position, mapObject);
        }


        //-----------------------------------------------------------------------------
        public THSpidler(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject) : base(content, npcData, position, null)
        {
            // The map object supplies the thread texture's file name as its "ThreadTexture"
            // property, so mapObject is dereferenced here and must be non-null. Create passes it
            // straight through.
            string  threadTextureFile = mapObject.GetProperty("ThreadTexture");
            mThreadTexture = content.Load<Texture2D>("Art/Textures/Effects/" + threadTextureFile);

            mSprite.PlayAnimation("Idle", true);
            // The spawn point is lifted by 32 pixels before it is stored, and both the live
            // position and the anchor use the lifted value.
            position.Y -= 32.0f;
            mPosition = position;
            mStartingPosition = position;
            mSprite.SetPosition(position);
            mVelocity = Vector2.Zero;
        }

        //-----------------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // While knocked back, the flying-knockback update moves the body and the base
                // update runs, then the method returns early. This skips the state machine and
                // keeps the trailing base call from running a second time.
                if (mKnockback)
                {
                    UpdateFlyingKnockback(elapsedFrames, true);
                    base.UpdateInternal(elapsedFrames);
                    return;
                }

                // With no target, the offset stays zero. That fails the heroOffST.Y > 0 test, so
                // IDLE never starts a drop.
                Vector2             heroOffST = Vector2.Zero;
                THCollidable        heroHurtBounds = new THCollidable();
                THCharacter         targetEnemy = GetTargetEnemy();
                if (targetEnemy != null)
                {
                    heroHurtBounds = targetEnemy.GetWorldHurtBounds();
                    heroOffST = heroHurtBounds.mCenter - mPosition;
                }

                switch (mState)
                {
                    case THSpidlerState.IDLE:
                        // The cooldown counts down by elapsed frames and is clamped to zero once
                        // it runs out, so it cannot grow negative while waiting.
                        mCoolDownTicks -= elapsedFrames;
                        if (mCoolDownTicks <= 0)
                        {
                            mCoolDownTicks = 0;
                            Vector2 sourcePosition = GetWorldCollisionBounds().mCenter;
                            // Example: a target 100 pixels below and 20 to the side passes, since
                            // 0 < 100 ≤ 240 and |20| < 40. The line-of-sight test from the
                            // collision center to the hurt bounds must also return non-null before
                            // the drop begins.
                            if (heroOffST.Y > 0 && heroOffST.Y <= ATTACK_DISTANCE_Y &&
                                Math.Abs(heroOffST.X) < ATTACK_DISTANCE_X &&
                                THAIComponent.HasLineOfSight(sourcePosition, ATTACK_DISTANCE_Y, DalviLin.GetGameplay().GetCurrentTileMapGroup(), heroHurtBounds) != null)
                            {
                                mVelocity = new Vector2(0.0f, DIVE_SPEED);
                                mSprite.PlayAnimation("Descend", true);

                                PlayAdditionalSound("Roar1", mPosition);
                                mState = THSpidlerState.DESCEND;
                            }
                        }
                        break;
                    case THSpidlerState.DESCEND:
                        {
                            THCollisionResults collInfo;
                            // The body moves by mVelocity through the tile map, and the returned
                            // position is taken even when a collision stops it short.
                            bool collided = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                                mPosition, GetLocalCollisionBounds().CreateBoundingRect(),
                                                                                mVelocity, elapsedFrames, false, out collInfo);
                            mPosition = collInfo.mNewPosition;
                            // The drop ends on a tile hit, or once the body's position is below
                            // the center of the hero's collision bounds.
                            if (collided || mPosition.Y > DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().mCenter.Y)
                            {
                                mVelocity = new Vector2(0, RISE_SPEED);
                                mSprite.PlayAnimation("Idle", true);
                                mState = THSpidlerState.RISE;
                            }
                        }
                        break;
                    case THSpidlerState.RISE:
                        // Climbs RISE_SPEED per elapsed frame until it is within RISE_SPEED of the
                        // anchor, then snaps exactly onto it. Example from 5 pixels below at 1
                        // frame per update: 5 → 3 → 1, then 1 ≤ 2 snaps to the anchor.
                        if (mPosition.Y - mStartingPosition.Y > RISE_SPEED)
                        {
                            mPosition.Y -= RISE_SPEED * elapsedFrames;
                        }
                        else
                        {
                            mPosition = mStartingPosition;
                            mState = THSpidlerState.IDLE;
                            // The cooldown restarts only here, so every completed drop is followed
                            // by the full pause.
                            mCoolDownTicks = COOLDOWN_TICKS;
                        }
                        break;
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        //-----------------------------------------------------------------------------
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // The thread is drawn only while the body is away from the anchor; in IDLE the body
            // sits on the anchor and no thread shows.
            if (mState == THSpidlerState.DESCEND ||
                mState == THSpidlerState.RISE)
            {
                // The thread length is how far the body is below the anchor. The whole texture is
                // stretched into a rectangle one texture-width wide, starting one pixel up and
                // left of the anchor.
                float       threadHeight = mPosition.Y - mStartingPosition.Y;
                RectangleF  destRect = new RectangleF(mStartingPosition.X - 1, mStartingPosition.Y - 1, mThreadTexture.Width, threadHeight);
                RectangleF  srcRect = new RectangleF(0, 0, mThreadTexture.Width, mThreadTexture.Height);
                // The thread gets its own immediate batch with the given effect and is drawn
                // before the base draw, so the body is drawn over it.
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                spriteBatch.Draw(mThreadTexture, (Rectangle)destRect, (Rectangle)srcRect, Color.White);
                spriteBatch.End();
            }

            base.Draw(spriteBatch, camera, effect);
        }
    }
}
