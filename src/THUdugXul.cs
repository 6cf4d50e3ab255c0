/*
 * Runs an enemy with a spine-animated body and four sprite-chain tendrils anchored to attachment
 * points on that body. Each active frame it looks for a target within vision range and line of
 * sight to trigger its aggro roar. It also plays idle roars on a random cooldown and cycles its
 * alpha through a fade-out, hidden and fade-in loop. After the base update the tendrils are swayed
 * sideways, given the body's alpha and used as melee hit areas. Draw renders the body and the
 * tendrils with separate effects.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace WelveRex
{
    [THFactory(typeof(THUdugXul))]
    internal class THUdugXul : THNPC
    {
        private const float VISION_RANGE = 192.0f;

        private enum THUdugXulState
        {
            IDLE,
            AGGRO
        }

        private enum THUdugXulVisibilityState
        {
            VISIBLE,
            INVISIBLE,
            TO_VISIBLE,
            TO_INVISIBLE
        }

        private THSpineSprite mSpineSprite;
        private THUdugXulState mState = THUdugXulState.IDLE;

        private THUdugXulVisibilityState mVisiblityState = THUdugXulVisibilityState.VISIBLE;
        private float mAlpha = 1.0f;

        private const float INVISIBLE_FRAMES = 60.0f;
        private const float VISIBLE_FRAMES = 120.0f;
        private const float TRANSITION_FRAMES = 120.0f;
        private const float VISIBLE_ALPHA = 0.7f;
        private const float INVISIBLE_ALPHA = 0.0f;
        /// <summary>
        /// Counts down the current visibility phase; each phase change resets it, so any overshoot
        /// below zero is dropped rather than carried.
        /// </summary>
        private float mVisibilityFrames = VISIBLE_FRAMES;
        private const int MIN_ROAR_TICKS = 120;
        private const int MAX_ROAR_TICKS = 600;
        /// <summary>
        /// Frames until the next idle roar, rerolled in [120, 600) each time; Random.Next excludes
        /// the upper bound.
        /// </summary>
        private float mRoarTicks = 0.0f;

        private const int NUM_TAIL_SEGS = 32;
        private const float TENDRIL_WAVE_RATE = 40.0f;
        private const float TENDRIL_AMPLITUDE = 8.0f;
        private float mTendrilTicks = 0.0f;

        private THSpriteChain[] mTendrils = new THSpriteChain[4];

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THUdugXul", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THUdugXul(content, npcData, mapObject, position);
        }

        public THUdugXul(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position) : base(content, npcData, position, mapObject)
        {
            mSpineSprite = (THSpineSprite)mSprite;
            mSpineSprite.SetPosition(position);
            mSpineSprite.PlayAnimation("Idle", true);
            mSpineSprite.SetLooping(true);
            mSpineSprite.SetBlendFrames(INVISIBLE_FRAMES);
            mSpineSprite.Update(0);

            THSprite tailSprite = new THSprite(content, "Content/Art/Sprites/Packed/UdugXul.xml");

            // setup the tendrils
            for (int t = 0; t < 4; t++)
            {
                Vector2 tendrilPos;
                float angle;
                // Attachments are named tendril1 to tendril4; each chain starts at its attachment
                // and is laid out along that attachment's angle.
                mSpineSprite.GetAttachmentPointAndAngle("tendril" + (t + 1), out tendrilPos, out angle);
                Vector2 direction = THUtil.GetVectorFromAngle(angle);

                mTendrils[t] = new THSpriteChain(tendrilPos, THSpriteChainType.UNIDIRECTIONAL, NUM_TAIL_SEGS);
                mTendrils[t].SetGravity(0.0f);
                mTendrils[t].SetInertialMultiplier(0);

                for (int a = 0; a < NUM_TAIL_SEGS; a++)
                {
                    // All 32 segments of all four tendrils share the sprite data and texture of
                    // the single UdugXul sheet loaded above.
                    THSprite seg = new THSprite(tailSprite.GetSpriteData(), tailSprite.GetTexture());
                    seg.PlayAnimation("TailSeg", true);
                    float yOffset = seg.GetVisualBounds().Height;
                    // Each segment gets an offset of its visual height along the tendril
                    // direction; the first gets half that.
                    if (a == 0)
                    {
                        yOffset *= 0.5f;
                    }

                    mTendrils[t].SetSprite(seg, direction * yOffset, a);
                }

                mTendrils[t].Straighten(direction, 1.0f);
            }

            mSpineSprite.SetCollisionFlags("CollisionBounds", THSpriteCollisionFlags.INVULNERABLE);

            // queue up our first roar
            mRoarTicks = mRandom.Next(MIN_ROAR_TICKS, MAX_ROAR_TICKS);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
        }

        public override RectangleF GetVisualBounds()
        {
            return mSprite.GetVisualBounds();
        }

        internal override bool HasHitBounds()
        {
            return true;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // don't do AI if we're hurt
                if (mDamageStunFrames <= 0)
                {
                    Vector2 headPos;
                    float headAngle;
                    mSpineSprite.GetBonePositionAndAngle("headbone", out headPos, out headAngle);

                    // see if we have line of sight to our target
                    bool lineOfSight = false;
                    THCharacter target = GetTargetEnemy();
                    Vector2 visionVector = Vector2.Zero;
                    Vector2 targetVector = Vector2.Zero;
                    float targetDistance = float.MaxValue;
                    THCollidable targetBounds = new THCollidable();

                    if (target != null)
                    {
                        // Distance runs from the head bone to the centre of the target's hurt
                        // bounds. Line of sight is only tested within 192 and counts when
                        // HasLineOfSight returns non-null.
                        targetBounds = target.GetWorldHurtBounds();
                        targetVector = targetBounds.mCenter - headPos;
                        targetDistance = targetVector.Length();

                        if (target != null && targetDistance < VISION_RANGE)
                        {
                            if (THAIComponent.HasLineOfSight(headPos, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), targetBounds) != null)
                            {
                                lineOfSight = true;
                            }
                        }
                    }

                    switch (mState)
                    {
                        case THUdugXulState.IDLE:
                            // switch to aggro if we have LOS
                            if (lineOfSight)
                            {
                                PlayAdditionalSound("Roar2", headPos);
                                mSpineSprite.SetLooping(true);
                                mState = THUdugXulState.AGGRO;
                            }
                            break;
                        case THUdugXulState.AGGRO:
                            break;
                    }

                    // deal with roar cooldown
                    mRoarTicks -= elapsedFrames;
                    // This cooldown runs in both states but halts during stun, because it sits
                    // inside the stun check.
                    if (mRoarTicks <= 0)
                    {
                        PlayAdditionalSound("Roar1", headPos, 0.5f);
                        mRoarTicks = mRandom.Next(MIN_ROAR_TICKS, MAX_ROAR_TICKS);
                    }
                }

                // deal with invisibility loop
                switch (mVisiblityState)
                {
                    // The loop keeps running while stunned and lasts 420 frames: 120 visible at
                    // 0.7 alpha, 120 fading out, 60 hidden and 120 fading in.
                    case THUdugXulVisibilityState.VISIBLE:
                        mAlpha = VISIBLE_ALPHA;
                        mVisibilityFrames -= elapsedFrames;
                        if (mVisibilityFrames <= 0)
                        {
                            mVisibilityFrames = VISIBLE_FRAMES;
                            // The reset uses VISIBLE_FRAMES while the fade divides by
                            // TRANSITION_FRAMES; both are 120, so the fade starts at exactly 1.
                            mVisiblityState = THUdugXulVisibilityState.TO_INVISIBLE;
                        }
                        break;
                    case THUdugXulVisibilityState.TO_INVISIBLE:
                        float percentTransition = mVisibilityFrames / TRANSITION_FRAMES;
                        // Remaining frames over 120 runs from 1 to 0, so SmoothStep takes alpha
                        // from 0.7 down to 0; at 60 frames left it gives 0.35.
                        mAlpha = MathHelper.SmoothStep(INVISIBLE_ALPHA, VISIBLE_ALPHA, percentTransition);

                        mVisibilityFrames -= elapsedFrames;
                        if (mVisibilityFrames <= 0)
                        {
                            mVisibilityFrames = INVISIBLE_FRAMES;
                            mVisiblityState = THUdugXulVisibilityState.INVISIBLE;
                        }
                        break;
                    case THUdugXulVisibilityState.INVISIBLE:
                        mAlpha = INVISIBLE_ALPHA;
                        mVisibilityFrames -= elapsedFrames;
                        if (mVisibilityFrames <= 0)
                        {
                            mVisibilityFrames = TRANSITION_FRAMES;
                            mVisiblityState = THUdugXulVisibilityState.TO_VISIBLE;
                        }
                        break;
                    case THUdugXulVisibilityState.TO_VISIBLE:
                        // The inverted ratio runs from 0 to 1, so alpha eases from 0 back up to
                        // 0.7.
                        percentTransition = 1.0f - (mVisibilityFrames / TRANSITION_FRAMES);
                        mAlpha = MathHelper.SmoothStep(INVISIBLE_ALPHA, VISIBLE_ALPHA, percentTransition);

                        mVisibilityFrames -= elapsedFrames;
                        if (mVisibilityFrames <= 0)
                        {
                            // This reset sets the length of the visible phase; TRANSITION_FRAMES
                            // and VISIBLE_FRAMES are both 120.
                            mVisibilityFrames = TRANSITION_FRAMES;
                            mVisiblityState = THUdugXulVisibilityState.VISIBLE;
                        }
                        break;
                }
                // Alpha only reaches the sprite while the creature is alive and unpaused.
                mSprite.SetAlpha(mAlpha);
            }

            base.UpdateInternal(elapsedFrames);

            if (!mIsAlive || mPaused)
            {
                return;
            }

            // The tendrils keep moving and dealing damage while the creature is stunned,
            // but stop while it is paused or dead.
            mTendrilTicks += elapsedFrames;

            for (int t = 0; t < 4; t++)
            {
                Vector2 tendrilPos;
                float angle;
                mSpineSprite.GetAttachmentPointAndAngle("tendril" + (t + 1), out tendrilPos, out angle);

                // do sinusoidal motion to fake the waviness
                float percentPointFourCycle = ((mTendrilTicks + (t * (0.25f * TENDRIL_WAVE_RATE))) % TENDRIL_WAVE_RATE) / TENDRIL_WAVE_RATE;
                float waveValue = (float)(Math.Sin(percentPointFourCycle * MathHelper.TwoPi));
                // The sway follows the left-hand normal of the attachment direction, so each chain
                // root slides sideways rather than in and out.
                Vector2 direction = THUtil.GetLeftHandNormal(THUtil.GetVectorFromAngle(angle));
                float offset = waveValue * TENDRIL_AMPLITUDE;

                tendrilPos += direction * offset;
                mTendrils[t].SetPosition(tendrilPos);
                mTendrils[t].Update(elapsedFrames);

                // Matching the body's alpha makes the tendrils fade with the invisibility loop.
                mTendrils[t].SetAlpha(mAlpha);

                // do damage with tendrils
                List<THCharacter> possibleEnemies = GetPossibleOpponents();
                // Each tendril is its own melee hit area using mMeleeWeapon, checked against the
                // opponent list every frame, including while stunned.
                ComputeMeleeDamage(mMeleeWeapon, mTendrils[t], mTendrils[t].GetWorldHitBounds(), possibleEnemies);
            }
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Dead or hidden creatures draw nothing. The effect passed in is replaced, first by
            // the spine effect for the body.
            if (mIsAlive && mSprite.GetVisible())
            {
                effect = DalviLin.mGame.GetSpineEffect();
                mSpineSprite.SetEffect(effect);

                BeginNPCDraw(effect);
                mSpineSprite.Draw(spriteBatch);
                EndNPCDraw();

                effect = DalviLin.GetGameplay().GetNPCEffect();
                BeginNPCDraw(effect);
                // Tendrils use the NPC effect in their own batch with non-premultiplied blending
                // and point sampling, and all four are drawn once for each pass of that effect's
                // current technique.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    for (int t = 0; t < 4; t++)
                    {
                        mTendrils[t].Draw(spriteBatch);
                    }

                }
                spriteBatch.End();
                EndNPCDraw();
            }
        }
    }
}
