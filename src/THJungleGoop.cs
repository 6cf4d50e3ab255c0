/*
 * Moves a goop enemy along the nearest path object in its room, vertex by vertex, looping back to
 * the start after the last vertex. On ordinary segments it crawls at SPEED. On a vertical segment
 * of 32 pixels or more it plays a stretch animation, grows a strand sprite by vertical scale until
 * it spans the gap, jumps to the far vertex, then shrinks and compresses before crawling on. Its
 * body is an eight-link sprite train that replaces mSprite, with the original sprite kept as the
 * head, so bounds and the death shatter go through the train. UpdateOrientation flips mSprite
 * vertically when the tile above is solid.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex {
    [THFactory(typeof(THJungleGoop))]
    class THJungleGoop : THNPC {
        private enum THGoopOrientation {
            FLOOR,
            CEILING
        }
        /// <summary>
        /// The NPC's original sprite, kept after mSprite is swapped for the train. The stretch,
        /// strand and compress animations and the scaling act on it alone.
        /// </summary>
        private THSprite mHeadSprite;
        private THMapObject mCurrentPathObject;
        /// <summary>
        /// Index of the vertex last reached. mNextVertexIndex is the vertex being moved toward, and
        /// it wraps to 0 after the last.
        /// </summary>
        private int mCurrentVertexIndex;
        private int mNextVertexIndex = 1;


        private const int NUM_BODY_SEGS = 8;

        private const float LARGE_GOOP_SIZE = 6f;
        private const float SMALL_GOOP_SIZE = 4f;

        /// <summary>
        /// Crawl speed in pixels per frame, also used as the snap distance for reaching a vertex.
        /// </summary>
        internal const float SPEED = 1f;
        /// <summary>
        /// Strand growth and shrink rate, in pixels per frame.
        /// </summary>
        private const float STRAND_PIXELS_FRAME = 3f;
        public float STRAND_PIXELS_PER_FRAME { get; private set; }

        private Vector2 mCurrentDirection;
        private THCharacter mTargetEnemy;

        private enum THGoopState {
            CRAWL,
            ANIM_STRETCH,
            STRAND_STRETCH,
            STRAND_COMPRESS,
            ANIM_COMPRESS
        }
        private THGoopState mState;

        /// <summary>
        /// Strand height when the stretch animation ends; shrinking stops at this height.
        /// </summary>
        private float mStartStrandHeight;
        /// <summary>
        /// Unscaled height of the Strand frame, used as the divisor that turns a wanted strand
        /// height into a Y scale.
        /// </summary>
        private float mSpriteStrandHeight;
        private float mCurrentStrandHeight;
        /// <summary>
        /// Vertical distance between the two vertices of the vertical segment.
        /// </summary>
        private float mMaxStrandHeight;

        private THSpriteTrain mSpriteTrain;

        public static void AddToFactory() {
            THNPCFactory.AddDelegate(nameof(THJungleGoop), Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV) {
            return new THJungleGoop(content, npcData, position);
        }

        public THJungleGoop(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null) {
            mSprite.PlayAnimation("LargeGoop", true);
            mCurrentDirection = Vector2.UnitX;
            mVelocity = Vector2.Zero;
            // Picks the nearest path object first, then that path's nearest vertex to the current
            // position, and snaps the goop onto that vertex.
            DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(position, out mCurrentPathObject, out mCurrentVertexIndex);
            int currentIndex;
            float currentIndexDistance;
            mCurrentPathObject.GetNearestVertex(mPosition, out currentIndex, out currentIndexDistance);
            mCurrentVertexIndex = currentIndex;
            mNextVertexIndex = (mCurrentVertexIndex + 1) % mCurrentPathObject.mVertices.Length; // handle looping
            SetPosition(mCurrentPathObject.mVertices[mCurrentVertexIndex]);
            mSpriteTrain = new THSpriteTrain(mPosition, NUM_BODY_SEGS);
            // Frame counts for the two segment sizes: ceil(6) = 6 for large and ceil(4) = 4 for
            // small.
            int numLargeFrames = (int)Math.Ceiling(LARGE_GOOP_SIZE);
            int numSmallFrames = (int)Math.Ceiling(SMALL_GOOP_SIZE);
            // The train takes over as mSprite, and the head becomes link 0.
            mHeadSprite = (THSprite)mSprite;
            mSprite = mSpriteTrain;
            mSpriteTrain.SetSprite(mHeadSprite, "LargeGoop", 0, numLargeFrames);
            // Links 1 to 3 use LargeGoop and links 4 to 7 use SmallGoop, because i < 4 picks
            // large. Each link shares the head's sprite data and texture, and its frame count is
            // set to half its index, so link 5 gets 2.5.
            for (int i = 1; i < NUM_BODY_SEGS; ++i) {
                THSprite sprite = new THSprite(mHeadSprite.GetSpriteData(), mHeadSprite.GetTexture());
                if (i < (NUM_BODY_SEGS / 2)) {
                    mSpriteTrain.SetSprite(sprite, "LargeGoop", i, numLargeFrames);
                } else {
                    mSpriteTrain.SetSprite(sprite, "SmallGoop", i, numSmallFrames);
                }
                sprite.SetFrameCount(i * 0.5f);
            }
            UpdateOrientation();
        }

        /// <summary>
        /// Tiles are 16 pixels, so a goop at (40, 70) is in tile (2, 4) and checks tile (2, 3). A
        /// tile above that is not passable gets the train drawn flipped vertically.
        /// </summary>
        private void UpdateOrientation() {
            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            Vector2 position = mPosition / 16f;
            int indexX = (int)position.X;
            int indexY = (int)position.Y;
            if (!tileMapGroup.GetPassable(indexX, indexY - 1)) {
                mSprite.SetFlip(SpriteEffects.FlipVertically);
            } else {
                mSprite.SetFlip(SpriteEffects.None);
            }
        }

        public override RectangleF GetVisualBounds() {
            return mSprite.GetVisualBounds();
        }

        /// <summary>
        /// Shatters the sprite of every link, head included, with the NPC's death-shatter data.
        /// </summary>
        internal override void DoDeathShatter() {
            Effect effect = DalviLin.GetGameplay().GetNPCEffect();
            THSpriteShatterData dat = DalviLin.GetGameplay().GetEffectsManager().GetSpriteShatterData(mNPCData.mDeathShatter);
            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            for (int i = 0; i < NUM_BODY_SEGS; ++i) {
                THSprite sprite = (THSprite)mSpriteTrain.GetLink(i).mSprite;
                THSpriteShatter.DoSpriteShatter(particleManager, dat, sprite, effect, mNPCData.mDoDamageGlow);
            }
        }

        /// <summary>
        /// Path movement is frozen while dying or during damage stun, but the base update still
        /// runs.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames) {
            if (mIsAlive && !mPaused && !mIsDying && mDamageStunFrames == 0f) {
                // The target vertex and distance are read before the switch, and the stretch state
                // uses this vertex for the strand length.
                Vector2 nextVertex = mCurrentPathObject.mVertices[mNextVertexIndex];
                Vector2 displacement = nextVertex - mPosition;
                float distance = displacement.Length();
                switch (mState) {
                    case THGoopState.CRAWL: {
                            // Within SPEED pixels of the vertex, the goop snaps to it and
                            // advances. The distance check below avoids dividing by zero when two
                            // consecutive vertices coincide.
                            if (distance <= SPEED) { // hit a spot
                                mPosition = nextVertex;
                                mCurrentVertexIndex = mNextVertexIndex;
                                mNextVertexIndex = (mCurrentVertexIndex + 1) % mCurrentPathObject.mVertices.Length; // handle looping
                                Vector2 currentVertex = mCurrentPathObject.mVertices[mCurrentVertexIndex];
                                nextVertex = mCurrentPathObject.mVertices[mNextVertexIndex];
                                displacement = nextVertex - mPosition;
                                distance = displacement.Length();
                                if (distance > 0f) {
                                    mCurrentDirection = displacement / distance;
                                }
                                // A segment is a drop or climb when both vertices share X and
                                // differ by at least 32 pixels in Y. Direction is zeroed so the
                                // goop holds still while the stretch animation plays.
                                if (THUtil.IsEqualFloat(currentVertex.X, nextVertex.X) && Math.Abs(nextVertex.Y - currentVertex.Y) >= 32f) { // time to stretch
                                    mHeadSprite.PlayAnimation("Stretch", true);
                                    mState = THGoopState.ANIM_STRETCH;
                                    mCurrentDirection = Vector2.Zero;
                                }
                            } else { // still on the way
                                // Here the distance exceeds SPEED, so it is never zero.
                                mCurrentDirection = displacement / distance;
                            }
                            mVelocity = mCurrentDirection * SPEED;
                            mPosition += mVelocity * elapsedFrames;
                            break;
                        }
                    case THGoopState.ANIM_STRETCH: {
                            if (mHeadSprite.IsFinished()) {
                                // The strand starts at the sprite's current visual height plus
                                // STRAND_PIXELS_PER_FRAME times elapsed frames. It must grow to
                                // the full vertical gap between the two vertices.
                                mStartStrandHeight = mSprite.GetVisualBounds().Height + STRAND_PIXELS_PER_FRAME * elapsedFrames;
                                mCurrentStrandHeight = mStartStrandHeight;
                                Vector2 currentVertex = mCurrentPathObject.mVertices[mCurrentVertexIndex];
                                mMaxStrandHeight = Math.Abs(currentVertex.Y - nextVertex.Y);
                                mHeadSprite.PlayAnimation("Strand", true);
                                mSpriteStrandHeight = mSprite.GetVisualBounds().Height;
                                // Turns pixel height into scale: a 48-pixel strand over a 16-pixel
                                // Strand frame gives a Y scale of 3.
                                float yScale = mCurrentStrandHeight / mSpriteStrandHeight;
                                mHeadSprite.SetScale(new Vector2(1f, yScale));
                                mState = THGoopState.STRAND_STRETCH;
                            }
                            break;
                        }
                    case THGoopState.STRAND_STRETCH: {
                            // Grows 3 pixels per frame, so a 64-pixel gap from a 16-pixel start
                            // takes 16 frames.
                            mCurrentStrandHeight += elapsedFrames * STRAND_PIXELS_FRAME;
                            if (mCurrentStrandHeight >= mMaxStrandHeight) {
                                // Once the strand spans the gap, the goop jumps to the far vertex,
                                // advances its indices and checks again whether it now hangs from
                                // a ceiling.
                                mCurrentVertexIndex = mNextVertexIndex;
                                mNextVertexIndex = (mCurrentVertexIndex + 1) % mCurrentPathObject.mVertices.Length; // handle looping
                                mPosition = mCurrentPathObject.mVertices[mCurrentVertexIndex];
                                UpdateOrientation();
                                mState = THGoopState.STRAND_COMPRESS;
                            } else {
                                float yScale = mCurrentStrandHeight / mSpriteStrandHeight;
                                mHeadSprite.SetScale(new Vector2(1f, yScale));
                            }
                            break;
                        }
                    case THGoopState.STRAND_COMPRESS: {
                            // Shrinks at the same rate back to the start height, then resets the
                            // scale and plays the compress animation.
                            mCurrentStrandHeight -= elapsedFrames * STRAND_PIXELS_FRAME;
                            if (mCurrentStrandHeight <= mStartStrandHeight) {
                                mHeadSprite.SetScale(Vector2.One);
                                mHeadSprite.PlayAnimation("Compress", true);
                                mState = THGoopState.ANIM_COMPRESS;
                            } else {
                                float yScale = mCurrentStrandHeight / mSpriteStrandHeight;
                                mHeadSprite.SetScale(new Vector2(1f, yScale));
                            }
                            break;
                        }
                    case THGoopState.ANIM_COMPRESS: {
                            // After compressing, the goop crawls on from the new vertex.
                            if (mHeadSprite.IsFinished()) {
                                mHeadSprite.PlayAnimation("LargeGoop", true);
                                mState = THGoopState.CRAWL;
                            }
                            break;
                        }
                }
                mSprite.SetPosition(mPosition);
                // The target is refreshed each frame and kept only while it is alive.
                mTargetEnemy = null;
                THCharacter candidate = GetTargetEnemy();
                if (candidate != null && candidate.IsAlive()) {
                    mTargetEnemy = candidate;
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect) {
            base.Draw(spriteBatch, camera, effect);
        }
    }
}
