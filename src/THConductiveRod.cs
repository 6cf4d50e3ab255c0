/*
 * Spins a rod of three copies of one sprite around a fixed pivot 8 units above the spawn point,
 * making one full turn every 120 frames. UpdatePosition places the sprites in a line at 16, 32 and
 * 48 units out from the pivot. It also gathers each sprite's hit bounds as one child of a MULTI
 * collidable and merges their visual bounds, so hits and culling cover the whole rod. Spinning
 * pauses while dead, paused or damage-stunned, but the extra sprites keep animating.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THConductiveRod))]
    class THConductiveRod : THNPC
    {
        #region Private Members

        private const float FRAMES_PER_REVOLUTION = 120.0f;
        /// <summary>
        /// 120 / (2 * pi), about 19.1 frames per radian, so 120 frames add exactly one full turn.
        /// </summary>
        private const float FRAMES_PER_RADIAN = FRAMES_PER_REVOLUTION / ((float)(Math.PI) * 2.0f);

        private const int NUM_SPRITES = 3;
        /// <summary>
        /// Slot 0 is the NPC's own mSprite; slots 1 and 2 are extra copies.
        /// </summary>
        private THSprite[] mSprites = new THSprite[NUM_SPRITES];

        private bool mFlipH = false;
        private float mAngle = 0;

        private Vector2 mPivot;

        private THCollidable mWorldHitBounds = default;
        private RectangleF mVisualBounds;

        #endregion
        #region Static Methods

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THConductiveRod", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THConductiveRod(content, npcData, position, flipH);
        }

        #endregion
        #region Public Methods

        public THConductiveRod(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position)
        {
            mPivot = position;
            mPivot.Y -= 8;
            mSprite.PlayAnimation("Idle", true);
            mSprites[0] = (THSprite)mSprite;
            for (int i = 1; i < NUM_SPRITES; ++i)
            {
                THSprite sprite = new THSprite(((THSprite)mSprite).GetSpriteData(), ((THSprite)mSprite).GetTexture());
                sprite.PlayAnimation("Idle", true);
                mSprites[i] = sprite;
            }

            // One child collision slot per sprite, filled by UpdatePosition.
            mWorldHitBounds = new THCollidable(THCollidableType.MULTI, NUM_SPRITES);

            if (flipH)
            {
                mFlipH = true;
            }

            // A zero-frame update sets the first layout and bounds without turning.
            UpdatePosition(0);
        }

        private void UpdatePosition(float elapsedFrames)
        {
            // The angle grows without wrapping.
            mAngle += elapsedFrames / FRAMES_PER_RADIAN;

            mVisualBounds = base.GetVisualBounds();

            Vector2 vector = THUtil.GetVectorFromAngle(mAngle);
            if (mFlipH)
            {
                // Flipping negates the arm, which starts it half a turn ahead; it still turns the
                // same way.
                vector = -vector;
            }
            // mPosition is the first sprite's spot, 16 units out from the pivot.
            mPosition = mPivot + vector * 16.0f;

            Vector2 offset = mPosition;
            for (int i = 0; i < NUM_SPRITES; ++i)
            {
                mSprites[i].SetPosition(offset);
                mWorldHitBounds.SetChildCollision(i, mSprites[i].GetWorldHitBounds());

                // Visual bounds start from the base bounds and grow to cover every sprite.
                mVisualBounds = RectangleF.Union(mVisualBounds, mSprites[i].GetVisualBounds());

                offset += vector * 16.0f;
            }
        }

        internal override THCollidable GetWorldHitBounds()
        {
            return mWorldHitBounds;
        }

        public override RectangleF GetVisualBounds()
        {
            return mVisualBounds;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive
                && !mPaused
                && mDamageStunFrames == 0)
            {
                UpdatePosition(elapsedFrames);
            }

            // Starts at 1 because slot 0 is the same object as mSprite.
            for (int i = 1; i < NUM_SPRITES; ++i)
            {
                mSprites[i].Update(elapsedFrames);
            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsAlive)
            {
                if (mSprite != null
                    && mSprite.GetVisible())
                {
                    // Drawing needs both alive and a visible main sprite, and the whole rod is
                    // drawn between BeginNPCDraw and EndNPCDraw.
                    BeginNPCDraw(effect);

                    spriteBatch.Begin(
                        SpriteSortMode.Deferred,
                        BlendState.NonPremultiplied,
                        SamplerState.PointWrap,
                        DepthStencilState.None,
                        RasterizerState.CullNone,
                        effect);

                    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        for (int i = 0; i < NUM_SPRITES; ++i)
                        {
                            mSprites[i].Draw(spriteBatch);
                        }

                        pass.Apply();
                    }

                    spriteBatch.End();

                    EndNPCDraw();
                }
            }
        }

        #endregion

    }
}
