/*
 * Defines a gun whose projectile, on detonating against a character, spawns an NPC named by the
 * gun and adds it to the current room. The gun registers under the weapon name "CabezonProj" and
 * holds the NPC name given through SetGooNPCName.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THGooGunProjectile : THProjectile
    {
        public THGooGunProjectile(THWeapon weapon)
            : base(weapon)
        {
        }

        public override void Detonate(Vector2 position, THDamageResult damageResult, THCharacter damagedCharacter)
        {
            // Base detonation runs first; spawning happens only when the detonation damaged a
            // character.
            base.Detonate(position, damageResult, damagedCharacter);

            if (damagedCharacter != null)
            {
                string npcName = ((THGooGun)mWeapon).GetGooNPCName();
                // The NPC appears at the projectile's own mPosition rather than the position
                // argument.
                THNPC npc = DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetContent(), null, npcName, mPosition, false, false);
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(npc);
            }
        }
    }
    
    [THFactory(typeof(THGooGun))]
    class THGooGun : THWeapon
    {
        /// <summary>
        /// Name of the NPC to spawn; null until SetGooNPCName is called.
        /// </summary>
        string mGooNPCName;

        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("CabezonProj", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THGooGun(content, weaponData, spriteData, texture);
        }

        public THGooGun(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
        }

        internal void SetGooNPCName(string npcName)
        {
            mGooNPCName = npcName;
        }

        internal string GetGooNPCName()
        {
            return mGooNPCName;
        }

        public override THProjectile CreateProjectile()
        {
            // Makes this gun fire projectiles that spawn the goo NPC on hit.
            return new THGooGunProjectile(this);
        }
    }
}
