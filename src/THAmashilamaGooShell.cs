/*
 * Runs a goo shell NPC that sits paused at the origin until Spawn places it. Spawn records the
 * owning THAmashilama, plays the splat sound, starts the impact animation that leads into the
 * queued shell loop, and disables the given switch. When the shell dies, it reports itself and
 * that switch to the owner before the base death runs. Die reads the owner that Spawn set, so
 * Spawn has to come first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THAmashilamaGooShell))]
    class THAmashilamaGooShell : THNPC
    {
        THSwitch mSwitch;
        THAmashilama mAmashilama;

        new public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THAmashilamaGooShell", new THNPCCreationDelegate(THAmashilamaGooShell.Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THAmashilamaGooShell(content, npcData, position, mapObject);
        }

        public THAmashilamaGooShell(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mPosition = Vector2.Zero;
            mSprite.PlayAnimation("GooImpact");
            mSprite.QueueAnimation("GooShell");
            mSprite.SetPaused(true);
            mSprite.SetPosition(mPosition);
        }

        internal void Spawn(THSwitch theSwitch, Vector2 position, THAmashilama amashilama)
        {
            mAmashilama = amashilama;
            PlayAdditionalSound("Splat", position);
            mSprite.SetPaused(false);
            mPosition = position;
            mSprite.SetPosition(mPosition);
            mSwitch = theSwitch;
            mSwitch.SetEnabled(false);
        }

        public override void Die()
        {
            // This class never enables the switch again itself; the switch goes back to the owner
            // here, and this call comes before base.Die.
            mAmashilama.OnGooShellDestroyed(this, mSwitch);
            base.Die();
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }
    }
}
