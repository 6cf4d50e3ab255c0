/*
 * Makes up one body segment of the centipede enemy: it cannot die from hit points alone, and only
 * the tail segment reacts to hits. A hit on the tail copies its damage amount to the head and all
 * segments and applies pretend damage to the segment ahead of it. When that segment's pretend hit
 * points drop below zero it is cut from the chain and the tail is relinked to the segment ahead,
 * or the whole creature dies when the head is the one reached.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THRobopedeBodySeg))]
    class THRobopedeBodySeg : THSubNPC
    {
        bool mIsTail;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THRobopedeBodySeg",
              new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content,
          THMapObject mapObject, THNPCData npcData, Vector2 position,
          bool flipH, bool flipV)
        {
            return new THRobopedeBodySeg(content, npcData, position);
        }

       internal THRobopedeBodySeg(ContentManager content,
            THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
        }

        internal void SetTail(bool onoff)
        {
            mIsTail = onoff;
        }

        public override void SubtractHitPoints(int damage)
        {
            // Hit points never drop below 1, so segments cannot die through normal damage.
            mHitPoints -= damage;

            if (mHitPoints <= 0)
            {
                mHitPoints = 1;
            }
        }

        public override THDamageResult TakeDamage(
          THWeapon weapon, THCharacter attacker,
          ref THCollisionResults collisionResults)
        {
            // Hits during a stun are ignored entirely.
            if (mDamageStunFrames > 0)
            {
                return THDamageResult.NONE;
            }

            THDamageResult result = base.TakeDamage(weapon, attacker,
              ref collisionResults);

            // Only the tail turns hits into progress toward cutting the chain.
            if (mIsTail)
            {
                if (result == THDamageResult.WOUNDED ||
                    result == THDamageResult.DIED)
                {
                    THRobopede pede = mParent as THRobopede;
                    // Damage taken is mirrored to the head and every segment, which also raises
                    // their shared speed factor.
                    mParent.SetDamageAmount(GetDamageAmount());
                    List<THRobopedeBodySegHolder> segs = pede.GetBodySegs();

                    for (int i = 0; i < segs.Count; i++)
                    {
                        segs[i].GetNPC().SetDamageAmount(GetDamageAmount());
                    }

                    THRobopedeBodySegHolder tail = segs[segs.Count - 1];
                    // The segment directly ahead of the tail takes the pretend damage, so the
                    // chain shortens from the back.
                    THRobopedeBodySegHolder withTailToCut = tail.GetParent();
                    withTailToCut.TakePretendDamage(weapon.GetDamage());

                    if (withTailToCut.GetPretendHitPoints() < 0)
                    {
                        THRobopedeBodySegHolder toBecomeNewTail = withTailToCut.GetParent();

                        // A null parent means the head holder was reached, so the tail and the
                        // whole creature begin dying.
                        if (toBecomeNewTail == null)
                        {
                            BeginDeath();
                            pede.BeginDeath();
                        }
                        else
                        {
                            // Relinks the tail behind the segment ahead of the cut one: with four
                            // segments, cutting the small segment joins the tail to the medium
                            // one.
                            segs.Remove(withTailToCut);
                            tail.SetParent(toBecomeNewTail);
                            toBecomeNewTail.SetChild(tail);
                            withTailToCut.GetNPC().BeginDeath();

                            for (int i = 0; i < segs.Count; i++)
                            {
                                // Stuns every remaining segment and the head for the death
                                // duration while the cut segment dies.
                                segs[i].GetNPC().SetDamageStunFrames(mNPCData.mDeathDuration);
                            }

                            pede.SetDamageStunFrames(mNPCData.mDeathDuration);
                        }
                    }
                }
            }

            return result;
        }

        public override float GetSpeedFactor()
        {
            float damageFactor = GetDamageAmount();
            return MathHelper.Lerp(THRobopede.SPEED_FACTOR_BASE, THRobopede.SPEED_FACTOR_MAX, damageFactor);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera,
          Effect effect)
        {
            // Draws itself only while dying or dead or once the head is dead; otherwise the head
            // draws it through its holder.
            if (IsDyingOrDead() || !mParent.IsAlive())
            {
                CustomDraw(spriteBatch, camera, effect);
            }
        }
    }
}
