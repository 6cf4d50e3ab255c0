/*
 * Spawns a Nrok NPC at this spawner's position at random intervals. A frame countdown starts at a
 * random value between the min and max intervals and drops each update. When it reaches zero, a
 * Nrok is built through the gameplay NPC factory and added to the current room.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    class THNrokSpawner : THNPC {
        private float mElapsedFrames;
        private ContentManager mContent;
        private const int INITIAL_Y_SPACING = 90;
        private const int INITIAL_X_SPACING = 24;
        /// <summary>
        /// Public and mutable, so changing these bounds affects every interval drawn afterwards by
        /// any spawner.
        /// </summary>
        public static float MIN_SPAWN_INTERVAL = 120.0f;
        public static float MAX_SPAWN_INTERVAL = 240.0f;

        public THNrokSpawner(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null) {
            this.mContent = content;
            this.mElapsedFrames = (float)this.mRandom.Next((int)THNrokSpawner.MIN_SPAWN_INTERVAL, (int)THNrokSpawner.MAX_SPAWN_INTERVAL);
        }

        /// <summary>
        /// Does nothing and does not call the base, so the spawner has no death behaviour.
        /// </summary>
        public override void Die() {
        }

        public bool SpawnNrok() {
            THNrok tHNrok = (THNrok)DalviLin.GetGameplay().GetNPCFactory().Create(this.mContent, null, "Nrok", this.mPosition, false, false);
            tHNrok.SetPosition(this.mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(tHNrok);
            return true;
        }

        protected override void UpdateInternal(float elapsedFrames) {
            this.mElapsedFrames -= elapsedFrames;
            if (this.mElapsedFrames <= 0f) {
                this.SpawnNrok();
                // Adds rather than assigns, so any overshoot carries over: with 3 frames left and
                // an update of 5, the timer reads -2, and the next wait is the new draw minus 2.
                this.mElapsedFrames += (float)this.mRandom.Next((int)THNrokSpawner.MIN_SPAWN_INTERVAL, (int)THNrokSpawner.MAX_SPAWN_INTERVAL);
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
