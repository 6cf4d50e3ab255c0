/*
 * Implements a floating enemy that drifts toward +Y under a small gravity and periodically strokes
 * toward -Y, with a random horizontal drift. It stays loosely within 128 units of where it was
 * placed. Every 45 frames an unstunned seamk may stroke, and it also strokes on a Bottom contact
 * or when it drifts too far past its start. Mounted heroes are folded into its collision bounds.
 * An ADDRESS glitch gives it the tile set texture and makes it an invulnerable solid surface.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    [THFactory(typeof(THSeamk))]
    class THSeamk : THNPC {
        #region Type Declarations

        enum THSeamkMovinDir
        {
            STRAIGHT,
            LEFT,
            RIGHT,
        }

        #endregion

        private THSeamkMovinDir mMovingDir = THSeamkMovinDir.STRAIGHT;

        private const float STROKE_SPEED = 1f;

        private const float MAX_Y_VEL = 1f;

        private const float MIN_Y_VEL = -1f;

        private const float HORIZONTAL_SPEED = 0.25f;

        private const float GRAVITY = 0.0075f;

        private const int STROKE_FRAME = 2;

        private const float BOUNDS_EXTENTS = 128f;

        private const float STROKE_CHANCE = 0.5f;

        private const float DIRECTION_CHANGE_INTERVAL = 45f;

        /// <summary>
        /// Starts at 0, so the first unstunned update already rolls for a stroke.
        /// </summary>
        private float mDirChangeFrames;

        /// <summary>
        /// Anchor for the 128-unit leash checks in UpdateInternal.
        /// </summary>
        private Vector2 mStartingPosition;

        public static void AddToFactory() {
            THNPCFactory.AddDelegate("Seamk", new THNPCCreationDelegate(THSeamk.Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV) {
            return new THSeamk(content, npcData, position);
        }

        public THSeamk(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null) {
            this.mSprite.PlayAnimation("SeamkIdle", true);
            this.mPosition = position;
            this.mStartingPosition = position;
            this.mSprite.SetPosition(this.mPosition);
            this.mVelocity = Vector2.Zero;
            this.mMovingDir = THSeamkMovinDir.STRAIGHT;
            this.mFacing = THFacingDirs.Right;
        }

        internal void Stroke() {
            this.mSprite.PlayAnimation("SeamkIdle", true);
            this.mSprite.RestartAnimation();
            // Each stroke sets the vertical speed to the full MIN_Y_VEL of -1.
            this.mVelocity.Y = -1f;
            // The drawn value is cast straight to the enum, whose order STRAIGHT, LEFT, RIGHT maps
            // to 0, 1, 2.
            this.mMovingDir = (THSeamkMovinDir)this.mRandom.Next(0, 3);
            switch (this.mMovingDir) {
                case THSeamkMovinDir.LEFT:
                    this.mVelocity.X = -0.25f;
                    break;
                case THSeamkMovinDir.RIGHT:
                    this.mVelocity.X = 0.25f;
                    break;
                case THSeamkMovinDir.STRAIGHT:
                    this.mVelocity.X = 0f;
                    break;
            }
        }

        public override void Glitch(THGlitchType glitchType) {
            base.Glitch(glitchType);
            if (glitchType == THGlitchType.ADDRESS) {
                // Cast to THSprite to reach SetTexture.
                THSprite tHSprite = (THSprite)this.mSprite;
                Texture2D tileSetTexture = DalviLin.GetGameplay().GetTileSetTexture();
                tHSprite.SetTexture(tileSetTexture);
                this.mSprite.SetSpriteCollisionFlags(THSpriteCollisionFlags.INVULNERABLE | THSpriteCollisionFlags.SOLID_SURFACE);
            }
        }

        protected override void UpdateInternal(float elapsedFrames) {
            if (this.mIsAlive && !this.mPaused) {
                // Gravity is applied, then clamped: from a stroke at -1, Y velocity reaches +1
                // after about 267 frames (2 / 0.0075) with elapsedFrames 1.
                this.mVelocity.Y += 0.0075f * elapsedFrames;
                this.mVelocity.Y = MathHelper.Clamp(this.mVelocity.Y, -1f, 1f);
                if (this.mDamageStunFrames == 0f) {
                    this.mDirChangeFrames -= elapsedFrames;
                    if (this.mDirChangeFrames <= 0f) {
                        // A stroke is allowed only while the seamk is less than 128 units toward
                        // -Y from its start, so it cannot keep climbing. The timer resets every 45
                        // frames either way.
                        if (this.mRandom.NextDouble() < 0.5 && this.mPosition.Y > this.mStartingPosition.Y - 128f) {
                            this.Stroke();
                        }
                        this.mDirChangeFrames = 45f;
                    }
                }
                THCollidable tHCollidable = this.GetLocalCollisionBounds();
                THCollisionResults tHCollisionResults;
                // Each mounted hero's world bounds are shifted into local space by subtracting
                // this position, then unioned with the seamk's own bounds. The room collision
                // therefore tests the seamk and its riders as one rectangle.
                if (this.mMountedHeroes != null && this.mMountedHeroes.Count >= 1) {
                    RectangleF rectangleF = this.mMountedHeroes[0].GetWorldCollisionBounds().CreateBoundingRect();
                    rectangleF.Location -= this.mPosition;
					RectangleF rectangleF2 = tHCollidable.CreateBoundingRect();
					rectangleF2 = RectangleF.Union(rectangleF, rectangleF2);
                    for (int i = 1; i < this.mMountedHeroes.Count; i++) {
                        rectangleF = this.mMountedHeroes[i].GetWorldCollisionBounds().CreateBoundingRect();
                        rectangleF.Location -= this.mPosition;
                        rectangleF2 = RectangleF.Union(rectangleF, rectangleF2);
                    }
                    tHCollidable.InitFromRectangle(rectangleF2);
                }
                bool flag = THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), this.mPosition, tHCollidable, this.mVelocity, elapsedFrames, false, out tHCollisionResults);
                this.mPosition = tHCollisionResults.mNewPosition;
                this.mVelocity = tHCollisionResults.mNewVelocity;
                if (flag) {
                    // Side contacts swap LEFT and RIGHT; STRAIGHT keeps its zero X velocity.
                    if ((tHCollisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != THCollisionDirs.None) {
                        if (this.mMovingDir == THSeamkMovinDir.LEFT) {
                            this.mMovingDir = THSeamkMovinDir.RIGHT;
                            this.mVelocity.X = 0.25f;
                        } else if (this.mMovingDir == THSeamkMovinDir.RIGHT) {
                            this.mMovingDir = THSeamkMovinDir.LEFT;
                            this.mVelocity.X = -0.25f;
                        }
                        if (this.IsGlitched(THGlitchType.ADDRESS)) {
                            this.mVelocity.Y = 0f;
                        }
                    }
                    // A Top contact stops vertical movement. A Bottom contact triggers an
                    // immediate stroke with a fresh 45-frame timer.
                    if ((tHCollisionResults.mCollisionDirs & THCollisionDirs.Top) != THCollisionDirs.None) {
                        this.mVelocity.Y = 0f;
                    } else if ((tHCollisionResults.mCollisionDirs & THCollisionDirs.Bottom) != THCollisionDirs.None) {
                        this.Stroke();
                        this.mDirChangeFrames = 45f;
                    }
                } else {
                    // Without a collision the leash applies. Drifting more than 128 units toward
                    // +Y past the start forces a stroke. Drifting more than 128 units to either
                    // side turns it back toward the start at HORIZONTAL_SPEED.
                    if (this.mPosition.Y > this.mStartingPosition.Y + 128f) {
                        this.Stroke();
                        this.mDirChangeFrames = 45f;
                    }
                    if (this.mPosition.X < this.mStartingPosition.X - 128f) {
                        this.mMovingDir = THSeamkMovinDir.RIGHT;
                        this.mVelocity.X = 0.25f;
                    } else if (this.mPosition.X > this.mStartingPosition.X + 128f) {
                        this.mMovingDir = THSeamkMovinDir.LEFT;
                        this.mVelocity.X = -0.25f;
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
