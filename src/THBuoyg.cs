/*
 * Drives a floating mine that moves straight up or down and bounces off tiles, flipping its sprite
 * with the direction of travel. A SYMPATHY hack on one is spread to every other one in the room.
 * If a sympathetic one dies, it hits all the others with its death weapon. Each death also starts
 * a damaging explosion using that weapon. A static flag stops the resulting chain of deaths from
 * spreading the damage again.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    [THFactory(typeof(THBuoyg))]
    //--------------------------------------------------------------
    // THBuoyg the NPC
    //--
    //--------------------------------------------------------------
    class THBuoyg : THNPC
    {
        private static float SPEED = 0.5f;
        THWeapon mDeathWeapon;
        /// <summary>
        /// Shared by all instances, so every nested TakeDamage call during a chain sees the flag
        /// set by the first death.
        /// </summary>
        static bool mPreventReentrance = false;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THBuoyg", new THNPCCreationDelegate(Create));
        }
        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THBuoyg(content, npcData, position, mapObject);
        }

        public THBuoyg(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {
            mSprite.PlayAnimation("Idle", true);
            mPosition = position;
            mSprite.SetPosition(position);
            // Next(0, 2) starts it moving down or up with equal chance.
            switch (mRandom.Next(0, 2))
            {
                case 0:
                    mVelocity = new Vector2(0, SPEED);
                    break;
                case 1:
                    mVelocity = new Vector2(0, -SPEED);
                    break;
            }
            // The weapon name comes from the map object's "Weapon" property, so this constructor
            // needs a non-null map object.
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mapObject.GetProperty("Weapon"));
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Fetches the weapon again by the same name on each room entry.
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mDeathWeapon.mWeaponData.mName);
        }


        protected override void ApplyStatusHack(THHackEffect hack)
        {
            base.ApplyStatusHack(hack);
            switch (hack.mData.mType)
            {
                // Other instances that already carry SYMPATHY are skipped, so the spread stops
                // once every one has it.
                case THHackEffectType.SYMPATHY:
                    // When Sympathy is applied to one Buoyg, all of the other Buoyg get Sympathy.
                    List<DalviLinObject> npcs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
                    for (int i = 0; i < npcs.Count; ++i)
                    {
                        THBuoyg buoyg = npcs[i] as THBuoyg;
                        if (buoyg != null && buoyg != this)
                        {
                            if (!buoyg.HasStatusHack(THHackEffectType.SYMPATHY))
                            {
                                // Don't apply a hack twice.
                                buoyg.ApplyHack(hack);
                            }
                        }
                    }
                    break;
            }
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult ret = base.TakeDamage(weapon, attacker, ref collisionResults);
            if (ret == THDamageResult.DIED)
            {
                // Damage all other Buoyg if hacked with "SY"
                if (HasStatusHack(THHackEffectType.SYMPATHY) && !mPreventReentrance)
                {
                    mPreventReentrance = true;
                    List<DalviLinObject> npcs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
                    for (int i = 0; i < npcs.Count; ++i)
                    {
                        THBuoyg buoyg = npcs[i] as THBuoyg;
                        if (buoyg != null && buoyg != this)
                        {
                            // Send Status and Damage to other Buoyg.
                            buoyg.TakeDamage(mDeathWeapon, this, ref collisionResults);
                        }
                    }
                    mPreventReentrance = false;
                }
            }
            return ret;
        }
        
        public override void Die()
        {
            base.Die();
            // The explosion uses the death weapon with no allegiance and is set to cause damage.
            THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("IceMineExplosion", mPosition, mDeathWeapon, this, THAllegiance.NONE);
            if (explosion != null)
            {
                explosion.SetCausesDamage(true);
            }
        }
        
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                THCollisionResults results;
                // On a tile hit the position is still resolved, but only the Y velocity is
                // reversed; the physics velocity is used only when nothing was hit.
                bool hit = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, true, out results);
                mPosition = results.mNewPosition;
                if (hit)
                {
                    mVelocity.Y = -mVelocity.Y;
                }
                else
                {
                    mVelocity = results.mNewVelocity;
                }
                // The sprite is flipped vertically while moving down.
                if (mVelocity.Y > 0)
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipVertically);
                }
                else
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.None);
                }
                mSprite.SetPosition(mPosition);
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
