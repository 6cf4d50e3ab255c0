/*
 * Restores the hero at a named checkpoint. The hero is placed on the checkpoint's bottom centre,
 * the screen fades in while the camera pans down onto them, and after a short pause the hero is
 * added to the room and unpaused. When entered from the death state, the game is first saved at
 * that checkpoint and the result is shown in a message box. Initialize sets up positions and
 * camera and must run first; Update steps the sub-states once per frame, and Draw renders the
 * message box while it exists.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THCheckPointLoadState : DalviLinState
    {
        private enum THCheckPointLoadSubState
        {
            BEGIN,
            INTRO_PAUSE,
            PAUSE,
            SAVE_GAME,
            MESSAGE_BOX,
            PAUSE2,
            HATCH,
        }

        private const float FADE_IN_DURATION = 90.0f;
        private const float PAN_DOWN_DURATION = 180.0f;
        private const float INTRO_PAUSE_DURATION = 180.0f;
        private const float PAUSE_DURATION = 30.0f;

        private THCheckPointLoadSubState mSubState;
        private float mFrameTotal = 0.0f;
        private float mFrameCount = 0.0f;
        private float mCameraPanFrames = 0.0f;
        private Vector2 mCameraStartPos = new Vector2();
        private Vector2 mCameraTargetPos = new Vector2();

        private THHero mCharacter = null;

        /// <summary>
        /// Selects the save-and-message path after the first pause; otherwise the state goes
        /// straight to HATCH.
        /// </summary>
        private bool mCameFromDeathState = false;

        private THMessageBox mMessageBox = null;

        private string mSavePoint;

        private THTriggerRegion mCheckPoint;

        /// <summary>
        /// When false, Initialize jumps the camera to its target and skips the fade and pan.
        /// </summary>
        private bool mDoPan = true;

        /// <summary>
        /// The checkpoint is held by name and only looked up in the current room in Initialize.
        /// </summary>
        public THCheckPointLoadState(THHero character, string savePoint, DalviLinState nextState, bool cameFromDeath = false, bool doPan = true)
        {
            mCharacter = character;
            mSavePoint = savePoint;
            mNextState = nextState;
            mCameFromDeathState = cameFromDeath;
            mDoPan = doPan;
        }

        public override void Initialize()
        {
            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();

            RectangleF camBounds = room.GetCameraBounds();

            // The trigger region named by mSavePoint is marked triggered, and the bottom centre of
            // its bounding rectangle becomes the hero's position.
            mCheckPoint = room.GetTriggerRegion(mSavePoint);
            mCheckPoint.SetTriggered(true);
            RectangleF cpRect = mCheckPoint.GetBounds().CreateBoundingRect();

            Vector2 bottomCenter = cpRect.GetBottomCenter();

            mCharacter.SetPosition(bottomCenter);
            // The camera target is the hero's position plus the sprite's camera-follow offset,
            // clamped to the room. The pan starts 240 pixels above that point, also clamped, so in
            // a short room the pan may cover less distance.
            Vector2 idealCamPos = bottomCenter + mCharacter.GetSprite().GetCameraFollowOffset();

            mCameraTargetPos = DalviLin.GetGameplay().mCamera.ClampToRoomPixels(idealCamPos, room);
            mFrameTotal = INTRO_PAUSE_DURATION;
            mFrameCount = 0.0f;

            mCameraStartPos = new Vector2(idealCamPos.X, idealCamPos.Y - 240.0f);
            mCameraStartPos = DalviLin.GetGameplay().mCamera.ClampToRoomPixels(mCameraStartPos, room);
            // The screen starts black, and the camera is detached so the pan can drive its
            // position until it follows the hero again.
            DalviLin.mGraphics.SetScreenBrightness(0.0f);

            DalviLin.GetGameplay().mCamera.Detach();

            // Sets the state on the gameplay's hero, which need not be mCharacter; mCharacter
            // itself is put in its idle animation and paused.
            DalviLin.GetGameplay().GetHero().SetState(THHeroStates.IDLE);
            mCharacter.PlayIdleAnim(true);
            mCharacter.SetPaused(true);
            DalviLin.GetGameplay().GetButtonPrompt().SetVisible(false);

            if (mDoPan)
            {
                mSubState = THCheckPointLoadSubState.INTRO_PAUSE;
            }
            else
            {
                DalviLin.GetGameplay().mCamera.SetPosition(mCameraTargetPos);
                DalviLin.GetGameplay().mCamera.Follow(mCharacter.GetSprite());
                DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(true);
                OnIntroEnd();
            }

            base.Initialize();
        }

        /// <summary>
        /// Common end of the intro on both paths: full brightness, then a 30-frame PAUSE.
        /// </summary>
        private void OnIntroEnd()
        {
            DalviLin.mGraphics.SetScreenBrightness(1.0f);
            mFrameCount = 0.0f;
            mFrameTotal = PAUSE_DURATION;
            mSubState = THCheckPointLoadSubState.PAUSE;
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            switch (mSubState)
            {
                case THCheckPointLoadSubState.INTRO_PAUSE:
                    // Brightness is read from the count before it is incremented and reaches 1
                    // after 90 frames, halfway through the 180-frame pan. mFrameCount is capped at
                    // mFrameTotal, but only the pan counter ends this stage.
                    float brightness = MathHelper.Clamp(mFrameCount / FADE_IN_DURATION, 0.0f, 1.0f);
                    DalviLin.mGraphics.SetScreenBrightness(brightness);

                    mFrameCount += elapsedFrames;
                    if (mFrameCount >= mFrameTotal)
                    {
                        mFrameCount = mFrameTotal;
                    }

                    if (mCameraPanFrames < PAN_DOWN_DURATION)
                    {
                        mCameraPanFrames += elapsedFrames;
                        if (mCameraPanFrames >= PAN_DOWN_DURATION)
                        {
                            // On the last pan frame the camera lands exactly on the target,
                            // follows the hero and clamps to the room again.
                            DalviLin.GetGameplay().mCamera.SetPosition(mCameraTargetPos);
                            DalviLin.GetGameplay().mCamera.Follow(mCharacter.GetSprite());
                            DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(true);
                            OnIntroEnd();
                        }
                        else
                        {
                            Vector2 startPos = DalviLin.GetGameplay().mCamera.GetPosition();
                            // SmoothStep eases the pan. At 45 of 180 frames the ratio is 0.25, and
                            // the camera sits 0.25²×(3−2×0.25) ≈ 15.6% of the way from start to
                            // target.
                            float ratio = mCameraPanFrames / PAN_DOWN_DURATION;
                            Vector2 targetPos;
                            Vector2.SmoothStep(ref mCameraStartPos, ref mCameraTargetPos, ratio, out targetPos);

                            DalviLin.GetGameplay().mCamera.SetPosition(targetPos);
                        }
                    }
                    break;
                case THCheckPointLoadSubState.PAUSE:
                    mFrameCount += elapsedFrames;
                    if (mFrameCount >= mFrameTotal)
                    {
                        if (mCameFromDeathState)
                        {
                            mSubState = THCheckPointLoadSubState.SAVE_GAME;
                        }
                        else
                        {
                            mSubState = THCheckPointLoadSubState.HATCH;
                        }
                    }
                    break;
                case THCheckPointLoadSubState.SAVE_GAME:
                    // Saves with the checkpoint's map-object name and bottom centre; the message
                    // text key depends on whether the save succeeded.
                    if (DalviLin.GetGameplay().SaveGame(mCheckPoint.GetMapObject().mName, mCheckPoint.GetBounds().CreateBoundingRect().GetBottomCenter()))
                    {
                        mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SAVE_COMPLETED"), 0, 0, DalviLin.mGame.mContent);
                    }
                    else
                    {
                        mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SAVE_FAILED"), 0, 0, DalviLin.mGame.mContent);
                    }

                    mMessageBox.Initialize();
                    // Shown at once without the teletype effect.
                    mMessageBox.SkipTeletype();
                    mMessageBox.Open(true);

                    mSubState = THCheckPointLoadSubState.MESSAGE_BOX;
                    break;
                case THCheckPointLoadSubState.MESSAGE_BOX:
                    THMessageboxResult mResult = mMessageBox.UpdateLoop(elapsedFrames);
                    // Any result other than CONTINUE closes the box; clearing mMessageBox also
                    // stops Draw from rendering it.
                    if (mResult != THMessageboxResult.CONTINUE)
                    {
                        mMessageBox = null;
                        mFrameCount = 0.0f;
                        mFrameTotal = PAUSE_DURATION;
                        mSubState = THCheckPointLoadSubState.PAUSE2;
                    }
                    break;
                case THCheckPointLoadSubState.PAUSE2:
                    mFrameCount += elapsedFrames;
                    if (mFrameCount >= mFrameTotal)
                    {
                        mSubState = THCheckPointLoadSubState.HATCH;
                    }
                    break;
                case THCheckPointLoadSubState.HATCH:
                    // Records the hero's final position in the current save data before the hero
                    // is added to the room and unpaused; this is the only place that returns
                    // false.
                    DalviLin.mGame.GetCurrentSave().mSaveRoomPos = mCharacter.GetPosition();

                    DalviLin.GetGameplay().GetCurrentRoom().AddHero(mCharacter);
                    mCharacter.SetPaused(false);
                    mCharacter.SetInputPaused(false);
                    DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);

                    return false;
            }

            return true;
        }

        public override RenderTarget2D Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            if (mMessageBox != null)
            {
                mMessageBox.Draw(spriteBatch);
            }

            return (base.Draw(spriteBatch));
        }
    }

}
