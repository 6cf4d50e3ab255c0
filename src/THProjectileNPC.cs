/*
 * Wraps a projectile as an NPC. It takes the projectile's sprite, copies the projectile's position
 * before each base update, and on death detonates the projectile unless it is already destroyed.
 * SetProjectile must be called before the first update or death, since both use mProjectile.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THProjectileNPC))]
    internal class THProjectileNPC : THNPC
    {
        private THProjectile mProjectile;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THProjectileNPC", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THProjectileNPC(content, npcData, position);
        }

        public THProjectileNPC(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, (THMapObject)null)
        {
        }

        internal void SetProjectile(THProjectile projectile)
        {
            this.mProjectile = projectile;
            this.mSprite = projectile.GetSprite();
        }

        public override void Die()
        {
            // Detonates at the projectile's own position, with no damage result and no attacker,
            // before the base death runs.
            if (!this.mProjectile.IsDestroyed())
                this.mProjectile.Detonate(this.mProjectile.GetPosition(), THDamageResult.NONE, (THCharacter)null);
            base.Die();
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            this.mPosition = this.mProjectile.GetPosition();
            base.UpdateInternal(elapsedFrames);
        }
    }
}
