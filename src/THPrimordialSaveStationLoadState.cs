/*
 * Plays the arrival sequence after loading at a primordial save station. Initialize fixes the
 * camera's start and end points, pauses the hero and closes the station. Update then steps through
 * a sub-state machine: the camera pans down to the hero while the world layer brightens, then
 * there is a pause. If the state was entered from a death, the game saves and shows the result
 * before a second pause. Then the station opens, and once it reports OPEN the hero is returned to
 * the room. Update returns true while the sequence runs and false on the frame it finishes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    class THPrimordialSaveStationLoadState : DalviLinState
    {
        /// <summary>
        /// Frames for the world layer to brighten from 0 to 1 during the pan; at 90 of 240 pan
        /// frames the layer is fully bright before the camera stops.
        /// </summary>
        private const float FADE_IN_DURATION = 90.0f;
        private const float PAN_DOWN_DURATION = 240.0f;
        private const float PAUSE_DURATION = 30.0f;

        private enum THPrimordialSaveStationLoadSubState
        {
            BEGIN,
            CAMERA_PANS_DOWN,
            PAUSE,
            SAVE_GAME,
            MESSAGE_BOX,
            PAUSE2,
            EGG_OPENS,
            TRACE_HATCHES,

            WAIT_FOR_FRAPS
        }

        /// <summary>
        /// mFrameCount and mFrameTotal are reused by the pan and both pauses; each phase resets
        /// them before the next state reads them.
        /// </summary>
        THPrimordialSaveStationLoadSubState mSubState;
        float mFrameTotal;
        float mFrameCount;
        Vector2 mCameraStartPos;
        Vector2 mCameraTargetPos;
        THHero mCharacter;
        /// <summary>
        /// False unless the four-argument constructor sets it; it decides whether PAUSE leads to
        /// saving or straight to opening the station.
        /// </summary>
        bool mCameFromDeathState;
        THMessageBox mMessageBox;
        string mSavePoint;
        THPrimordialSaveStation mSaveStation;

        /// <summary>
        /// With this constructor the sequence skips the save and message box and opens the station
        /// right after the first pause.
        /// </summary>
        public THPrimordialSaveStationLoadState(THHero character, string savePoint,
            DalviLinState nextState)
        {
            mCharacter = character;
            mSavePoint = savePoint;
            mNextState = nextState;
        }

        public THPrimordialSaveStationLoadState(THHero character, string savePoint,
            DalviLinState nextState, bool cameFromDeath)
            : this(character, savePoint, nextState)
        {
            mCameFromDeathState = cameFromDeath;
        }

        public override void Initialize()
        {
            // The screen brightness is set to zero here; the pan below ramps the world layer's
            // pre-door brightness rather than this value.
            DalviLin.mGraphics.SetScreenBrightness(0.0f);

            // Detached so Update can set the camera position directly during the pan; Follow
            // reattaches it when the pan ends.
            DalviLin.GetGameplay().mCamera.Detach();
            mSubState = THPrimordialSaveStationLoadSubState.BEGIN;

            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
            RectangleF boundsF = room.GetCameraBounds();
            // The start is the top center of the room's camera bounds moved down by half the
            // camera height, e.g. a 180-pixel-high camera starts 90 pixels below the top edge.
            mCameraStartPos = boundsF.GetTopCenter();
            mCameraStartPos.Y += DalviLin.GetGameplay().mCamera.GetSize().Y / 2;


            Vector2 position = mCharacter.GetPosition();
            position += mCharacter.GetSprite().GetCameraFollowOffset();
            // The target is the hero's position plus the sprite's follow offset, clamped to the
            // room, so the pan ends on the point the following camera is given when the pan
            // completes.
            mCameraTargetPos = DalviLin.GetGameplay().mCamera.ClampToRoomPixels(position, room);


            mFrameTotal = PAN_DOWN_DURATION;
            mFrameCount = 0.0f;

            DalviLin.GetGameplay().GetHero().SetState(THHeroStates.HATCH);

            // The save point name must name a THPrimordialSaveStation in the current room;
            // otherwise the as-cast yields null and the next call throws.
            mSaveStation = room.GetSaveStation(mSavePoint) as THPrimordialSaveStation;
            // Duration scale 1.0 here, against 0.5 in the save sequence; the station is forced
            // closed so the later Open call has a closed state to start from.
            mSaveStation.SetDurationScale(1.0f);
            mSaveStation.SetClosed();
            mSaveStation.SetJustSavedOrLoaded(true);

            // The hero stays paused until TRACE_HATCHES releases it.
            mCharacter.SetPaused(true);

            DalviLin.GetGameplay().GetButtonPrompt().SetVisible(false);

            base.Initialize();
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            switch (mSubState)
            {
                case THPrimordialSaveStationLoadSubState.WAIT_FOR_FRAPS:
                    if (DalviLin.mGame.mInput.mKeyboardState.IsKeyDown(Keys.F9))
                    {
                        mSubState = THPrimordialSaveStationLoadSubState.BEGIN;
                        return this.Update(elapsedFrames, elapsedMusicFrames);
                    }
                    break;

                case THPrimordialSaveStationLoadSubState.BEGIN:
                    // BEGIN moves on at once and re-enters Update, so the pan starts on the same
                    // frame instead of losing one.
                    mSubState = THPrimordialSaveStationLoadSubState.CAMERA_PANS_DOWN;
                    return Update(elapsedFrames, elapsedMusicFrames);

                case THPrimordialSaveStationLoadSubState.CAMERA_PANS_DOWN:
                {
                        // Brightness uses the count before this frame is added and is clamped,
                        // e.g. 45 frames gives 0.5 and anything from 90 on gives 1.
                        float brightness = MathHelper.Clamp(mFrameCount / FADE_IN_DURATION, 0.0f, 1.0f);
                        DalviLin.GetGameplay().GetCurrentWorldLayer().SetPreDoorBrightness(brightness);

                        Vector2 currPos = DalviLin.GetGameplay().mCamera.GetPosition();

                        mFrameCount += elapsedFrames;

                        // Fraction of the 240-frame pan done, e.g. 120 frames gives 0.5;
                        // SmoothStep eases the camera in and out between the two points.
                        float complete = mFrameCount / mFrameTotal;
                        if (complete >= 1.0f)
                        {
                            // On completion the camera is snapped exactly to the target, so an
                            // overshoot of complete past 1 never shows, and then following and
                            // room clamping resume.
                            DalviLin.GetGameplay().mCamera.SetPosition(mCameraTargetPos);

                            DalviLin.GetGameplay().mCamera.Follow(mCharacter.GetSprite());
                            DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(true);

                            // The counters are reset for a 30-frame pause before changing state.
                            mFrameCount = 0.0f;
                            mFrameTotal = PAUSE_DURATION;
                            mSubState = THPrimordialSaveStationLoadSubState.PAUSE;
                        }
                        else
                        {
                            Vector2 camPos;
                            Vector2.SmoothStep(ref mCameraStartPos, ref mCameraTargetPos, complete, out camPos);
                            DalviLin.GetGameplay().mCamera.SetPosition(camPos);
                        }
                        break;
                }

                case THPrimordialSaveStationLoadSubState.PAUSE:
                    mFrameCount += elapsedFrames;
                    if (mFrameCount >= mFrameTotal)
                    {
                        // Coming from death inserts the save and message box; otherwise the
                        // station starts opening right away.
                        if (mCameFromDeathState)
                            mSubState = THPrimordialSaveStationLoadSubState.SAVE_GAME;
                        else
                        {
                            mSaveStation.Open();
                            mSubState = THPrimordialSaveStationLoadSubState.EGG_OPENS;                            
                        }
                    }
                    break;

                case THPrimordialSaveStationLoadSubState.SAVE_GAME:
                    // The save records the station's name and the bottom center of its bounding
                    // rectangle; the return value picks the completed or failed text key.
                    if (DalviLin.GetGameplay().SaveGame(mSaveStation.GetName(), mSaveStation.GetBoundingRect().GetBottomCenter()))
                        mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SAVE_COMPLETED"), 0, 0, DalviLin.mGame.mContent);
                    else
                        mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SAVE_FAILED"), 0, 0, DalviLin.mGame.mContent);

                    // The teletype effect is skipped so the whole message shows at once.
                    mMessageBox.Initialize();
                    mMessageBox.SkipTeletype();
                    mMessageBox.Open(true);

                    mSubState = THPrimordialSaveStationLoadSubState.MESSAGE_BOX;
                    break;

                case THPrimordialSaveStationLoadSubState.MESSAGE_BOX:
                    // The box is updated each frame until UpdateLoop returns anything but OPEN;
                    // clearing the field also stops Draw from drawing it.
                    if (mMessageBox.UpdateLoop(elapsedFrames) != THMessageboxResult.OPEN)
                    {
                        mMessageBox = null;

                        // A second 30-frame pause follows the message before the station opens.
                        mFrameCount = 0.0f;
                        mFrameTotal = PAUSE_DURATION;
                        mSubState = THPrimordialSaveStationLoadSubState.PAUSE2;
                    }
                    break;

                case THPrimordialSaveStationLoadSubState.PAUSE2:
                    mFrameCount += elapsedFrames;
                    if (mFrameCount >= mFrameTotal)
                    {
                        mSaveStation.Open();
                        mSubState = THPrimordialSaveStationLoadSubState.EGG_OPENS;
                    }
                    break;

                case THPrimordialSaveStationLoadSubState.EGG_OPENS:
                    // Waits for the station's own opening animation to reach OPEN before releasing
                    // the hero.
                    if (mSaveStation.GetState() == THPrimordialSaveStationState.OPEN)
                        mSubState = THPrimordialSaveStationLoadSubState.TRACE_HATCHES;
                    break;

                case THPrimordialSaveStationLoadSubState.TRACE_HATCHES:
                    {
                        // The stored save room position is the center of the room's pixel bounds,
                        // not the hero's position.
                        Point p = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds().Center;
                        DalviLin.mGame.GetCurrentSave().mSaveRoomPos = new Vector2(p.X, p.Y);
                        // The hero is added to the room, unpaused and given input back, and the
                        // button prompt hidden in Initialize is shown again before the state ends.
                        DalviLin.GetGameplay().GetCurrentRoom().AddHero(mCharacter);
                        mCharacter.SetPaused(false);
                        mCharacter.SetInputPaused(false);
                        DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);
                        return false;
                    }
            }
            return true;
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // The message box exists only between SAVE_GAME and its dismissal, and is drawn before
            // the base drawing.
            if (mMessageBox != null)
                mMessageBox.Draw(spriteBatch);

            return base.Draw(spriteBatch);
        }
    }
}
