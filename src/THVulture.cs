/*
 * A map creature that idles, feeding if placed with carrion and standing otherwise, until the hero
 * comes within a fixed range. It then flies diagonally upward away from the hero, accelerating to
 * a capped speed. While it flies, a vulture placed with carrion also updates and draws a separate
 * carrion sprite, and its visual bounds grow to cover both sprites. A vulture without carrion
 * marks itself dead once its collision bounds leave the current room. Instances are built through
 * a factory delegate registered under the type name.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    [THFactory(typeof(THVulture))]
    class THVulture : THNPC
    {
        ContentManager mContent;
        /// <summary>
        /// Pixels per frame, because position advances by velocity times elapsedFrames.
        /// </summary>
        const float FLY_SPEED = 3.0f;
        /// <summary>
        /// Compared against the distance from mPosition to the centre of the hero's hurt bounds.
        /// </summary>
        const float VISION_RANGE = 96.0f;
        const float ACCELERATION = 0.1f;

        enum THVultureState
        {
            IDLE,
            FLY
        }

        enum VultureMovingDirs
        {
            Left = 1,
            Right = 3
        }

        /// <summary>
        /// Starts as IDLE, the enum's zero value; only EnterFly changes it, and nothing sets it
        /// back to IDLE.
        /// </summary>
        THVultureState mState;

        /// <summary>
        /// Unit vector fixed once, when the hero is spotted.
        /// </summary>
        Vector2 mFlyDir;
        bool mHasCarrion;
        /// <summary>
        /// Stays null unless the map object has the Carrion property; every use is guarded by a
        /// null check.
        /// </summary>
        THSprite mCarrionSprite;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THVulture", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return (THVulture)new THVulture(content, npcData, position, flipH, mapObject);
        }

        public THVulture(ContentManager content, THNPCData npcData, Vector2 position, bool flipH, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mContent = content;
            mHasCarrion = mapObject.GetPropertyAsBool("Carrion");

            if (flipH)
            {
                mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                mFacing = THFacingDirs.Left;
            }

            if (mHasCarrion == true)
            {
                mSprite.PlayAnimation("Feed", true);

                // Shares the vulture's sprite data and texture, so the "Carrion" animation comes
                // from the same sheet.
                mCarrionSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
                mCarrionSprite.PlayAnimation("Carrion", true);

                mCarrionSprite.SetFacing(mFacing);
                mCarrionSprite.SetPosition(position);
            }
            else
            {
                mSprite.PlayAnimation("Idle", true);
            }

            mSprite.SetPosition(position);
        }

        void EnterFly()
        {
            mSprite.PlayAnimation("Fly", true);
            mState = THVultureState.FLY;
        }

        public override RectangleF GetVisualBounds()
        {
            // While idle, only the base bounds are used, even when carrion exists.
            if (mState == THVultureState.FLY &&
                mCarrionSprite != null)
            {
                return RectangleF.Union(mSprite.GetVisualBounds(), mCarrionSprite.GetVisualBounds());
            }
            else
            {
                return base.GetVisualBounds();
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive == true &&
                mIsDying == false &&
                mPaused == false)
            {
                switch (mState)
                {
                    case THVultureState.IDLE:
                    {
                        GetWorldCollisionBounds();

                        THCharacter character = DalviLin.GetGameplay().GetHero();
                        Vector2 direction = Vector2.Zero;

                        if (character != null)
                        {
                            direction = character.GetWorldHurtBounds().mCenter - mPosition;

                            if (direction.Length() <= VISION_RANGE)
                            {
                                // Zeroed so that the flight accelerates from rest along mFlyDir.
                                mVelocity = Vector2.Zero;
                                // Normalising (1,1) gives about (0.707, 0.707); negating Y gives
                                // (0.707, -0.707), up and to the right.
                                mFlyDir = Vector2.One;
                                mFlyDir.Normalize();

                                mFlyDir.Y *= -1;

                                // If the hero is level with or to the right, X is negated to
                                // (-0.707, -0.707), so the vulture flies up-left, away from the
                                // hero, and faces the way it flies.
                                if (direction.X >= 0.0f)
                                {
                                    mFlyDir.X *= -1;
                                    mFacing = THFacingDirs.Left;
                                }
                                else
                                {
                                    mFacing = THFacingDirs.Right;
                                }

                                EnterFly();
                            }
                        }
                        break;
                    }

                    case THVultureState.FLY:
                    {
                        if (mCarrionSprite != null)
                        {
                            mCarrionSprite.Update(elapsedFrames);
                        }

                        // At 0.1 per frame the speed passes 3 after about 30 frames at
                        // elapsedFrames 1; velocity stays parallel to mFlyDir, so the clamp below
                        // keeps its direction.
                        mVelocity += mFlyDir * (ACCELERATION * elapsedFrames);

                        if (mVelocity.Length() > FLY_SPEED)
                        {
                            mVelocity = mFlyDir * FLY_SPEED;
                        }

                        mPosition += mVelocity * elapsedFrames;

                        // These are the current room's pixel bounds, not the vulture's.
                        RectangleF myBounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF();

                        if (myBounds.Intersects(mSprite.GetWorldCollisionBounds().CreateBoundingRect()))
                        {
                            // The flap sound plays only on the first update of a frame flagged
                            // FIRE, and only while still inside the room.
                            if (mSprite.IsNewFrame() == true &&
                                mSprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                            {
                                PlayAdditionalSound("Flap", mPosition, 1.0f);
                            }
                        }
                        else if (mCarrionSprite == null)
                        {
                            // Only a vulture without carrion removes itself; one with carrion
                            // stays alive off-screen, so its carrion sprite keeps being drawn.
                            mIsAlive = false;
                        }
                        break;
                    }
                }

                // The flip is reapplied from mFacing on every live update, which keeps the sprite
                // in line with facing set during IDLE.
                if (mFacing == THFacingDirs.Left)
                {
                    SetFacing(THFacingDirs.Left);
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    SetFacing(THFacingDirs.Right);
                    mSprite.SetFlip(SpriteEffects.None);
                }
            }
            // Runs even when dead, dying or paused.
            base.UpdateInternal(elapsedFrames);
        }         


        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // The base call draws the vulture itself; the carrion goes into its own batch
            // afterwards, and only while flying.
            base.Draw(spriteBatch, camera, effect);

            if (mState == THVultureState.FLY &&
                mCarrionSprite != null)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);

                // The carrion sprite is queued once for each pass of the effect's current
                // technique.
                foreach (EffectPass aPass in effect.CurrentTechnique.Passes)
                {
                    mCarrionSprite.Draw(spriteBatch);

                    aPass.Apply();
                }

                spriteBatch.End();
            }
        }
    }
}
