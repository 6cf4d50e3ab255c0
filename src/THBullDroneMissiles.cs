/*
 * Holds a missile mount on a bull drone. SetParent binds the named bone from the parent's master
 * sprite. CanFire reports true while the mount is not dying or dead. No aiming or firing happens
 * in this class, and its overrides only pass through to the base class.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Spine;

namespace WelveRex
{
    [THFactory(typeof(THBullDroneMissiles))]
    class THBullDroneMissiles : THSpineSubNPC
    {
        // Helper bones
        protected Bone mBarrelBone;

        // ------------------------------------------------------------------
        public static void AddToFactory()
        {
            // Registers Create under this key so the NPC factory can build the mount by name.
            THNPCFactory.AddDelegate("THBullDroneMissiles", Create);
        }

        // ------------------------------------------------------------------
        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject, THNPCData npcData, Vector2 position,
            bool flipH, bool flipV)
        {
            // The map object and flip flags are ignored; placement follows the parent.
            return new THBullDroneMissiles(
                content,
                npcData,
                position);
        }

        // ------------------------------------------------------------------
        internal THBullDroneMissiles(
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

            // Looks up the same bone name that was passed to the base class, on the parent's
            // master sprite.
            mBarrelBone = mMasterSprite.GetBone(boneName);
        }

        // ------------------------------------------------------------------
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
        }

        /// <summary>
        /// CanFire applies no cooldown or state check, only whether this part is dying or dead.
        /// </summary>
        internal bool CanFire() { return !IsDyingOrDead(); }

        // ------------------------------------------------------------------
        public override void BeginDeath()
        {
            base.BeginDeath();
        }

        // ------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            // All per-frame behaviour comes from the base class.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
