/*
 * Runs the save sequence when the hero uses a primordial save station. Initialize makes the
 * station close and pauses the hero. Update waits until the station reports CLOSED, waits a
 * further pause, saves, plays a confirm or invalid sound and shows the result in a message box.
 * After the box is dismissed, the station reopens, and once it reports OPEN the hero is unpaused
 * and Update returns false to end the state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    class THPrimordialSaveStationSaveState : DalviLinState
    {
        /// <summary>
        /// Public and static, so any code can change it for every instance; counted in frames
        /// against mFrameCount, which starts at zero and is never reset, so each instance pauses
        /// once.
        /// </summary>
        public static float PAUSE_DURATION = 30.0f;

        private enum THPrimordialSaveStationSaveSubState
        {
            EGG_CLOSES,
            PAUSE,
            SAVE_GAME,
            MESSAGE_BOX,
            EGG_OPENS,
            TRACE_HATCHES,
        }

        THPrimordialSaveStationSaveSubState mSubState;
        float mFrameCount;
        /// <summary>
        /// Typed as THCharacter, but Initialize and TRACE_HATCHES cast it to THHero, so the
        /// character passed in must be a hero or the cast throws.
        /// </summary>
        THCharacter mCharacter;
        THPrimordialSaveStation mSaveStation;
        THMessageBox mMessageBox;

        public THPrimordialSaveStationSaveState(THCharacter character,
            THPrimordialSaveStation saveStation,
            DalviLinState nextState)
        {
            mCharacter = character;
            mSaveStation = saveStation;
            mNextState = nextState;
        }

        public override void Initialize()
        {
            mSubState = THPrimordialSaveStationSaveSubState.EGG_CLOSES;

            // The station is forced open first so Close always animates from the open state; the
            // duration scale is half the 1.0 the load sequence uses.
            mSaveStation.SetOpen();
            mSaveStation.SetDurationScale(0.5f);
            mSaveStation.Close();

            // Both the character and its input stay paused until TRACE_HATCHES.
            mCharacter.SetPaused(true);
            ((THHero)mCharacter).SetInputPaused(true);

            base.Initialize();
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            switch (mSubState)
            {
                case THPrimordialSaveStationSaveSubState.EGG_CLOSES:
                    // Waits for the closing animation to finish before counting the pause.
                    if (mSaveStation.GetState() == THPrimordialSaveStationState.CLOSED)
                        mSubState = THPrimordialSaveStationSaveSubState.PAUSE;
                    break;

                case THPrimordialSaveStationSaveSubState.PAUSE:
                    mFrameCount += elapsedFrames;
                    if (mFrameCount >= PAUSE_DURATION)
                        mSubState = THPrimordialSaveStationSaveSubState.SAVE_GAME;
                    break;

                case THPrimordialSaveStationSaveSubState.SAVE_GAME:
                    // The save uses the station's name and the bottom center of its bounding
                    // rectangle; success and failure each get their own sound and text key.
                    if (DalviLin.GetGameplay().SaveGame(mSaveStation.GetName(), mSaveStation.GetBoundingRect().GetBottomCenter()))
                    {
                        DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                        mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SAVE_COMPLETED"), 0, 0, DalviLin.mGame.mContent);
                    }
                    else
                    {
                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                        mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SAVE_FAILED"), 0, 0, DalviLin.mGame.mContent);
                    }

                    // The box's own open and close sounds are turned off, so the confirm or
                    // invalid sound played above is what the player hears.
                    mMessageBox.SetPlayCloseSound(false);
                    mMessageBox.SetPlayOpenSound(false);

                    
                    mMessageBox.Initialize();
                    // The teletype effect is skipped so the whole message shows at once.
                    mMessageBox.SkipTeletype();
                    mMessageBox.Open();

                    mSubState = THPrimordialSaveStationSaveSubState.MESSAGE_BOX;
                    break;

                case THPrimordialSaveStationSaveSubState.MESSAGE_BOX:
                    // Once UpdateLoop returns anything but OPEN, the box is dropped, which also
                    // stops Draw, and the station starts opening with no second pause.
                    if (mMessageBox.UpdateLoop(elapsedFrames) != THMessageboxResult.OPEN)
                    {
                        mMessageBox = null;

                        mSaveStation.Open();
                        mSubState = THPrimordialSaveStationSaveSubState.EGG_OPENS;
                    }
                    break;

                case THPrimordialSaveStationSaveSubState.EGG_OPENS:
                    // The hero stays frozen until the station's opening animation reports OPEN.
                    if (mSaveStation.GetState() == THPrimordialSaveStationState.OPEN)
                        mSubState = THPrimordialSaveStationSaveSubState.TRACE_HATCHES;
                    break;

                // Only pausing is undone here; unlike the load sequence, the hero is not re-added
                // to the room.
                case THPrimordialSaveStationSaveSubState.TRACE_HATCHES:
                    mCharacter.SetPaused(false);
                    ((THHero)mCharacter).SetInputPaused(false);

                    return false;
            }
            return true;
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            if (mMessageBox != null)
                mMessageBox.Draw(spriteBatch);

            return base.Draw(spriteBatch);
        }
    }
}
