/*
 * Debug behaviour for checking paths by hand. Each mouse click sends the NPC toward the clicked
 * world point and makes the camera follow it, and arriving there only makes the NPC idle. It
 * reports itself as the PATROL state type and overrides the aggro-threshold hook with an empty
 * body, so suspicion does not push it into aggro.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
   // ----------------------------------------------------------------------------
   // State to allow on-screen debug of a path.
   // ----------------------------------------------------------------------------
   class THAIPathDebugState : THAIState
   {
      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal THAIPathDebugState(
         THAIComponent aiComponent,
         THAINPC character)
         : base (THAIStateType.PATROL, aiComponent, character)
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnEnter()
      {
         base.OnEnter();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal void EnterIdle()
      {
         mNPC.EnterIdle();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnSuspicionExceededAggroThreshold()
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnReachedLocomoteTarget(
         Vector2 targetPosition)
      {
         // Arrival only idles the NPC; nothing picks a new target until the next click.
         EnterIdle();
         base.OnReachedLocomoteTarget(targetPosition);
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void Update(
         float elapsedFrames)
      {
         // Check for a mouse click to move the NPC to
         if (DalviLin.mGame.MouseClicked())
         {
            Point mouseClickPt = DalviLin.mGame.GetWorldMousePos();
            Vector2 discard;

            // The adjusted destination returned in discard is ignored.
            mNPC.RequestLocomote(mouseClickPt.ToVector2(), out discard);

            // The camera starts with smoothing at 30, set to wear off gradually, then follows the
            // NPC's sprite, so each click recentres the view on the moving NPC.
            DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(30.0f);
            DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
            DalviLin.GetGameplay().GetCamera().Follow(mNPC.GetSprite());
         }

         // The base call advances mFramesSinceEnter.
         base.Update(elapsedFrames);
      }
   }
}
