/*
 * Spawns repair drones at its own position into the current room on a random countdown, and only
 * while the save has RepairDronesEnabled completed. The first countdown is 30 to 60 frames and
 * later ones are 1 to 1080 frames.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THRepairDroneSpawner))]
    internal class THRepairDroneSpawner : THNPC
    {
        private float mElapsedFrames;
        
        private ContentManager mContent;

        public const float INITIAL_SPAWN_INTERVAL_MIN = 30f;

        public const float INITIAL_SPAWN_INTERVAL_MAX = 60f;

        /// <summary>
        /// 30 × 36 = 1080 frames, the upper bound for the random delay between spawns.
        /// </summary>
        public const float SPAWN_INTERVAL = 30f * 36f;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("RepairDroneSpawner", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THRepairDroneSpawner(content, npcData, position);
        }

        public THRepairDroneSpawner(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            mContent = content;
            mElapsedFrames = DalviLin.mGame.GetDateTimeRandom().Next((int)INITIAL_SPAWN_INTERVAL_MIN, (int)INITIAL_SPAWN_INTERVAL_MAX);
        }

        /// <summary>
        /// This override does not call the base, so none of the base class's Die behaviour runs for
        /// the spawner.
        /// </summary>
        public override void Die()
        {
        }

        public bool SpawnRepairDrone()
        {
            THRepairDrone drone = (THRepairDrone)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, "RepairDrone", mPosition, false, false);
            drone.SetPosition(mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(drone);
            return true;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {

            if (DalviLin.mGame.GetCurrentSave().IsCompleted("RepairDronesEnabled")) 
            {
                // The countdown is frozen until the key point is completed.
                mElapsedFrames -= elapsedFrames;
                if (mElapsedFrames <= 0f)
                {
                    this.SpawnRepairDrone();
                    // Adds the new delay to the overshoot so leftover time carries over. For
                    // example, -2 plus 500 gives 498.
                    mElapsedFrames += DalviLin.mGame.GetDateTimeRandom().Next(1, (int)SPAWN_INTERVAL);
                }

            }

            base.UpdateInternal(elapsedFrames);
        }

    }
}
