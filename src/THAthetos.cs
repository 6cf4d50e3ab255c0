/*
 * Spawns a passive NPC, registered under the key "Athetos", whose idle animation depends on a flag
 * in the current save. When it dies it records a speedrun checkpoint named after its NPC data. Its
 * update adds no behaviour of its own and passes the elapsed frames straight to the base class.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
     [THFactory(typeof(THAthetos))]
    class THAthetos : THNPC
    {
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("Athetos", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THAthetos(content, npcData, position);
        }

        public THAthetos(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            // The save flag only picks which idle animation plays; the rest of construction is the
            // same either way.
            if (DalviLin.mGame.GetCurrentSave().mJustinBailey)
                mSprite.PlayAnimation("AthetosIdleLeotard", true);
            else
                mSprite.PlayAnimation("AthetosIdle", true);
            mPosition = position;
            mSprite.SetPosition(position);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            float elapsedMultiplier = elapsedFrames;

            if (mIsAlive && !mPaused)
            {
            }

            base.UpdateInternal(elapsedMultiplier);
        }

        public override void BeginDeath()
        {
            base.BeginDeath();
        }

        public override void Die()
        {
            base.Die();
            // The checkpoint is added after base.Die() has run, keyed by the name in the NPC data.
            DalviLin.mGame.GetCurrentSave().AddSpeedrunCheckpoint(mNPCData.mName);
       
        }
    }
}
