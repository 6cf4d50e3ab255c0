/*
 * A stationary turret that sleeps until a target comes near, then fires level shots in its fixed
 * facing on a cooldown. The weapon name comes from the map object's Weapon property at
 * construction, and the weapon itself is looked up in OnRoomEnter, so firing depends on a room
 * having been entered first. Facing is set once from flipH, and nothing in this class changes it
 * afterwards.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    [THFactory(typeof(THZeborg))]
    class THZeborg : THNPC
    {
        enum ZeborgState
        {
            SLEEP, IDLE, ATTACK
        }
        ZeborgState mState;
        THWeapon mWeapon;
        const float VERTICAL_WAKEUP_RANGE = 64;
        const float HORIZONTAL_WAKEUP_RANGE = 208;
        const float HORIZONTAL_ATTACK_RANGE = 432f;
        const float VERTICAL_ATTACK_RANGE = 64f;
        const float ATTACK_PERIOD = 144;
        const int FIRE_FRAME = 2;
        float mCooldownFrames;

        string mWeaponName;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THZeborg", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THZeborg(content, npcData, position, flipH, mapObject);
        }

        public THZeborg(ContentManager content, THNPCData npcData, Vector2 position, bool flipH, THMapObject mapObject) : base(content, npcData, position, mapObject)
        {
            if (flipH)
            {
                mFacing = THFacingDirs.Left;
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }
            mSprite.SetFacing(mFacing);
            mPosition = position;
            mSprite.PlayAnimation("Asleep", true);
            mSprite.SetPosition(position);

            // GetProperty is called on mapObject, so Create must pass a non-null map object.
            mWeaponName = mapObject.GetProperty("Weapon");
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponName);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                // Without a target the offset stays infinite, so every range test below fails and
                // it neither wakes nor attacks.
                Vector2 xOffset = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                THCharacter targetEnemy = GetTargetEnemy();
                if (targetEnemy != null)
                {
                    xOffset = targetEnemy.GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();
                }
                switch (mState)
                {
                    case ZeborgState.SLEEP:
                        // The wake box is 208 px wide and 64 px tall each way between
                        // collision-bound centers; the full cooldown is loaded on waking, so the
                        // first shot waits 144 frames.
                        if (Math.Abs(xOffset.X) <= HORIZONTAL_WAKEUP_RANGE && Math.Abs(xOffset.Y) <= VERTICAL_WAKEUP_RANGE)
                        {
                            mCooldownFrames = ATTACK_PERIOD;
                            mSprite.PlayAnimation("Wake", true);
                            mSprite.QueueAnimation("Idle");
                            PlayAdditionalSound("Wake", mPosition, 1f);
                            mState = ZeborgState.IDLE;
                        }
                        break;
                    case ZeborgState.IDLE:
                        // The attack box is wider, 432 by 64. The cooldown counts down only here
                        // and can go negative, so a target re-entering range after a long gap is
                        // shot at once.
                        if (mCooldownFrames <= 0 && Math.Abs(xOffset.X) <= HORIZONTAL_ATTACK_RANGE && Math.Abs(xOffset.Y) <= VERTICAL_ATTACK_RANGE)
                        {
                            mCooldownFrames = ATTACK_PERIOD;
                            mSprite.PlayAnimation("Attack", true);
                            mState = ZeborgState.ATTACK;
                        }
                        else
                        {
                            mCooldownFrames -= elapsedFrames;
                        }
                        break;
                    case ZeborgState.ATTACK:
                        {
                            // Fires on the frame the animation enters FIRE_FRAME, once per attack,
                            // at 0 or 180 degrees depending on facing.
                            if (mSprite.GetKeyFrameIndex() == FIRE_FRAME && mSprite.GetPreviousFrameIndex() != FIRE_FRAME)
                            {
                                if (mFacing == THFacingDirs.Right)
                                {
                                    mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(0));
                                }
                                else
                                {
                                    mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(180));
                                }
                                PlayAdditionalSound("Fire", mSprite.GetAttachmentPoint("Muzzle0"), 1f);
                            }
                            // Goes back to IDLE when the attack animation finishes; the cooldown
                            // was already restarted when the attack began.
                            if (mSprite.IsFinished())
                            {
                                mSprite.PlayAnimation("Idle", true);
                                mState = ZeborgState.IDLE;
                            }
                        }
                        break;
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
