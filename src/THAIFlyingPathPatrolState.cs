/*
 * Sends an idle flying NPC along the vertices of a named path object from the current room, in
 * order. After the last vertex the index wraps back to the first.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    internal class THAIFlyingPathPatrolState : THAIPatrolState
    {
        private THMapObject mPath;
        private Vector2[] mPathVertices;
        private int mPathVertexIndex = 0;

        internal THAIFlyingPathPatrolState(THAIComponent aiComponent, THAINPC character, string pathName)
            : base(aiComponent, character)
        {
            // The path is looked up in the room that is current at construction time, and its
            // vertex array is kept for later updates.
            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
            mPath = room.GetPathObject(pathName);
            mPathVertices = mPath.mVertices;
        }
        internal override void Update(float elapsedFrames)
        {
            THAINPCState npcState = mNPC.GetState();

            switch (npcState)
            {
                case THAINPCState.IDLE:
					{
						mIdleFrames -= elapsedFrames;
						mIdleFrames = 0.0f;

							Vector2 npcPosition = mNPC.GetPosition();
							mNextPatrolPosition = mPathVertices[mPathVertexIndex];
							// RequestLocomote writes its resolved target back into
							// mNextPatrolPosition. The index then advances: with 3 vertices, the
							// order is 0, 1, 2, 0.
							mNPC.RequestLocomote(mNextPatrolPosition, out mNextPatrolPosition);
							mPathVertexIndex = (mPathVertexIndex + 1) % mPathVertices.Length;       // wraps around to 0 for cyclic paths
                    }
                    break;

                case THAINPCState.EMOTING:
                case THAINPCState.LOCOMOTION:
                    break;
            }

            base.Update(elapsedFrames);
        }
    }
}
