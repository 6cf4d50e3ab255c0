/*
 * Runs a save at an apocalypse save station while the hero is frozen. The HUD save icon slides up
 * from y = 432 over 12 frames and plays its save animation; then the game is saved and a success
 * or failure message box is shown. Dismissing the box gives control back to the hero, and the icon
 * slides out over 12 frames before the state ends. Sub states run strictly in declaration order,
 * with mFrameCount timing both slides.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    // state that allows hero to save their game.
    internal class THApocalypseSaveStationSaveState : DalviLinState
    {
        // save state sub states.
        private enum THApocalypseSaveStationSaveSubState
        {
            ICON_SLIDE_IN = 0,
            SHOW_SAVE_ICON,
            SAVE_GAME,
            MESSAGE_BOX,
            ICON_SLIDE_OUT
        }

        // save icon timing constants.
        private float mSaveIconStartY = 432.0f;
        /// <summary>
        /// Both slides ease between this HUD position and y = 432.
        /// </summary>
        private float mSaveIconEndY = THHUD.SAVE_ICON_POS.Y;

        // state.
        private THApocalypseSaveStationSaveSubState mSubState;
        /// <summary>
        /// Starts at 0 for the slide in, and is reset to 0 before the slide out.
        /// </summary>
        private float mFrameCount;
        /// <summary>
        /// The character is stored as THCharacter but cast to THHero for input pausing, so it must
        /// be a hero.
        /// </summary>
        private THCharacter mCharacter;
        private THApocalypseSaveStation mSaveStation;

        // intn'l access.
        private THMessageBox mMessageBox;
        private THUISprite mSaveIcon;
        private THSprite mSaveSprite;

        // constructor.
        public THApocalypseSaveStationSaveState(THCharacter character, THApocalypseSaveStation saveStation, DalviLinState nextState)
        {
            mCharacter = character;
            mSaveStation = saveStation;
            mNextState = nextState;
        }
        
        // initialize.
        public override void Initialize()
        {
            // begin sliding in icon.
            mSaveIcon = DalviLin.GetGameplay().GetHUD().GetSaveIcon();
            mSaveIcon.SetVisible(true);
            mSaveSprite = mSaveIcon.GetSprite();
            // The animation starts with the slide in; SHOW_SAVE_ICON waits for it to finish.
            mSaveSprite.PlayAnimation("SaveAnimation", true);

            // slide in icon.
            DalviLin.mGame.mAudio.mWindowSlideSound.Play();
            mSubState = THApocalypseSaveStationSaveSubState.ICON_SLIDE_IN;

            // The station's duration scale is set to 0.4 for this save; the load state sets it
            // back to 1.
            mSaveStation.SetDurationScale(0.4f);

            // pause hero.
            mCharacter.SetPaused(true);
            ((THHero)mCharacter).SetInputPaused(true);
            DalviLin.GetGameplay().GetButtonPrompt().SetVisible(false);

            base.Initialize();
        }

        // update game state.
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // update save state sub state.
            switch (mSubState)
            {
                case THApocalypseSaveStationSaveSubState.ICON_SLIDE_IN:
                {
                    // wait for a suitable amount of time, as determined above, before saving.
                    mFrameCount += elapsedFrames;
                    // The count is clamped at 12 so t stays within 0 to 1. Example: after 3
                    // frames, t = 0.25.
                    if (mFrameCount >= 12.0f)
                    {
                        mFrameCount = 12.0f;
                        mSubState = THApocalypseSaveStationSaveSubState.SHOW_SAVE_ICON;
                    }

                    // interpolate position of icon.
                    float t = mFrameCount / 12.0f;
                    Vector2 curPos = mSaveIcon.GetPosition();
                    curPos.Y = MathHelper.SmoothStep(mSaveIconStartY, mSaveIconEndY, t);
                    mSaveIcon.SetPosition(curPos);
                    break;
                }

                case THApocalypseSaveStationSaveSubState.SHOW_SAVE_ICON:
                {
                    // wait for animation to end.
                    if (mSaveSprite.IsFinished())
                    {
                        mSubState = THApocalypseSaveStationSaveSubState.SAVE_GAME;
                    }
                    break;
                }

                case THApocalypseSaveStationSaveSubState.SAVE_GAME:
                {
                    // save the game and play the appropriate message box.
                    if (DalviLin.GetGameplay().SaveGame(mSaveStation.GetName(), mSaveStation.GetIntakePos()))
                    {
                        DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                        mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SAVE_COMPLETED"), 0, 0, DalviLin.mGame.mContent);
                    }
                    else
                    {
                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                        mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SAVE_FAILED"), 0, 0, DalviLin.mGame.mContent);
                    }
                    // The box's own open and close sounds are turned off, and the teletype effect
                    // is skipped so the full text shows at once.
                    mMessageBox.SetPlayCloseSound(false);
                    mMessageBox.SetPlayOpenSound(false);
                    mMessageBox.Initialize();
                    mMessageBox.SkipTeletype();
                    mMessageBox.Open();
                    mSubState = THApocalypseSaveStationSaveSubState.MESSAGE_BOX;
                    break;
                }

                case THApocalypseSaveStationSaveSubState.MESSAGE_BOX:
                {
                    // Any result other than CONTINUE closes the box. The hero is unpaused here, so
                    // they can move while the icon slides away.
                    if (mMessageBox.UpdateLoop(elapsedFrames) != THMessageboxResult.CONTINUE)
                    {
                        mMessageBox = null;
                        mFrameCount = 0;
                        mCharacter.SetPaused(false);
                        ((THHero)mCharacter).SetInputPaused(false);
                        DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);

                        mSubState = THApocalypseSaveStationSaveSubState.ICON_SLIDE_OUT;
                        DalviLin.mGame.mAudio.mWindowSlideSound.Play();
                    }
                    break;
                }

                case THApocalypseSaveStationSaveSubState.ICON_SLIDE_OUT:
                {
                    // wait for a suitable amount of time, as determined above, before saving.
                    mFrameCount += elapsedFrames;
                    // Once the icon is back at 432 it is hidden and the state ends. Returning
                    // false here is the only exit.
                    if (mFrameCount >= 12.0f)
                    {
                        mFrameCount = 12.0f;

                        // turn off icon.
                        mSaveIcon.SetVisible(false);
                        return false;
                    }

                    // interpolate position of icon.
                    float t = mFrameCount / 12.0f;
                    Vector2 curPos = mSaveIcon.GetPosition();
                    curPos.Y = MathHelper.SmoothStep(mSaveIconEndY, mSaveIconStartY, t);
                    mSaveIcon.SetPosition(curPos);
                    break;
                }
            }
            // update base state.
            return true;
        }

        // draw state.
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // draw message box.
            if (mMessageBox != null)
            {
                // The box exists only between SAVE_GAME and its dismissal, hence the null check.
                mMessageBox.Draw(spriteBatch);
            }

            return base.Draw(spriteBatch);
        }
    }
}
