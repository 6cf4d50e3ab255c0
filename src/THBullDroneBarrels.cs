/*
 * Aims a barrel bone on a parent drone's Spine skeleton toward the hero every frame. The barrel
 * turns at a capped rate and stays inside a clamped arc. After SetParent binds the bone from the
 * parent's master sprite, UpdateInternal picks a target angle and steps the stored world angle
 * toward it. It then writes the matching local rotation back to the bone and refreshes the
 * skeleton. OnTurn mirrors the stored angle when the parent changes facing, and GetTurretAngle and
 * CanFire report state to the parent.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Spine;

namespace WelveRex
{
    [THFactory(typeof(THBullDroneBarrels))]
    class THBullDroneBarrels : THSpineSubNPC
    {
        // Helper bones
        protected Bone mBarrelBone;

        // Turret rotation
        const float DEGREES_PER_FRAME = 0.75f;
        /// <summary>
        /// Aim arc limits in degrees, converted to radians and passed to ClampAimingVector together
        /// with the parent's facing; the arc runs from -89 to 90.
        /// </summary>
        const float MIN_TURRET_ANGLE = -89;
        const float MAX_TURRET_ANGLE = 90;
        /// <summary>
        /// World aim angle in degrees. It is not wrapped back into 0..360 after steps, so it can go
        /// negative or pass 360; only OnTurn adds 360 to a negative result.
        /// </summary>
        private float mTurretAngleDegrees;

        // ------------------------------------------------------------------
        public static void AddToFactory()
        {
            // Registers Create under this string key so the NPC factory can build the barrels by
            // name.
            THNPCFactory.AddDelegate("THBullDroneBarrels", Create);
        }

        // ------------------------------------------------------------------
        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject, THNPCData npcData, Vector2 position,
            bool flipH, bool flipV)
        {
            // The map object and flip flags are ignored; orientation comes from the parent later.
            return new THBullDroneBarrels(
                content,
                npcData,
                position);
        }

        // ------------------------------------------------------------------
        internal THBullDroneBarrels(
            ContentManager content,
            THNPCData npcData,
            Vector2 position)
            : base(content, npcData, position)
        {
        }

        // ------------------------------------------------------------------
        // Set up specific bones for each bit that can rotate so we can use
        // those bone rotations to aim.
        internal override void SetParent(THNPC parent, string boneName, string render_prefix, string collisionName)
        {
            // Defer to base for master parent setting.
            base.SetParent(parent, boneName, render_prefix, collisionName);

            // Each reparenting resets the aim to 0 degrees before the bone is looked up.
            mTurretAngleDegrees = 0.0f;

            // The same bone name given to the base class is used as the aim bone, so rotating it
            // moves everything attached below it.
            mBarrelBone = mMasterSprite.GetBone(boneName);
        }

        // ------------------------------------------------------------------
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
        }

        internal bool CanFire() { return !IsDyingOrDead(); }
        /// <summary>
        /// Callers get radians, while this class keeps degrees internally.
        /// </summary>
        internal float GetTurretAngle() { return THUtil.DegreesToRadians(mTurretAngleDegrees); }

        // ------------------------------------------------------------------
        public override void BeginDeath()
        {
            base.BeginDeath();
        }

        // ------------------------------------------------------------------
        internal void OnTurn()
        {

            // Mirrors the angle across the vertical axis. For example, 30 becomes 150, and 200
            // becomes -20 and then 340.
            mTurretAngleDegrees = 180.0f - mTurretAngleDegrees;

            if (mTurretAngleDegrees < 0.0f)
            {
                mTurretAngleDegrees += 360.0f;
            }
        }
        // ------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);

            // Once the parent is dying or dead, the bone keeps its last rotation, but the base
            // update above has already run.
            if (mParent.IsDyingOrDead())
            {
                return;
            }

            // Rotate to aim at the hero.
            Vector2 heroCenter = DalviLin.GetGameplay().GetHero().GetWorldHurtBounds().mCenter;
            Vector2 weaponPos = new Vector2(mBarrelBone.worldX, mBarrelBone.worldY);
            float actualAngleDegrees;
            float boneAngleDegrees;
            // Under SEIZE the barrel jumps straight to the parent's facing direction, with no rate
            // limit and no hero tracking.
            if (HasStatusHack(THHackEffectType.SEIZE))
            {
                if (mParent.GetFacing() == THFacingDirs.Right)
                {
                    mTurretAngleDegrees = 0.0f;
                }
                else
                {
                    mTurretAngleDegrees = 180.0f;
                }              
            }
            else
            {
                Vector2 aim = heroCenter - weaponPos;
                float d = aim.Length();
                Vector2 aimNormal = aim / d;

                float minAngle = MathHelper.ToRadians(MIN_TURRET_ANGLE);
                float maxAngle = MathHelper.ToRadians(MAX_TURRET_ANGLE);

                // Clamp to health and safety limits.
                Vector2 clampedAimNormal;
                // Keeps the hero direction inside the arc relative to the parent's facing before
                // it becomes an angle.
                THUtil.ClampAimingVector(aimNormal, minAngle, maxAngle, mParent.GetFacing(), out clampedAimNormal);
                float targetAngle = MathHelper.ToDegrees(THUtil.GetAngleFromVector(clampedAimNormal));

                // Moves the target by a full turn so the barrel takes the short way round. With
                // the current angle at 10 and the target at 350, the delta is 340, so the target
                // becomes -10 and the barrel steps downward.
                float deltaAngle = targetAngle - mTurretAngleDegrees;
                if (deltaAngle > 180.0f)
                {
                    targetAngle -= 360.0f;
                }
                else if (deltaAngle < -180.0f)
                {
                    targetAngle += 360.0f;
                }

                // The barrel moves one step of 0.75 × elapsedFrames toward the target. If the gap
                // is smaller than a step, the angle is left unchanged rather than snapped.
                if (targetAngle - mTurretAngleDegrees >= (DEGREES_PER_FRAME * elapsedFrames))
                {
                    mTurretAngleDegrees += DEGREES_PER_FRAME * elapsedFrames;
                }
                else if (targetAngle - mTurretAngleDegrees <= (-0.75f * elapsedFrames))
                {
                    mTurretAngleDegrees -= DEGREES_PER_FRAME * elapsedFrames;
                }
            }

            actualAngleDegrees = mTurretAngleDegrees;
            // When the sprite is not flipped horizontally, 180 degrees is added before conversion,
            // so the same stored angle gives the right world direction either way.
            if (mMasterSprite.GetFlip() == SpriteEffects.FlipHorizontally)
            {
                boneAngleDegrees = mBarrelBone.WorldToLocalRotation(actualAngleDegrees);
            }
            else
            {
                actualAngleDegrees = 180.0f + actualAngleDegrees;
                boneAngleDegrees = mBarrelBone.WorldToLocalRotation(actualAngleDegrees);
            }

            mBarrelBone.Rotation = boneAngleDegrees;

            // Recomputes world transforms so the new bone rotation shows up in this frame's bone
            // positions.
            mMasterSprite.UpdateSkeleton();
        }
    }
}
