/*
 * A ghost figure that appears only when told to, fading in and out over about sixty frames through
 * FadeIn and FadeOut. Every update it moves alpha toward the fade target, faces the hero, picks
 * the next idle animation and bobs the sprite on a triangle wave around a fixed position. It is
 * drawn in the pre-foreground pass, not the normal one.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THApocalypseGhost))]
    class THApocalypseGhost : THNPC
    {
        private enum THApocalypseGhostState
        {
            IDLE,
            FADE_IN,
            FADE_OUT
        }

        /// <summary>
        /// Declared for the ghost's look but not read here; the sprite's opacity comes from mAlpha.
        /// </summary>
        const float GHOST_ALPHA = 0.75f;
        /// <summary>
        /// When an idle animation ends, Idle2 is picked with this probability if the map object
        /// names it; otherwise Idle1 plays again.
        /// </summary>
        const float IDLE2_CHANCE = 0.25f;

        const float BEAT_PER_WAVE = 2.0f;
        const float WAVE_PER_BEAT = 0.5f;
        const float WAVE_AMPLITUDE = 3.0f;

        /// <summary>
        /// Frames for a full fade. At one elapsed frame per update, alpha moves by 1/60 per update,
        /// so a fade from 0 to 1 takes 60 updates.
        /// </summary>
        const float FADE_FRAMES = 60.0f;

        string mIdle1;
        string mIdle2;

        THApocalypseGhostState mState;

        float mElapsedFrames;

        /// <summary>
        /// Current opacity, 0 to 1, pushed to the sprite every update. It starts at 0, matching the
        /// hidden sprite set in the constructor.
        /// </summary>
        float mAlpha;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THApocalypseGhost", Create);
        }

        public static THNPC Create(ContentManager content,
                                         THMapObject mapObject,
                                         THNPCData npcData,
                                         Vector2 position,
                                         bool flipH,
                                         bool flipV)
        {
            return new THApocalypseGhost(content, npcData, mapObject, position, flipH);
        }

        public THApocalypseGhost(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position, bool flipH)
            : base(content, npcData, position, mapObject)
        {
            mIdle1 = mMapObject.GetProperty("Idle1");
            mIdle2 = mMapObject.GetProperty("Idle2");

            mSprite.PlayAnimation(mIdle1, true);

            if (flipH)
            {
                mFacing = THFacingDirs.Left;
                mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }

            // The ghost begins hidden and fully transparent; it only shows after FadeIn.
            mSprite.SetAlpha(0.0f);
            mVisible = false;
        }

        internal override Vector2 GetMouthPosition()
        {
            Vector2 pos = mPosition;
            pos.Y -= 24.0f;
            return pos;
        }

        internal void FadeIn()
        {
            // The ghost is made visible at once and the alpha rises from its current value, so a
            // fade-in that interrupts a fade-out continues from the partial alpha.
            mVisible = true;
            mState = THApocalypseGhostState.FADE_IN;
        }

        internal void FadeOut()
        {
            mState = THApocalypseGhostState.FADE_OUT;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            THHero hero = DalviLin.GetGameplay().GetHero();

            switch (mState)
            {
                case THApocalypseGhostState.FADE_IN:
                    // Example: with elapsedFrames 1.5, alpha rises by 0.025 per update and is
                    // clamped at 1.0 before the state returns to IDLE.
                    mAlpha += elapsedFrames / FADE_FRAMES;
                    if (mAlpha >= 1.0f)
                    {
                        mAlpha = 1.0f;
                        mState = THApocalypseGhostState.IDLE;
                    }
                    break;

                case THApocalypseGhostState.FADE_OUT:
                    mAlpha -= elapsedFrames / FADE_FRAMES;
                    if (mAlpha <= 0.0f)
                    {
                        // Visibility is dropped only once alpha reaches zero, so the whole
                        // fade-out is drawn.
                        mVisible = false;
                        mAlpha = 0.0f;
                        mState = THApocalypseGhostState.IDLE;
                    }
                    break;

                case THApocalypseGhostState.IDLE:
                    break;
            }

            if (hero != null)
            {
                Vector2 heroPos = hero.GetPosition();
                float distToHero = (heroPos - mPosition).Length();

                // The ghost turns toward the hero at any distance, and a hero exactly level in X
                // counts as on the left.
                if (heroPos.X <= mPosition.X)
                {
                    SetFacing(THFacingDirs.Left);
                }
                else
                {
                    SetFacing(THFacingDirs.Right);
                }
            }

            if (mSprite.IsFinished())
            {
                if (!string.IsNullOrEmpty(mIdle2) && mRandom.NextFloat() < IDLE2_CHANCE)
                {
                    mSprite.PlayAnimation(mIdle2, true);
                }
                else
                {
                    mSprite.PlayAnimation(mIdle1, true);
                }
            }

            mElapsedFrames += elapsedFrames;

            mSprite.SetAlpha(mAlpha);
            mSprite.SetFacing(mFacing);

            base.UpdateInternal(elapsedFrames);

            // The oscillation offset goes onto the sprite alone. mPosition never changes, so the
            // bob stays centred and does not drift over time.
            Vector2 oscillate = ComputeTriangleWaveMotion(mElapsedFrames, 0.0f, 0.0f, WAVE_PER_BEAT, 0.0f, WAVE_AMPLITUDE);
            Vector2 newPos = mPosition + oscillate;
            mSprite.SetPosition(newPos);
        }

        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, THCamera camera, Microsoft.Xna.Framework.Graphics.Effect effect)
        {
            // Do Nothing; Background layer.
        }

        /// <summary>
        /// Drawing happens here instead of in Draw, so the ghost sits behind the foreground layer.
        /// It is skipped while hidden.
        /// </summary>
        public override void DrawPreFG(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, THCamera camera, Microsoft.Xna.Framework.Graphics.Effect effect)
        {
            if (mVisible)
            {
                base.Draw(spriteBatch, camera, effect);
            }
        }
    }
}
