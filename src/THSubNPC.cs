/*
 * NPC part that belongs to a parent NPC. Its speed factor follows the parent, and its death is
 * reported to the parent through OnSubNPCDied. Every hit by a known attacker reveals that attacker
 * to the parent's AI when the parent is a THAINPC. The normal Draw is empty, so the part is drawn
 * only through CustomDraw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THSubNPC))]
    internal class THSubNPC : THNPC
    {
        protected THNPC mParent;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSubNPC", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THSubNPC(content, npcData, position);
        }

        internal THSubNPC(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, (THMapObject)null)
        {
        }

        internal virtual void SetParent(THNPC parent)
        {
            // May stay null. GetSpeedFactor and TakeDamage check for that, but BeginDeath calls
            // the parent directly, so a parent must be set before this part dies.
            this.mParent = parent;
        }

        public override float GetSpeedFactor()
        {
            if (this.mParent != null)
                return this.mParent.GetSpeedFactor();
            return base.GetSpeedFactor();
        }

        public override void BeginDeath()
        {
            base.BeginDeath();
            this.mParent.OnSubNPCDied(this);
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult thDamageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
            // The parent takes damage when three things hold: the weapon's damage type mask
            // overlaps the given mask, this hit killed the part, and the parent is still alive.
            // The amount equals the hit points in this part's NPC data.
            if (((int)weapon.GetDamageTypeMask() & 50331648) != 0 && (thDamageResult & THDamageResult.DIED) != THDamageResult.NONE && this.mParent != null && !this.mParent.IsDyingOrDead())
                this.mParent.ApplyDamage(this.mNPCData.mHitPoints, attacker);
            if (attacker != null)
            {
                THAINPC thainpc = this.mParent as THAINPC;
                if (thainpc != null)
                    thainpc.GetAIComponent().RevealEnemy(attacker);
            }
            return thDamageResult;
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
        }

        public override void CustomDraw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (!this.mIsAlive)
                return;
            this.BeginNPCDraw(effect);
            // Immediate mode with non-premultiplied blending and wrapping point sampling. The
            // sprite is drawn once for each pass of the effect's current technique.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect, new Matrix?());
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                this.mSprite.Draw(spriteBatch);
                pass.Apply();
            }
            spriteBatch.End();
            this.EndNPCDraw();
        }
    }
}
