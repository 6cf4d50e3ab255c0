/*
 * Hides the HUD and hero, detaches the camera, and scrolls it down the current room from top to
 * bottom at one pixel per frame. At the end it hands the camera back to follow the given
 * character. Initialize sets the start and target positions. Update passes from BEGIN into
 * CAMERA_PANS_DOWN and, on arrival, restores HUD and hero visibility, unpauses the character and
 * re-enables room clamping. After a room deactivation, Update returns false on its next call,
 * skipping that restore unless the pan arrives in the same frame.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// This state pans the camera from the top of the room down to the bottom.
    /// </summary>
    class THPanState : DalviLinState
    {
        private enum THPanSubState
        {
            BEGIN,
            CAMERA_PANS_DOWN,
        }

        private THPanSubState mSubState;
        private Vector2 mCameraStartPos;
        private Vector2 mCameraTargetPos;        
        private THCharacter mCharacter;
        private bool mContinueRunning = true;

        public THPanState(
            THCharacter character)
            : base()
        {
            mCharacter = character;            
        }

        public override void Initialize()
        {
            DalviLin.GetGameplay().GetHUD().SetVisible(false);
            DalviLin.GetGameplay().GetHero().mSprite.SetVisible(false);

            DalviLin.GetGameplay().mCamera.Detach();            

            mSubState = THPanSubState.BEGIN;

            // DEFINE THE CAMERA PAN
            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();

            RectangleF roomBounds = room.GetPixelBounds();

            mCameraStartPos = roomBounds.GetTopCenter();
            // The start is half the camera height below the room's top centre; the target is the
            // bottom centre passed through the camera's room clamp.
            mCameraStartPos.Y += DalviLin.GetGameplay().mCamera.GetSize().Y / 2.0f;
            DalviLin.GetGameplay().mCamera.SetPosition(mCameraStartPos);

            mCameraTargetPos = DalviLin.GetGameplay().mCamera.ClampToRoomPixels(roomBounds.GetBottomCenter(), room);

            base.Initialize();
        }

        internal override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();

            mContinueRunning = false;
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // PANS THE CAMERA DOWN SLOWLY, THEN RETURNS TO THE CHARACTER
            switch (mSubState)
            {
                case THPanSubState.BEGIN:
                    mSubState = THPanSubState.CAMERA_PANS_DOWN;
                    // BEGIN switches state and recurses once, so the very first frame already
                    // pans.
                    return Update(elapsedFrames, elapsedMusicFrames);

                case THPanSubState.CAMERA_PANS_DOWN:
                    const float cameraPanSpeed = 1.0f;

                    // PAN THE CAMERA DOWN
                    Vector2 updatedCameraPos = DalviLin.GetGameplay().mCamera.GetPosition();
                    // At 1 pixel per frame, e.g. a 240-pixel pan takes 240 frames.
                    updatedCameraPos.Y += cameraPanSpeed * elapsedFrames;

                    // Reaching or passing the target snaps the camera onto it and restores
                    // everything hidden in Initialize.
                    if (updatedCameraPos.Y >= mCameraTargetPos.Y)
                    {
                        // GO BACK TO THE CHARACTER
                        DalviLin.GetGameplay().mCamera.SetPosition(mCameraTargetPos);
                        DalviLin.GetGameplay().mCamera.Follow(mCharacter.GetSprite());
                        DalviLin.GetGameplay().GetHUD().SetVisible(true);
                        DalviLin.GetGameplay().GetHero().mSprite.SetVisible(true);
                        mCharacter.SetPaused(false);
                        DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(true);
                        return false;
                    }
                    else
                    {
                        DalviLin.GetGameplay().mCamera.SetPosition(updatedCameraPos);
                    }

                    break;
            }

            // True while running; false once OnRoomDeactivate has run.
            return mContinueRunning;
        }
    }
}
