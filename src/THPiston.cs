/*
 * Animates a piston locked to the beat, drawn only in the background pass. It stays paused until
 * the current save records FilterRepaired, and Enable resumes it. Each piston takes a sequence
 * number from a shared static counter, and only even-numbered pistons play the down and up sounds
 * on key frames 1 and 5.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    class THPiston : THNPC {
        /// <summary>
        /// Counts pistons constructed so far; being static, the numbering is shared by every
        /// instance.
        /// </summary>
        protected static int mNumPistons;
        private THSoundEffect mPistonUpSound;
        private THSoundEffect mPistonDownSound;
        private int mPistonNum;

        public THPiston(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null) {
            this.mSprite.PlayAnimation("Piston", true);
            this.mSprite.SetLockToBeat(true);
            this.mSprite.SetTimeStretch(2f);
            this.mPosition = position;
            this.mSprite.SetPosition(position);
            this.mPistonNum = THPiston.mNumPistons;
            THPiston.mNumPistons++;
            this.mPistonUpSound = this.GetAdditionalSound("PistonUp");
            this.mPistonDownSound = this.GetAdditionalSound("PistonDown");
            if (!this.FilterRepaired()) {
                this.mSprite.SetPaused(true);
            }
        }

        public bool FilterRepaired() {
            return DalviLin.mGame.GetCurrentSave().IsCompleted("FilterRepaired");
        }

        internal void Enable() {
            this.mSprite.SetPaused(false);
        }

        /// <summary>
        /// Left empty so nothing is drawn in the normal pass; DrawBG draws the piston with the base
        /// implementation instead.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect) {
        }

        public override void DrawBG(SpriteBatch spriteBatch, THCamera camera, Effect effect) {
            base.Draw(spriteBatch, camera, effect);
        }

        protected override void UpdateInternal(float elapsedFrames) {
            base.UpdateInternal(elapsedFrames);
            // A sound fires only for even piston numbers, and only on the update where the key
            // frame index changes, so a key frame held over several updates plays once.
            if ((this.mPistonNum & 1) == 0 && this.mSprite.GetPreviousFrameIndex() != this.mSprite.GetKeyFrameIndex()) {
                if (this.mSprite.GetKeyFrameIndex() == 1) {
                    // A random value from 0 to 1 is mapped to -0.5 to 0, so consecutive hits get
                    // slightly different values.
                    this.mPistonDownSound.Play((float)DalviLin.mGame.GetDateTimeRandom().NextDouble() * 0.5f - 0.5f);
                    return;
                }
                if (this.mSprite.GetKeyFrameIndex() == 5) {
                    this.mPistonUpSound.Play((float)DalviLin.mGame.GetDateTimeRandom().NextDouble() * 0.5f - 0.5f);
                }
            }
        }
    }
}
