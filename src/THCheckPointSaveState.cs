/*
 * Saves the game at a checkpoint while sliding a save icon onto the HUD and back off. Initialize
 * writes the location into the current save data. The world name goes to the main field if the
 * character is the gameplay's Indra and to the drone field otherwise. Room, point, area and
 * position go to the main fields outside the Breach layer and to the breach fields inside it.
 * Update then slides the icon in, waits for its animation to finish, writes the save and settings
 * files in a single frame, and slides the icon out before returning false.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THCheckPointSaveState : DalviLinState
    {
        private enum THCheckPointSaveSubState
        {
            ICON_SLIDE_IN,
            SHOW_SAVE_ICON,
            SAVE_GAME,
            ICON_SLIDE_OUT,
        }
        public const float SLIDE_DURATION = 12.0f;

        private THCheckPointSaveSubState mSubState;
        private float mFrameCount = 0.0f;
        
        /// <summary>
        /// The slide runs from y 432 to the HUD's save-icon y and back; only Y changes, and X keeps
        /// the icon's current value.
        /// </summary>
        private float mSaveIconStartY = 432.0f;
        private float mSaveIconEndY = THHUD.SAVE_ICON_POS.Y;

        private THCharacter mCharacter = null;

        THUISprite mSaveIcon = null;
        THSprite mSaveSprite = null;

        THTriggerRegion mCheckPoint;

        public THCheckPointSaveState(THCharacter character, THTriggerRegion checkPoint, DalviLinState nextState)
        {
            mCharacter = character;
            mCheckPoint = checkPoint;
            mNextState = nextState;
        }

        public override void Initialize()
        {
            mSaveIcon = DalviLin.GetGameplay().GetHUD().GetSaveIcon();
            mSaveIcon.SetVisible(true);
            mSaveSprite = mSaveIcon.GetSprite();
            mSaveSprite.PlayAnimation("SaveAnimation", true);

            DalviLin.mGame.mAudio.mWindowSlideSound.Play();

            mSubState = THCheckPointSaveSubState.ICON_SLIDE_IN;

            // The stored position is the centre of the current room's pixel bounds, not the
            // character's or the checkpoint's position.
            Point center = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds().Center;
            if (mCharacter == DalviLin.GetGameplay().GetIndra())
            {
                DalviLin.mGame.GetCurrentSave().mSaveWorld = DalviLin.GetGameplay().GetCurrentWorldLayer().GetName();
            }
            else
            {
                DalviLin.mGame.GetCurrentSave().mDroneSaveWorld = DalviLin.GetGameplay().GetCurrentWorldLayer().GetName();
            }

            THArea saveArea = DalviLin.GetGameplay().GetCurrentArea();

            if (DalviLin.GetGameplay().GetCurrentWorldLayerType() != THWorldLayerType.Breach)
            {
                DalviLin.mGame.GetCurrentSave().mSaveRoom = DalviLin.GetGameplay().GetCurrentRoom().GetName();
                DalviLin.mGame.GetCurrentSave().mSavePoint = mCheckPoint.GetMapObject().mName;
                if (saveArea != null)
                {
                    DalviLin.mGame.GetCurrentSave().mSaveArea = saveArea.GetName();
                }
                DalviLin.mGame.GetCurrentSave().mSaveRoomPos = new Vector2(center.X, center.Y);
            }
            else
            {
                DalviLin.mGame.GetCurrentSave().mBreachSaveRoom = DalviLin.GetGameplay().GetCurrentRoom().GetName();
                DalviLin.mGame.GetCurrentSave().mBreachSavePoint = mCheckPoint.GetMapObject().mName;
                if (saveArea != null)
                {
                    DalviLin.mGame.GetCurrentSave().mBreachSaveArea = saveArea.GetName();
                }
                DalviLin.mGame.GetCurrentSave().mBreachSaveRoomPos = new Vector2(center.X, center.Y);
            }

            // Indra's position, room and world are recorded whichever character triggered the
            // save.
            DalviLin.mGame.GetCurrentSave().SetIndraPos(DalviLin.GetGameplay().GetIndra().GetPosition(), DalviLin.GetGameplay().GetIndra().GetCurrentRoomName(), DalviLin.GetGameplay().GetIndra().GetCurrentWorldName());

            base.Initialize();
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            switch (mSubState)
            {
                case THCheckPointSaveSubState.ICON_SLIDE_IN:
                    // The count is clamped to 12 so t ends exactly at 1 and the icon lands on its
                    // end Y; at 6 frames t is 0.5 and SmoothStep puts the icon at the midpoint.
                    mFrameCount += elapsedFrames;
                    if (mFrameCount >= SLIDE_DURATION)
                    {
                        mFrameCount = SLIDE_DURATION;
                        mSubState = THCheckPointSaveSubState.SHOW_SAVE_ICON;
                    }

                    float t = mFrameCount / SLIDE_DURATION;
                    Vector2 newPos = mSaveIcon.GetPosition();
                    newPos.Y = MathHelper.SmoothStep(mSaveIconStartY, mSaveIconEndY, t);
                    mSaveIcon.SetPosition(newPos);

                    break;
                case THCheckPointSaveSubState.SHOW_SAVE_ICON:
                    // Waits for the save animation started in Initialize before writing anything.
                    if (mSaveSprite.IsFinished())
                    {
                        mSubState = THCheckPointSaveSubState.SAVE_GAME;
                    }
                    break;
                case THCheckPointSaveSubState.SAVE_GAME:
                    // Results are cleared first so the check below reflects only these two writes.
                    // On any failure the dirty flag is reset, and only an out-of-disk-space result
                    // shows a dialog.
                    THSaveManager.ClearResults();
                    DalviLin.mGame.GetSaveManager().SaveGame(DalviLin.mGame.GetCurrentSave(), DalviLin.mGame.GetCurrentSaveIndex());
                    DalviLin.mGame.GetSaveManager().SaveObject(DalviLin.mGame.GetSettingsData(), "Settings.xml");
                    if (THSaveManager.GetSaveResult() != THSaveResult.Ok)
                    {
                        THSaveManager.mSaveResultDirty = false;
                        if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
                        {
                            THSaveManager.DisplayOutOfSpaceDialog();
                        }
                    }
                    // The counter restarts for the slide out, which mirrors the slide in with
                    // start and end swapped.
                    mFrameCount = 0;
                    mSubState = THCheckPointSaveSubState.ICON_SLIDE_OUT;
                    DalviLin.mGame.mAudio.mWindowSlideSound.Play();
                    break;
                case THCheckPointSaveSubState.ICON_SLIDE_OUT:
                    mFrameCount += elapsedFrames;
                    if (mFrameCount >= SLIDE_DURATION)
                    {
                        mFrameCount = SLIDE_DURATION;

                        // The icon is hidden once it has slid back, and the state ends here.
                        mSaveIcon.SetVisible(false);
                        return false;
                    }

                    t = mFrameCount / SLIDE_DURATION;
                    newPos = mSaveIcon.GetPosition();
                    newPos.Y = MathHelper.SmoothStep(mSaveIconEndY, mSaveIconStartY, t);
                    mSaveIcon.SetPosition(newPos);
                    break;
            }
            return true;
        }

        public override RenderTarget2D Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            return (base.Draw(spriteBatch));
        }

    }
}
