/*
 * Creates a stationary, undying NPC that keeps a column of Buhbulls rising above it. On creation
 * it scatters Buhbulls from its position up to the room's top edge. After that it spawns one at
 * its own position after each random countdown.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    //--------------------------------------------------------------
    // THBuhbullSpawner the NPC
    // - Spawns Buhbulls!
    //--
    //--------------------------------------------------------------
    class THBuhbullSpawner : THNPC
    {
        public static float SPAWN_INTERVAL = 180.0f;
        float mElapsedFrames;
        
        ContentManager mContent;

        /// <summary>
        /// Vertical gaps between the initial Buhbulls are drawn from 1 to 89 px, and horizontal
        /// offsets from −24 to 23 px.
        /// </summary>
        const int INITIAL_Y_SPACING = 32 + 42 + 16;
        const int INITIAL_X_SPACING = 24;

        public THBuhbullSpawner(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mContent = content;

            // Randomize the elapsed time a bit.
            mElapsedFrames = mRandom.Next(0, (int)SPAWN_INTERVAL);

            // Fill the air above with Buhbulls.
            int y = (int)position.Y;
            int x = (int)position.X;
            Rectangle bounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
            // The loop climbs by a random gap each pass until it reaches the room top, so the last
            // Buhbull may land at or above the top edge.
            while (y > bounds.Top)
            {
                y -= mRandom.Next(1, INITIAL_Y_SPACING);
                x = (int)position.X + (mRandom.Next(-INITIAL_X_SPACING, INITIAL_X_SPACING));
                THBuhbull buhbull = DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, "Buhbull", new Vector2(x, y), false, false) as THBuhbull;
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(buhbull);
            }
        }

        /// <summary>
        /// This empty override keeps the spawner alive.
        /// </summary>
        public override void Die()
        {
            // Buhbull Spawners don't die!
        }

        public bool SpawnBuhbull()
        {
            THBuhbull buhbull = DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, "Buhbull", mPosition, false, false) as THBuhbull;
            buhbull.SetPosition(mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(buhbull);
            return true;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            mElapsedFrames -= elapsedFrames;
            if (mElapsedFrames <= 0)
            {
                SpawnBuhbull();
                // Adding to the countdown, rather than resetting it, carries any overshoot into
                // the next interval of 1 to 179 frames.
                mElapsedFrames += mRandom.Next(1, (int)SPAWN_INTERVAL);
            }
            
            base.UpdateInternal(elapsedFrames);
        }
    }
}
