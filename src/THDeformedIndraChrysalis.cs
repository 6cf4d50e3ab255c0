/*
 * Spawns a chrysalis NPC, but only while the save has not completed DeformedIndra; otherwise
 * Create returns null. All chrysalises share one static counter. Each one's BeginDeath plays a
 * roar and an explode animation and decrements that counter, and when it reaches zero the
 * DeformedIndra boss is created at that chrysalis's position and flip.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THDeformedIndraChrysalis))]
    class THDeformedIndraChrysalis : THNPC
    {
        private ContentManager mContent;
        private bool mFlipH;
        /// <summary>
        /// Shared by every instance; each constructor resets it to 2, so the boss appears on the
        /// second BeginDeath after the last chrysalis was built.
        /// </summary>
        private static int mCrysalisCount = 2;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("DeformedIndraChrysalis", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DeformedIndra") )
            {
                return new THDeformedIndraChrysalis(content, npcData, position, flipH);
            }

            return null;
        }

        public THDeformedIndraChrysalis(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position, null)
        {
            mCrysalisCount = 2;
            mContent = content;
            mSprite.PlayAnimation("DeformedIndraCrysalisIdle", true);
            mFlipH = flipH;
            mSprite.SetPosition(position);
            if (flipH)
            {
                mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
            }
        }


        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);
        }

        public override void BeginDeath()
        {
            GetAdditionalSound("Roar1").Play();
            // BeginDeath sets mIsDying itself and never calls the base version, and Die is empty.
            mIsDying = true;
            mSprite.PlayAnimation("DeformedIndraCrysalisExplode", true);
            mCrysalisCount -=1;
            if (mCrysalisCount == 0)
            {
                // The boss is created with the world layer's content manager, not the one this
                // chrysalis stored.
                THDeformedIndra boss = (THDeformedIndra)DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().mContent, null,
                        "DeformedIndra", mPosition, mFlipH, false);

                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(boss);
            }
        }

        public override void Die()
        {

        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            float elapsedMultiplier = elapsedFrames;

            if (mIsAlive && !mIsDying && !mPaused)
            {
            }

            base.UpdateInternal(elapsedMultiplier);
        }
    }
}
