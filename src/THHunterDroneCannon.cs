/*
 * A cannon child of the hunter drone that fires the parent's cannon-action weapon from three
 * muzzle points per volley. If an OVERLOAD hack is active when it fires, it first sets off a
 * damaging FRIEND-allegiance explosion at its own center with the overload weapon, then cancels
 * the hack. The overload weapon is fetched on construction and again on each room entry, and it is
 * advanced every frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THHunterDroneCannon))]
    class THHunterDroneCannon : THSpineSubNPC
    {
        /// <summary>
        /// Set by SetParent; its weapon supplies the shots, so Fire relies on SetParent having run.
        /// </summary>
        private THAIAction      mAction;
        private THWeapon        mOverloadWeapon;

        public static void AddToFactory()
        {
             THNPCFactory.AddDelegate("THHunterDroneCannon", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject,
                    THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THHunterDroneCannon(content, npcData, position);
        }

        internal THHunterDroneCannon(ContentManager content, THNPCData npcData,
                    Vector2 position) : base(content, npcData, position) 
        {
            mOverloadWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("HunterDroneOverload");
        }

        internal void SetParent(THNPC parent, THAIAction action, string boneName, 
                                string render_prefix, string collisionName)
        {
            base.SetParent(parent, boneName, render_prefix, collisionName);

            mAction = action;
        }

        public override void OnRoomEnter(THRoom room)
        {        
            base.OnRoomEnter(room);

            mOverloadWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("HunterDroneOverload");
        }

        internal void Fire(string prefix)
        {
            if (mIsAlive)
            {
                // Check if we're overloaded
                THHackEffect overloadHack = GetStatusHack(THHackEffectType.OVERLOAD);

                Vector2 position;
                float angle;

                // The explosion has FRIEND allegiance and no owner; cancelling the hack afterwards
                // means only this volley triggers it.
                if (overloadHack != null)
                {
                    // Master explosion, centered on the cannon.
                    THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().
                        StartExplosion("HunterDroneOverloadMasterExplosion", GetWorldCollisionBounds().mCenter,
                        mOverloadWeapon, null, THAllegiance.FRIEND);

                    if (explosion != null)
                    {
                        explosion.SetCausesDamage(true);
                    }

                    overloadHack.Cancel();
                }

                // Muzzles are the prefix plus 1, 2 and 3, e.g. "cannonmuzzlefront1"; shots are
                // credited to the parent drone and use each point's angle.
                mMasterSprite.GetPointAttachmentPosAndAngle(prefix + "1", out position, out angle);
                mAction.GetWeapon().Fire(mParent, prefix + "1", GetAllegiance(), angle);

                mMasterSprite.GetPointAttachmentPosAndAngle(prefix + "2", out position, out angle);
                mAction.GetWeapon().Fire(mParent, prefix + "2", GetAllegiance(), angle);

                mMasterSprite.GetPointAttachmentPosAndAngle(prefix + "3", out position, out angle);
                mAction.GetWeapon().Fire(mParent, prefix + "3", GetAllegiance(), angle);
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);

            // The overload weapon is advanced each frame alongside the cannon's own update.
            if (mOverloadWeapon != null)
            {
                mOverloadWeapon.Update(elapsedFrames);
            }
        }
    }
}
