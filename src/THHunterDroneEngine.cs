/*
 * An engine child of the hunter drone that reacts to the OVERHEAT hack. When that hack is applied,
 * the engine starts a FRIEND-allegiance explosion at its own center and damages itself with the
 * overheat weapon. It then does the same to each cannon that is still alive. The cannons come from
 * SetCannons, which must run before any hack is applied, and other hack types only run the hack's
 * own OnApply. The overheat weapon is fetched on construction and on each room entry, and it is
 * advanced every frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THHunterDroneEngine))]
    class THHunterDroneEngine : THSpineSubNPC
    {
        private THHunterDroneCannon mFrontCannon;
        private THHunterDroneCannon mRearCannon;
        private THWeapon            mOverheatWeapon;

        public static void AddToFactory()
        {
             THNPCFactory.AddDelegate("THHunterDroneEngine", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject,
                                   THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THHunterDroneEngine(content, npcData, position);
        }

        internal THHunterDroneEngine(ContentManager content, THNPCData npcData,
                                Vector2 position) : base(content, npcData, position) 
        {
            mOverheatWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("HunterDroneOverheat");
        }

        internal void SetCannons(THHunterDroneCannon front, THHunterDroneCannon rear)
        {
            mFrontCannon = front;
            mRearCannon = rear;
        }

        public override void OnRoomEnter(THRoom room)
        {        
            base.OnRoomEnter(room);

            mOverheatWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("HunterDroneOverheat");
        }

        protected override void ApplyInstantHack(THHackEffect hack)
        {             
            // OnApply runs for every hack type before any OVERHEAT-specific handling.
            hack.OnApply(this);

            THHackEffectType hackType = hack.mData.mType;

            switch (hackType)
            {
                // Only valid for drones.  This isn't generalized for all bosses.
                case THHackEffectType.OVERHEAT:
                // Master explosion
                DalviLin.GetGameplay().GetEffectsManager().StartExplosion("HunterDroneOverheatMasterExplosion",
                    GetWorldCollisionBounds().mCenter, mOverheatWeapon, this, THAllegiance.FRIEND);

                // One results object is shared by all three TakeDamage calls; its contents are not
                // read afterwards.
                THCollisionResults results = new THCollisionResults();
                TakeDamage(mOverheatWeapon, null, ref results);

                // Make sure our turrets didn't already die from the hack.
                if (mFrontCannon.IsAlive())
                {
                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("HunterDroneOverheatMasterExplosion",
                        mFrontCannon.GetWorldCollisionBounds().mCenter, mOverheatWeapon, this, THAllegiance.FRIEND);

                    mFrontCannon.TakeDamage(mOverheatWeapon, null, ref results);
                }

                if (mRearCannon.IsAlive())
                {
                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("HunterDroneOverheatMasterExplosion",
                        mRearCannon.GetWorldCollisionBounds().mCenter, mOverheatWeapon, this, THAllegiance.FRIEND);

                    mRearCannon.TakeDamage(mOverheatWeapon, null, ref results);
                }
                break;
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);

            if (mOverheatWeapon != null)
            {
                // The overheat weapon is advanced each frame alongside the engine's own update.
                mOverheatWeapon.Update(elapsedFrames);
            }
        }
    }
}
