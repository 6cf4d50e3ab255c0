/*
 * Stationary turret that opens toward the hero and fires the UdugGirThorn weapon from six muzzles.
 * The hero counts as seen when within 160 units horizontally and in line of sight from a point 8
 * units further along Y. Closed, it waits out a cooldown and opens once the hero is seen. Open, it
 * attacks when the seen hero is under 96 units away, firing on every new frame flagged FIRE. Any
 * registered damage forces the Close animation and a 120-frame cooldown, which is the only route
 * back to closed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System;

namespace WelveRex
{
    [THFactory(typeof(THUdugGir))]
    internal class THUdugGir : THNPC
    {
        private THUdugGir.THUdugGirState mState;
        private THWeapon mWeapon;
        private const float AGGRO_RANGE = 160f;
        private const float ATTACK_RANGE = 96f;
        private const int NUM_MUZZLES = 6;
        private const float COOLDOWN = 120f;
        private float mCoolDownFrames;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THUdugGir", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THUdugGir(content, mapObject, npcData, position);
        }

        public THUdugGir(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, (THMapObject)null)
        {
            // The stored and sprite positions are 16 units less in Y than the spawn position, and
            // the map object is not passed to the base.
            position.Y -= 16f;
            this.mPosition = position;
            this.mSprite.PlayAnimation("CloseIdle", true);
            this.mFacing = THFacingDirs.Right;
            this.mSprite.SetPosition(position);
            this.mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("UdugGirThorn");
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Fetches the UdugGirThorn weapon again on each room entry.
            this.mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("UdugGirThorn");
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult thDamageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
            // Any result other than NONE closes it, even mid-attack. The cooldown is only counted
            // down in CLOSEIDLE, after the Close animation ends.
            if (thDamageResult != THDamageResult.NONE)
            {
                this.PlayAdditionalSound("Close", this.mPosition, 1f);
                this.mSprite.PlayAnimation("Close", true);
                this.mState = THUdugGir.THUdugGirState.CLOSE;
                this.mCoolDownFrames = 120f;
            }
            return thDamageResult;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // The AI runs only while alive, unpaused and with the damage stun exactly zero.
            if (this.mIsAlive && !this.mPaused && (double)this.mDamageStunFrames == 0.0)
            {
                THCharacter hero = DalviLin.GetGameplay().GetHero();
                Vector2 point = this.mPosition;
                point.Y += 8f;
                // Uses the horizontal gap only; height differences matter only through line of
                // sight.
                float distance = Math.Abs(hero.GetPosition().X - this.mPosition.X);
                bool flag = false;
                if ((double)distance <= 160.0)
                {
                    THCollidable worldHurtBounds = hero.GetWorldHurtBounds();
                    if (THAIComponent.HasLineOfSight(point, 160f, DalviLin.GetGameplay().GetCurrentTileMapGroup(), worldHurtBounds).HasValue)
                        flag = true;
                }
                switch (this.mState)
                {
                    case THUdugGir.THUdugGirState.CLOSEIDLE:
                        // mCoolDownFrames starts at zero, so the first closed-idle update can open
                        // at once if the hero is seen.
                        this.mCoolDownFrames -= elapsedFrames;
                        if ((double)this.mCoolDownFrames > 0.0)
                            break;
                        this.mCoolDownFrames = 0f;
                        if (!flag)
                            break;
                        this.mSprite.PlayAnimation("Open", true);
                        this.PlayAdditionalSound("Open", this.mPosition, 1f);
                        this.mState = THUdugGir.THUdugGirState.OPEN;
                        break;
                    case THUdugGir.THUdugGirState.OPEN:
                        if (!this.mSprite.IsFinished())
                            break;
                        this.mSprite.PlayAnimation("OpenIdle", true);
                        this.mState = THUdugGir.THUdugGirState.OPENIDLE;
                        break;
                    case THUdugGir.THUdugGirState.OPENIDLE:
                        // Stays open while the hero is away; nothing here closes it except damage.
                        if (!flag || (double)distance >= 96.0)
                            break;
                        this.mSprite.PlayAnimation("Attack", true);
                        this.mState = THUdugGir.THUdugGirState.ATTACK;
                        break;
                    case THUdugGir.THUdugGirState.ATTACK:
                        // Acting only on new frames makes each FIRE frame shoot once.
                        if (!this.mSprite.IsNewFrame())
                            break;
                        THSprite sprite = (THSprite)this.mSprite;
                        // Key frame 5 is the only exit from ATTACK besides damage: if the hero is
                        // then over 160 units away horizontally, the turret returns to OpenIdle.
                        if (sprite.GetKeyFrameIndex() == 5 && (double)distance > 160.0)
                        {
                            this.mSprite.PlayAnimation("OpenIdle", false);
                            this.mState = THUdugGir.THUdugGirState.OPENIDLE;
                            break;
                        }
                        // The frame flags must equal FIRE exactly.
                        if (sprite.GetCurrentFrame().mFrameFlags != THFrameFlags.FIRE)
                            break;
                        // Muzzle0 to Muzzle5 each fire along the angle of the attachment with the
                        // same index.
                        for (int boneIndex = 0; boneIndex < 6; ++boneIndex)
                        {
                            float attachmentAngle = sprite.GetAttachmentAngle(boneIndex);
                            this.mWeapon.Fire((THCharacter)this, "Muzzle" + (object)boneIndex, this.mAllegiance, attachmentAngle);
                        }
                        this.PlayAdditionalSound("Fire", this.mPosition, 1f);
                        break;
                    case THUdugGir.THUdugGirState.CLOSE:
                        // Once Close finishes, the turret idles closed and the cooldown begins.
                        if (!this.mSprite.IsFinished())
                            break;
                        this.mSprite.PlayAnimation("CloseIdle", true);
                        this.mState = THUdugGir.THUdugGirState.CLOSEIDLE;
                        break;
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        private enum THUdugGirState
        {
            CLOSEIDLE,
            OPEN,
            OPENIDLE,
            ATTACK,
            CLOSE,
        }
    }
}
