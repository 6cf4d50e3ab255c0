/*
 * Periodically creates a walking enemy 8 units above where the spawner was placed, facing
 * according to the map flip it was given. The first one appears after a random 30 to 60 frames,
 * then one follows every 180 frames, each with a spawn sound.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

using log4net;

namespace WelveRex
{
    [THFactory(typeof(THCortantSpawner))]
    class THCortantSpawner : THNPC
    {
        private float mElapsedFrames;
        private ContentManager mContent;
        private bool mFlipH;
        public const float INITIAL_SPAWN_INTERVAL_MIN = 30.0f;
        public const float INITIAL_SPAWN_INTERVAL_MAX = 60.0f;
        public const float SPAWN_INTERVAL = 180.0f;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THCortantSpawner", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THCortantSpawner(content, npcData, position, flipH);
        }

        public THCortantSpawner(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position, null)
        {
            // Only the stored copy is raised; the base constructor received the unshifted
            // position.
            position.Y -= 8;
            mPosition = position;
            mContent = content;
            mElapsedFrames = mRandom.Next((int)INITIAL_SPAWN_INTERVAL_MIN, (int)INITIAL_SPAWN_INTERVAL_MAX);
            mFlipH = flipH;
        }

        /// <summary>
        /// Left empty, so the base Die logic is skipped for the spawner.
        /// </summary>
        public override void Die()
        {
        }

        public bool SpawnCortant()
        {
            // The created NPC is cast to THCortant and receives the spawner's flip. It is placed
            // again at the raised position before being added to the current room.
            THCortant cortant = (THCortant)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, "Pipird", mPosition, mFlipH, false);
            cortant.SetPosition(mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(cortant);
            PlayAdditionalSound("Spawn", mPosition, 1.0f);
            return true;
        }
        protected override void UpdateInternal(float elapsedFrames)
        {
            // Adding the interval instead of resetting keeps any overshoot: a count of -0.5
            // becomes 179.5. At most one spawn happens per update.
            mElapsedFrames -= elapsedFrames;
            if (mElapsedFrames <= 0)
            {
                SpawnCortant();
                mElapsedFrames += SPAWN_INTERVAL;
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
