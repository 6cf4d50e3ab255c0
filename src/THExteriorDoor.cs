/*
 * A door object whose prompt, animation, sound and drawing depend on its subtype from the map and
 * on whether its tile map group is Inside or Outside. A successful button prompt pushes a
 * THExteriorDoorTransition UI state and parks the door in WAIT_FOR_TRANSITION. Open, Close,
 * SetOpen, SetClosed, Reset and the Finished checks are internal entry points that change the
 * state from outside. UpdateInternal advances OPENING and CLOSING each frame. Bay and freight
 * elevator doors slide: mHeightPixels is the visible panel height, which DrawBG crops to and which
 * shrinks the prompt area. These two subtypes also follow a named power switch through
 * UpdatePowerState.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THExteriorDoor : DalviLinObject
    {
        protected enum DoorStates
        {
            CLOSED,
            OPENING,
            OPEN,
            CLOSING,
            WAIT_FOR_TRANSITION
        }

        protected enum DoorSubType
        {
            Hinged,
            Bay,
            FreightElevator,
            Doorway
        }

        /// <summary>
        /// Frames after Reset during which OnButtonPrompt refuses to start another transition.
        /// </summary>
        const float RESET_FRAMES = 10.0f;
        /// <summary>
        /// The sine argument in DrawBG reaches pi every 90 frames, so one full glow cycle takes 180
        /// frames.
        /// </summary>
        const float PULSE_DURATION = 90.0f;
        protected THMapObject mMapObject;
        THWorldLayerType mTileMapGroupType;

        protected DoorStates mState;
        protected DoorSubType mSubType;
        RectangleF mBounds;

        float mResetFrames;
        float mPulseFrames;

        // hack: keep track of how exposed we are
        protected float mHeightPixels;

        /// <summary>
        /// True unless a PowerSwitch property names a switch. Then it mirrors that switch's saved
        /// state, and a switch with no save data counts as off.
        /// </summary>
        protected bool mPowerOn;

        Vector4 mStartTint;
        Vector4 mEndTint;

        public THExteriorDoor(THMapObject mapObject, ContentManager content, THWorldLayerType groupType) : base(mapObject.GetBounds().Location)
        {
            mMapObject = mapObject;
            mTileMapGroupType = groupType;
            mBounds = mapObject.GetBounds();

            // A map object with no SubType is a hinged door.
            string subType = mapObject.GetProperty("SubType");
            // Enum.Parse ignores case and throws on an unknown SubType name.
            mSubType = string.IsNullOrEmpty(subType) ? DoorSubType.Hinged : (DoorSubType)Enum.Parse(typeof(DoorSubType), subType, true);

            mSprite = new THSprite(content, "Content/Art/Sprites/Packed/Doors.xml");
            mSprite.PlayAnimation(mapObject.GetProperty("IdleAnimation"), true);

            // Doors without a PowerSwitch are always powered. A doorway is always open; the
            // other doors start closed, the sliding ones with the panel fully down.
            mPowerOn = true;
            mState = mSubType == DoorSubType.Doorway ? DoorStates.OPEN : DoorStates.CLOSED;
            // Visible panel height in pixels: the full bounds height when closed, zero when open.
            mHeightPixels = mBounds.Height;

            // Inside doors pulse between full and half brightness.
            mStartTint = Vector4.One;
            mEndTint = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
        }

        #region UIHooks
        internal override THButtonPromptDetectionType GetButtonPromptDetectionType()
        {
            // A hinged door can be used whenever it has power, whatever its state. Sliding doors
            // and doorways can only be used once they are not CLOSED, and then with the
            // BOUNDS_CONTAINS_HERO_VISUAL test.
            switch (mSubType)
            {
            case DoorSubType.Hinged:
                if (mPowerOn)
                {
                    return THButtonPromptDetectionType.BOUNDS_CONTAINS_HERO_CENTER;
                }
                else
                {
                    return THButtonPromptDetectionType.NONE;
                }

            case DoorSubType.Bay:
            case DoorSubType.FreightElevator:
            case DoorSubType.Doorway:
                if (mState != DoorStates.CLOSED)
                {
                    return THButtonPromptDetectionType.BOUNDS_CONTAINS_HERO_VISUAL;
                }
                return THButtonPromptDetectionType.NONE;
            }

            return THButtonPromptDetectionType.NONE;
        }

        internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
        {
            // The prompt key depends on the group the door was created in: Inside doors offer
            // exit, the rest offer enter.
            if (mTileMapGroupType == THWorldLayerType.Inside)
            {
                text = "PROMPT_EXIT";
            }
            else
            {
                text = "PROMPT_ENTER";
            }
            action = THInputActions.Up;

            positioningType = THButtonPromptPositioningType.ABOVE_OBJECT;
            offset = new Vector2(0, 8);
        }

        internal override bool OnButtonPrompt(THInputActions action)
        {
            if (action == THInputActions.Up)
            {
                THHero hero = DalviLin.GetGameplay().GetHero();
                // Refused during the Reset cooldown, or while the hero is paused or not idle;
                // returning false leaves the prompt unhandled.
                if (mResetFrames <= 0.0f && !hero.GetPaused() && hero.GetStateType() == THHeroStates.IDLE)
                {
                    THExteriorDoorTransition state = new THExteriorDoorTransition(this, hero);
                    DalviLin.mGame.AddUIState(state);
                    // WAIT_FOR_TRANSITION has no update logic, so the door holds still until a
                    // call such as Reset, Open or SetOpen changes the state.
                    mState = DoorStates.WAIT_FOR_TRANSITION;
                    return true;
                }
            }
            return false;
        }
        #endregion UIHooks

        #region Public Methods

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Entering a room snaps sliding doors to the current power state with no animation.
            // The null name makes any switch apply.
            UpdatePowerState(false, null);
        }

        internal override void UpdatePowerState(bool doFade, string switchName)
        {
            string switchNameFromMapObject = mMapObject.GetProperty("PowerSwitch");
            if (switchNameFromMapObject != null)
            {

                // A named switch change only matters when it is this door's PowerSwitch. A null
                // name always re-reads the saved state.
                if (switchName != null && switchName != switchNameFromMapObject)
                {
                    // this switch change does not apply to us
                    return;
                }

                THSwitchSaveData switchData = DalviLin.mGame.GetCurrentSave().GetSwitchData(switchNameFromMapObject);

                if (switchData != null)
                {
                    mPowerOn = switchData.mOnOff;
                }
                else
                {
                    mPowerOn = false;
                }
            }

            // Only sliding doors move their panel with power. doFade animates through Open or
            // Close; otherwise the panel jumps straight to its end state.
            if (mSubType == DoorSubType.Bay || mSubType == DoorSubType.FreightElevator)
            {
                if (mPowerOn)
                {
                    if (doFade)
                    {
                        Open();
                    }
                    else
                    {
                        SetOpen();
                    }
                }
                else
                {
                    if (doFade)
                    {
                        Close();
                    }
                    else
                    {
                        SetClosed();
                    }
                }
            }
        }

        public override RectangleF GetBoundingRect()
        {
            return mBounds;
        }

        public override RectangleF GetButtonPromptBoundingRect()
        {
            if (mSubType == DoorSubType.Bay || mSubType == DoorSubType.FreightElevator)
            {
                // For sliding doors the prompt area is the opening below the panel. For example,
                // bounds height 48 with 16 pixels of panel showing gives a rectangle starting 16
                // lower and 32 tall. Fully closed, it has zero height.
                RectangleF result = mBounds;

                result.Y += mHeightPixels;
                result.Height -= mHeightPixels;

                return result;
            }
            else
            {
                return mBounds;
            }
        }


        public THMapObject GetMapObject()
        {
            return mMapObject;
        }

        internal override string GetName()
        {
            return mMapObject.mName;
        }

        internal void Open()
        {
            // Doorways have no opening animation and are set open at once.
            if (mSubType == DoorSubType.Doorway)
            {
                SetOpen();
                return;
            }

            // OpenAnimation plays forward. For sliding doors, each keyframe change then lifts the
            // panel one pixel in UpdateInternal.
            if (mSprite != null)
            {
                string anim = mMapObject.GetProperty("OpenAnimation");
                mSprite.SetReverse(false);
                mSprite.PlayAnimation(anim, false);
                mState = DoorStates.OPENING;
            }
            switch (mSubType)
            {
            case DoorSubType.Hinged:
                DalviLin.mGame.mAudio.mOpenDoorSound.Play(mPosition);
                break;
            case DoorSubType.Bay:
            case DoorSubType.FreightElevator:
                // The loop sound is started and resumed here. SetOpen or SetClosed stops it when
                // the panel reaches an end.
                DalviLin.mGame.mAudio.mBayDoorOpenLoopSound.Play(mPosition);
                DalviLin.mGame.mAudio.mBayDoorOpenLoopSound.Resume();
                break;
            }
        }

        internal void Close()
        {
            if (mSubType == DoorSubType.Doorway)
                return; // Always open

            // Calls while already closed or closing are ignored, so the close animation and sound
            // do not restart.
            if (mState != DoorStates.CLOSED && mState != DoorStates.CLOSING)
            {
                mState = DoorStates.CLOSING;
                switch (mSubType)
                {
                case DoorSubType.Hinged:
                    {
                        string anim = mMapObject.GetProperty("CloseAnimation");
                        mSprite.PlayAnimation(anim, true);
                        DalviLin.mGame.mAudio.mCloseDoorSound.Play(mPosition);
                    }
                    break;

                case DoorSubType.Bay:
                case DoorSubType.FreightElevator:
                    {
                        // Sliding doors close by playing the opening animation in reverse, and
                        // UpdateInternal lowers the panel one pixel per keyframe change.
                        mSprite.SetReverse(true);
                        string anim = mMapObject.GetProperty("OpenAnimation");
                        mSprite.PlayAnimation(anim, false);
                        DalviLin.mGame.mAudio.mBayDoorOpenLoopSound.Play(mPosition);
                        DalviLin.mGame.mAudio.mBayDoorOpenLoopSound.Resume();
                    }
                    break;
                }

            }
        }

        internal void SetOpen()
        {
            mState = DoorStates.OPEN;
            if (mSubType == DoorSubType.Bay || mSubType == DoorSubType.FreightElevator)
            {
                DalviLin.mGame.mAudio.mBayDoorOpenLoopSound.Pause();
                DalviLin.mGame.mAudio.mBayDoorOpenLoopSound.Stop();
                mSprite.PlayAnimation(mMapObject.GetProperty("IdleAnimation"), true);
            }
            // Panel fully up, which also gives the prompt the whole door bounds.
            mHeightPixels = 0;
        }

        internal void SetClosed()
        {
            mState = DoorStates.CLOSED;
            if (mSubType == DoorSubType.Bay || mSubType == DoorSubType.FreightElevator)
            {
                DalviLin.mGame.mAudio.mBayDoorOpenLoopSound.Pause();
                DalviLin.mGame.mAudio.mBayDoorOpenLoopSound.Stop();
                mSprite.PlayAnimation(mMapObject.GetProperty("IdleAnimation"), true);
            }
            // Panel fully down, the same as the starting state.
            mHeightPixels = mBounds.Height;
        }

        internal bool FinishedOpening()
        {
            return mState == DoorStates.OPEN;
        }

        internal bool FinishedClosing()
        {
            // Doorways never close, so any wait for a close finishes at once.
            if (mSubType == DoorSubType.Doorway)
            {
                return true;
            }
            return mState == DoorStates.CLOSED;
        }

        #endregion

        #region Protected Methods
        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);

            // The pulse timer runs even while paused, so the glow never freezes. The cooldown and
            // the opening and closing states only advance when unpaused.
            mPulseFrames += elapsedFrames;
            if (!mPaused)
            {
                mResetFrames -= elapsedFrames;
                if (mResetFrames <= 0.0f) mResetFrames = 0.0f;

                THHero hero = DalviLin.GetGameplay().GetHero();

                switch (mState)
                {
                case DoorStates.OPENING:
                    switch (mSubType)
                    {
                    case DoorSubType.Hinged:
                        if (mSprite.IsFinished())
                        {
                            SetOpen();
                        }
                        break;

                    case DoorSubType.Bay:
                    case DoorSubType.FreightElevator:
                    default:
                        {
                            // The panel moves one pixel per sprite keyframe change, not per frame,
                            // so door speed follows the animation; a 48-pixel panel needs 48
                            // keyframe changes.
                            if (mSprite.GetKeyFrameIndex() != mSprite.GetPreviousFrameIndex())
                            {
                                mHeightPixels -= 1;
                            }
                            if (mHeightPixels <= 0)
                            {
                                SetOpen();
                                DalviLin.mGame.mAudio.mSlidingDoorHitTopSound.Play(mPosition);
                            }
                        }
                        break;
                    }
                    break;

                case DoorStates.CLOSING:
                    switch (mSubType)
                    {
                    case DoorSubType.Hinged:
                        if (mSprite.IsFinished())
                        {
                            // Hinged doors become CLOSED directly once the close animation has
                            // finished.
                            mState = DoorStates.CLOSED;
                        }
                        break;

                    case DoorSubType.Bay:
                    case DoorSubType.FreightElevator:
                    default:
                        {
                            if (mSprite.GetKeyFrameIndex() != mSprite.GetPreviousFrameIndex())
                            {
                                mHeightPixels += 1;
                                // This check sits inside the keyframe test, so a closing panel
                                // only finishes on a frame where a keyframe changes.
                                if (mHeightPixels >= mBounds.Height)
                                {
                                    SetClosed();
                                    DalviLin.mGame.mAudio.mSlidingDoorHitTopSound.Play(mPosition);
                                }
                            }
                        }
                        break;
                    }
                    break;
                case DoorStates.CLOSED:
                case DoorStates.OPEN:
                case DoorStates.WAIT_FOR_TRANSITION:
                default:
                    break;
                }
            }
        }

        internal void Reset()
        {
            // Replays the idle animation when one is set, starts the RESET_FRAMES cooldown and
            // returns non-doorway doors to CLOSED, without changing mHeightPixels.
            string idleAnim = GetMapObject().GetProperty("IdleAnimation");
            if (!string.IsNullOrEmpty(idleAnim))
            {
                GetSprite().PlayAnimation(idleAnim, true);
            }
            mResetFrames = RESET_FRAMES;
            if (mSubType != DoorSubType.Doorway)
            {
                mState = DoorStates.CLOSED;
            }
        }

        public override void DrawBG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            switch (mSubType)
            {
            case DoorSubType.Doorway:
                if (mTileMapGroupType == THWorldLayerType.Outside)
                {
                    // Draw this in the FG
                    return;
                }
                break;

            case DoorSubType.Bay:
            case DoorSubType.FreightElevator:
                if (mState == DoorStates.OPEN)
                {// Open bays are just BG masks
                    return;
                }
                break;
            }

            // The passed-in effect is replaced by the shared sprite effect. Its technique is then
            // picked by Inside or Outside.
            effect = DalviLin.mGame.GetSpriteEffect();
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

            BlendState blendState;
            if (mTileMapGroupType == THWorldLayerType.Inside)
            {
                effect.CurrentTechnique = effect.Techniques["DoorGlowingTechnique"];
                blendState = DalviLin.mGraphics.GetBlendState(THRenderType.START);
                // The sine is mapped from -1..1 to 0..1 and blends the tint from full white toward
                // half brightness. At 45 frames the pulse is 1 and the tint is the half-bright
                // end; at 0 frames the pulse is 0.5, halfway between.
                float pulse = (float)Math.Sin(mPulseFrames / PULSE_DURATION * MathHelper.Pi);
                pulse = (pulse + 1.0f) * 0.5f;
                Vector4 tint = Vector4.Lerp(mStartTint, mEndTint, pulse);
                mSprite.SetTint(tint);
            }
            else
            {
                effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                blendState = DalviLin.mGraphics.GetBlendState(THRenderType.Alpha);
            }

            spriteBatch.Begin(SpriteSortMode.Deferred, blendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);

            Vector2 origin = mSprite.GetOrigin();
            Texture2D atlas = ((THSprite)mSprite).GetTexture();
            RectangleF sourceRect = (RectangleF)((THSprite)mSprite).GetCurrentFrame().GetSourceRect();
            // Only the top mHeightPixels source rows are drawn, so the panel's lower edge rises as
            // the door opens.
            if (mSubType == DoorSubType.FreightElevator || mSubType == DoorSubType.Bay)
            {
                // Cut off based
                sourceRect.Height = mHeightPixels;
            }

            float pixelClamp = DalviLin.GetGameplay().GetCamera().GetPixelClamp();
            // Position is truncated to a multiple of the camera pixel clamp. For example, clamp 2
            // and X 13.7 gives 6.85, truncated to 6, so it is drawn at 12.
            Vector2 snappedPos = new Vector2((int)(mPosition.X / pixelClamp), (int)(mPosition.Y / pixelClamp)) * pixelClamp;
            spriteBatch.Draw(atlas, snappedPos, sourceRect, mSprite.GetTint(), mSprite.GetAngle(), origin, 1.0f, mSprite.GetFlip(), 0.0f);

            spriteBatch.End();
        }
        #endregion
    }
}
