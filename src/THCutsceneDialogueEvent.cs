/*
 * Runs one dialogue step of a cutscene. It shows a styled dialogue window with an optional tail,
 * and it can also show a background parallax set, timed sprites, sound cues, a camera path, music
 * changes and a full-screen colour fade. The constructor builds everything from the event data.
 * SetDialogueStyle creates and restyles the window, and the setters write into that same data and
 * restyle live. Each frame the owner calls Update, which moves a four-stage state machine and
 * returns false when the event is finished. It then calls Draw, which layers parallax, sprites,
 * the window and the fade overlay in that order.
 */
namespace WelveRex
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;

    internal class THCutsceneDialogueEvent : THCutsceneEvent
    {
        public static float BREATHER_DURATION = 25f;

        /// <summary>
        /// Owning cutscene; Update calls its UpdateAutoFacing every frame before doing anything
        /// else.
        /// </summary>
        private THCutsceneState mCutscene;
        private ContentManager mContent;

        /// <summary>
        /// Created by the first SetDialogueStyle call, which the constructor makes before any other
        /// use of the window; later style calls only restyle this same instance.
        /// </summary>
        private THDialogueWindow mDialogueWindow;

        private THCutsceneCharacter mCutsceneCharacter;

        /// <summary>
        /// Background drawn behind the sprites; null means no background, either from the "NONE"
        /// name or because neither this event nor the previous one named a set.
        /// </summary>
        private THParallaxSet mParallaxSet;
        /// <summary>
        /// Event-local camera over a 432x240 view, centred at (216, 120); parallax scrolling, the
        /// sprite shader's viewport parameters and mCameraTranslation all work against it.
        /// </summary>
        public THCamera mCamera;

        /// <summary>
        /// Shared event data; the setters below write straight into it, and Update re-reads the
        /// window bounds from it every frame.
        /// </summary>
        private THCutsceneDialogueEventData mDialogueData;

        private THCutsceneEventSubState mSubState;

        private Dictionary<string, THParallaxSet> mParallaxSetDictionary;

        private List<THCutsceneSprite> mEventSprites;

        /// <summary>
        /// Index of the next entry in mDialogueData.mSoundEvents to fire; it only moves forward.
        /// </summary>
        private int mSoundEventIndex;

        /// <summary>
        /// Frames since the event started; TIMED pacing, the timed fades in Draw and RequestEnd's
        /// jump to the fade-out all work from this value.
        /// </summary>
        private float mDurationCounter;
        /// <summary>
        /// Also counts frames since start, but RequestEnd never moves it, so the camera path, sound
        /// events and sprite timelines keep a steady clock.
        /// </summary>
        private float mAnimCounter;

        /// <summary>
        /// Fade progress for INPUT cutscenes, 0 fully faded and 1 fully shown; it rises during
        /// FADE_IN_DIALOGUE and falls during FADE_OUT.
        /// </summary>
        private float mFadeAmount;

        private Vector2 mTextPos = Vector2.Zero;
        /// <summary>
        /// Default rectangle, replaced in the constructor by the event's own mX, mY, mWidth and
        /// mHeight.
        /// </summary>
        private RectangleF mCurrentBounds = new RectangleF(48f, 176f, 384f, 180f);

        /// <summary>
        /// Builds the event in a fixed order: the cutscene character must be resolved before
        /// SetDialogueStyle reads its colours, and the style call must come before the tail setup
        /// because it creates mDialogueWindow. Music, the one-shot sound and the hero's facing
        /// change happen here, once, when the event is constructed.
        /// </summary>
        public THCutsceneDialogueEvent(
            THCutsceneState cutscene,
            THCutsceneDialogueEventData eventData,
            THCutsceneData cutsceneData,
            THCharacter character,
            ContentManager content,
            Dictionary<string, THParallaxSet> parallaxDictionary,
            string lastParallaxSet,
            bool usePromptCursor,
            bool isEditorEvent = false)
            : base(eventData, cutsceneData, character, isEditorEvent)
        {
            this.mCutscene = cutscene;
            this.mDialogueData = eventData;

            this.mContent = content;

            this.mParallaxSetDictionary = parallaxDictionary;

            this.mCutsceneCharacter = DalviLin.mGame.GetGameConstants().GetCutsceneCharacter(eventData.mCharacter);
            this.SetDialogueStyle(eventData.mStyle);

            if (this.mDialogueWindow.GetHasTail())
            {
                // Without a speaking character the tail points at the view centre, which is half
                // of the 432x240 camera bounds set below.
                Vector2 tailTarget = new Vector2(216, 120);
                if (this.mCharacter != null)
                {
                    tailTarget = this.mCharacter.GetMouthPosition();
                    // The mouth position is in world space; subtracting the gameplay camera's
                    // top-left turns it into a screen position, e.g. mouth (500, 300) with the
                    // camera at (400, 200) gives (100, 100).
                    tailTarget -= DalviLin.GetGameplay().GetCamera().GetTopLeft();
                }

                this.mDialogueWindow.SetTailTarget(tailTarget);
                this.mDialogueWindow.SetTailLength(this.mDialogueData.mTailLength);
                this.mDialogueWindow.SetTailRadius(this.mDialogueData.mTailRadius);
            }

            this.mEventSprites = new List<THCutsceneSprite>();

            this.mCamera = new THCamera();
            this.mCamera.SetBounds(432f, 240f);
            this.mCamera.SetPosition(216f, 120f);

            // Zero fade durations are raised to 0.001 because Update and Draw divide by them; the
            // near-zero value makes a fade finish on its first frame. The change is written into
            // the shared event data, so it persists.
            if (eventData.mFadeInDuration == 0f)
            {
                eventData.mFadeInDuration = 0.001f;
            }

            if (eventData.mFadeOutDuration == 0f)
            {
                eventData.mFadeOutDuration = 0.001f;
            }

            // The event's own set name wins, otherwise the previous event's set carries over, and
            // "NONE" in either place clears the background. A name missing from the dictionary
            // makes the indexer throw KeyNotFoundException.
            if (this.mParallaxSetDictionary != null && !string.IsNullOrEmpty(eventData.mParallaxSet))
            {
                if (eventData.mParallaxSet == "NONE")
                {
                    this.mParallaxSet = null;
                }
                else
                {
                    this.mParallaxSet = this.mParallaxSetDictionary[eventData.mParallaxSet];
                }
            }
            else if (!string.IsNullOrEmpty(lastParallaxSet))
            {
                if (lastParallaxSet == "NONE")
                {
                    this.mParallaxSet = null;
                }
                else
                {
                    this.mParallaxSet = this.mParallaxSetDictionary[lastParallaxSet];
                }
            }

            if (eventData.mSprites != null)
            {
                foreach (THCutsceneSpriteData data in eventData.mSprites)
                {
                    // Each sheet is loaded from the packed sprite folder. Beat lock, beat offset
                    // and time stretch are fixed here, while animation, scale and tint come later
                    // from THCutsceneSprite's keyframes.
                    THBaseSprite sprite = new THSprite(this.mContent, "Content/Art/Sprites/Packed/" + data.mSpriteSheet);
                    sprite.SetPosition(new Vector2(data.mX, data.mY));
                    sprite.SetLockToBeat(data.mLockToBeat);
                    sprite.SetBeatOffset(data.mBeatOffset);
                    sprite.SetTimeStretch(data.mTimeStretch);
                    THCutsceneSprite cutsceneSprite = new THCutsceneSprite(data, sprite);
                    this.mEventSprites.Add(cutsceneSprite);
                }
            }

            // The event's own rectangle replaces the field default; Update keeps re-applying these
            // values from the data every frame.
            RectangleF bounds = new RectangleF(eventData.mX, eventData.mY, eventData.mWidth, eventData.mHeight);
            this.mCurrentBounds = bounds;
            this.mDialogueWindow.Initialize(this.mCurrentBounds, eventData.mShowWindow, eventData.mPages, usePromptCursor);
            this.mDialogueWindow.Open(true);

            // An empty track name leaves the current music alone, "STOP" pauses it, and any other
            // name starts that song at full volume.
            if (!string.IsNullOrEmpty(eventData.mMusicTrack))
            {
                if (eventData.mMusicTrack != "STOP")
                {
                    DalviLin.mGame.mAudio.PlaySong(eventData.mMusicTrack, eventData.mLoopMusic, 0f, 0f);
                    DalviLin.mGame.mAudio.SetMusicVolume(1f);
                }
                else
                {
                    DalviLin.mGame.mAudio.PauseSong();
                }
            }

            if (!string.IsNullOrEmpty(eventData.mSoundEffect))
            {
                DalviLin.mGame.mAudio.CreateSoundEffect(eventData.mSoundEffect).Play();
            }

            // Hero facing is applied only during gameplay, and only when a facing other than None
            // is stored.
            if (DalviLin.IsGameplay() && eventData.mHeroFacingDir != THFacingDirs.None)
            {
                if (DalviLin.GetGameplay().GetHero() != null)
                {
                    DalviLin.GetGameplay().GetHero().SetFacing(eventData.mHeroFacingDir);
                }
            }

            // INPUT cutscenes start in the fade-in stage. Any other progression type starts in the
            // display stage, because its fades are computed in Draw from mDurationCounter instead.
            if (this.mCutsceneData.mProgressionType == THCutsceneProgressionType.INPUT)
            {
                THDebug.PrintVerbose(THLogPriority.DEBUG, "Fading in dialogue.");
                this.mSubState = THCutsceneEventSubState.FADE_IN_DIALOGUE;
            }
            else
            {
                THDebug.PrintVerbose(THLogPriority.DEBUG, "Displaying next dialogue event without fading in.");
                this.mSubState = THCutsceneEventSubState.DISPLAY_CURRENT_DIALOGUE;
            }
        }

        /// <summary>
        /// Only the window is shut down here; sprites and the parallax set are left as they are.
        /// </summary>
        internal override void Shutdown()
        {
            if (this.mDialogueWindow != null)
            {
                this.mDialogueWindow.Shutdown();
            }
        }

        /// <summary>
        /// Gathers the window look for a style into locals. It starts from defaults (white border
        /// and text on black, medium font, 30-frame vertical rollout, the standard open sound),
        /// overrides them for Speech, Thought or Ansible, and then pushes them into the window.
        /// Styles not listed in the switch keep the defaults. SetCharacter and the teletype setters
        /// call it again, so it must stay safe to repeat.
        /// </summary>
        internal void SetDialogueStyle(THCutsceneDialogueStyle style)
        {
            int bgHeight = 1;
            Color borderColor = Color.White;
            Color bgColor = Color.Black;
            Color textColor = Color.White;
            THFont font = DalviLin.mGame.GetMediumFont();
            bool teletype = this.mDialogueData.mDoTeletype;
            THSoundEffect sound = DalviLin.mGame.mAudio.mTeletypeBlipSound;
            bool useDialogFrame = false;
            THWindowOpenCloseStyle openStyle = THWindowOpenCloseStyle.VERTICAL_ROLLOUT;
            THWindowOpenCloseStyle closeStyle = THWindowOpenCloseStyle.VERTICAL_ROLLOUT;
            float openFrames = 30f;
            float closeFrames = 30f;
            THSoundEffect openSound = DalviLin.mGame.mAudio.mDialogOpenSound;
            THSoundEffect closeSound = null;
            bool drawDropShadow = false;
            switch (style)
            {
                case THCutsceneDialogueStyle.Speech:
                {
                    borderColor = this.mCutsceneCharacter.mSpeechBorderColor;
                    bgColor = this.mCutsceneCharacter.mSpeechBGColor;
                    textColor = this.mCutsceneCharacter.mSpeechTextColor;
                    drawDropShadow = true;
                    break;
                }

                case THCutsceneDialogueStyle.Thought:
                {
                    // Thought windows fade with alpha over the event's fade durations instead of
                    // rolling out. From the constructor a saved 0 still arrives here as 0, because
                    // the adjustment runs after this call; the window then opens and closes at
                    // once.
                    bgHeight = 0;
                    bgColor = this.mCutsceneCharacter.mThoughtBGColor;
                    textColor = this.mCutsceneCharacter.mThoughtTextColor;
                    openSound = DalviLin.mGame.mAudio.CreateSoundEffect(this.mCutsceneCharacter.mThoughtOpenSoundEffect, 2);
                    openStyle = THWindowOpenCloseStyle.ALPHA_FADE;
                    closeStyle = THWindowOpenCloseStyle.ALPHA_FADE;
                    openFrames = this.mDialogueData.mFadeInDuration;
                    closeFrames = this.mDialogueData.mFadeOutDuration;
                    useDialogFrame = true;
                    break;
                }

                case THCutsceneDialogueStyle.Ansible:
                {
                    borderColor = this.mCutsceneCharacter.mAnsibleBorderColor;
                    bgColor = this.mCutsceneCharacter.mAnsibleBGColor;
                    textColor = this.mCutsceneCharacter.mAnsibleTextColor;
                    font = DalviLin.mGame.GetMediumMonoFont();
                    drawDropShadow = true;

                    // For this one character the teletype blip is replaced by the keyboard sound.
                    if (this.mCutsceneCharacter.mName == "Indra")
                    {
                        sound = DalviLin.mGame.mAudio.mKeyboardSound;
                    }
                    break;
                }
            }

            // The window is built only on the first call, so useDialogFrame and drawDropShadow
            // take effect only then. Switching style later changes colours, font, timing and
            // sounds through SetStyle, but not the frame or the drop shadow.
            if (this.mDialogueWindow == null)
            {
                this.mDialogueWindow = new THDialogueWindow(this.mContent, font, useDialogFrame, drawDropShadow);
            }

            this.mDialogueWindow.SetStyle(bgHeight, borderColor, bgColor, textColor, font, teletype, openStyle, closeStyle, openFrames, closeFrames, openSound, closeSound);
            this.mDialogueWindow.SetPlayTeletypeSound(this.mDialogueData.mPlayTeletypeSound, sound);
            // Closing is always silent for dialogue windows; closeSound is also left null.
            this.mDialogueWindow.SetPlayCloseSound(false);
        }

        public THParallaxSet GetParallaxSet()
        {
            return this.mParallaxSet;
        }

        public RectangleF GetBounds()
        {
            return this.mCurrentBounds;
        }

        public bool IsWindowOpen()
        {
            return this.mDialogueWindow.IsOpen();
        }

        internal void CloseWindow(bool playSound)
        {
            this.mDialogueWindow.Close(playSound);
        }

        /// <summary>
        /// Ends the event from outside by the same exit routes that a button press takes in Update.
        /// A request made while already in FADE_OUT or END is ignored, so repeated calls add
        /// nothing. Progression types other than INPUT and TIMED are not affected.
        /// </summary>
        internal override void RequestEnd()
        {
            if (this.mSubState != THCutsceneEventSubState.FADE_OUT && this.mSubState != THCutsceneEventSubState.END)
            {
                if (this.mCutsceneData.mProgressionType == THCutsceneProgressionType.INPUT)
                {
                    if (this.mDialogueData.mDoFadeOut)
                    {
                        this.mSubState = THCutsceneEventSubState.FADE_OUT;
                    }
                    else
                    {
                        if (this.mDialogueData.mShowWindow)
                        {
                            this.mDialogueWindow.Close(false);
                        }

                        this.mSubState = THCutsceneEventSubState.END;
                    }
                }
                else if (this.mCutsceneData.mProgressionType == THCutsceneProgressionType.TIMED)
                {
                    if (this.mDialogueData.mShowWindow)
                    {
                        this.mDialogueWindow.Close(false);
                        this.mSubState = THCutsceneEventSubState.END;
                    }
                    else
                    {
                        // A timed event without a window has no close animation, so the counter
                        // jumps to where the fade-out starts and the sub-state stays as it is. The
                        // event then finishes through the timeout check at the top of Update. For
                        // example, duration 300 and fade-out 60 set the counter to 240, which
                        // leaves 60 frames of fade in Draw.
                        this.mDurationCounter = this.mDialogueData.mDuration - this.mDialogueData.mFadeOutDuration;
                    }
                }
            }
        }

        internal void LoadPage(THCutscenePage page)
        {
            if (this.mDialogueWindow != null)
            {
                this.mDialogueWindow.LoadPage(page);
            }
        }

        internal void OnLanguageChanged()
        {
            if (this.mDialogueWindow != null)
            {
                this.mDialogueWindow.OnLanguageChanged();
            }
        }

        internal void OnPageTextUpdated(THCutscenePage page)
        {
            if (this.mDialogueWindow != null)
            {
                this.mDialogueWindow.OnPageTextUpdated(page);
            }
        }

        /// <summary>
        /// The value is re-read from the data, so mTailLength must be updated before this is
        /// called; the same holds for OnTailRadiusChanged.
        /// </summary>
        internal void OnTailLengthChanged()
        {
            if (this.mDialogueWindow != null)
            {
                this.mDialogueWindow.SetTailLength(this.mDialogueData.mTailLength);
            }
        }

        internal void OnTailRadiusChanged()
        {
            if (this.mDialogueWindow != null)
            {
                this.mDialogueWindow.SetTailRadius(this.mDialogueData.mTailRadius);
            }
        }

        /// <summary>
        /// Writes the new name into the data, resolves its cutscene character and reapplies the
        /// current style, so colours, font and sounds follow the new speaker.
        /// </summary>
        internal void SetCharacter(string character)
        {
            this.mDialogueData.mCharacter = character;

            this.mCutsceneCharacter = DalviLin.mGame.GetGameConstants().GetCutsceneCharacter(character);
            this.SetDialogueStyle(this.mDialogueData.mStyle);
        }

        /// <summary>
        /// The teletype flags are read inside SetDialogueStyle, so the whole style is reapplied to
        /// push the new value to the window; SetPlayTeletypeSound works the same way.
        /// </summary>
        internal void SetDoTeletype(bool onoff)
        {
            this.mDialogueData.mDoTeletype = onoff;
            this.SetDialogueStyle(this.mDialogueData.mStyle);
        }

        internal void SetPlayTeletypeSound(bool onoff)
        {
            this.mDialogueData.mPlayTeletypeSound = onoff;
            this.SetDialogueStyle(this.mDialogueData.mStyle);
        }

        /// <summary>
        /// Toggles only the frame's visibility, but the TIMED checks in Update and RequestEnd also
        /// branch on mShowWindow, so this also changes how a timed event ends.
        /// </summary>
        internal void SetShowWindow(bool onoff)
        {
            this.mDialogueData.mShowWindow = onoff;
            if (this.mDialogueWindow != null)
            {
                this.mDialogueWindow.SetWindowFrameVisible(onoff);
            }
        }

        /// <summary>
        /// Advances the event by elapsedFrames and returns false once it is finished, which tells
        /// the owner to move on. The counter is bumped first, and the window is updated before the
        /// sub-state logic reads its state. Parallax, camera, sounds and sprites only run if the
        /// event did not finish this frame. Editor events skip the timeout, the fade-out end and
        /// the END exit, though a button press in FADE_OUT still ends them.
        /// </summary>
        public override bool Update(float elapsedFrames)
        {
            this.mCutscene.UpdateAutoFacing();

            this.mDurationCounter += elapsedFrames;

            // Timed events without a window end purely by duration. The comparison is strict, so
            // with a duration of 300 the last true return comes at counter 300.
            if (!this.mDialogueData.mShowWindow && this.mCutsceneData.mProgressionType == THCutsceneProgressionType.TIMED)
            {
                if (!this.mIsEditorEvent && this.mDurationCounter > this.mDialogueData.mDuration)
                {
                    return false;
                }
            }

            // Bounds are re-applied every frame so that edits to the data's position and size show
            // immediately.
            this.mDialogueWindow.SetBounds(new RectangleF(this.mDialogueData.mX, this.mDialogueData.mY, this.mDialogueData.mWidth, this.mDialogueData.mHeight));
            this.mDialogueWindow.Update(elapsedFrames);

            switch (this.mSubState)
            {
                // Only INPUT cutscenes act in this stage. A button press skips the fade: it starts
                // the teletype, or finishes it if it is already running, and jumps to full
                // visibility.
                case THCutsceneEventSubState.FADE_IN_DIALOGUE:
                    if (this.mCutsceneData.mProgressionType == THCutsceneProgressionType.INPUT)
                    {
                        if (DalviLin.mGame.mInput.OKDepressed() || DalviLin.mGame.mInput.CancelDepressed())
                        {
                            if (!this.mDialogueWindow.TeletypeStarted())
                            {
                                this.mDialogueWindow.StartTeletype();
                            }
                            else
                            {
                                this.mDialogueWindow.SkipTeletype();
                            }

                            this.mSubState = THCutsceneEventSubState.DISPLAY_CURRENT_DIALOGUE;
                            this.mFadeAmount = 1f;
                        }
                        else
                        {
                            // The fade grows by elapsed frames over the duration, so a 30-frame
                            // fade-in at 1 frame per update reaches 1 after 30 updates; the clamp
                            // makes the exact comparison with 1 reachable.
                            this.mFadeAmount += elapsedFrames / this.mDialogueData.mFadeInDuration;
                            this.mFadeAmount = MathHelper.Clamp(this.mFadeAmount, 0f, 1f);
                            if (this.mFadeAmount == 1f)
                            {
                                this.mSubState = THCutsceneEventSubState.DISPLAY_CURRENT_DIALOGUE;
                            }
                        }
                    }
                    break;

                case THCutsceneEventSubState.DISPLAY_CURRENT_DIALOGUE:
                    // Text starts typing only once the window frame has fully opened, or at once
                    // when no window is shown.
                    if (!this.mDialogueWindow.TeletypeStarted())
                    {
                        if (!this.mDialogueData.mShowWindow || this.mDialogueWindow.GetWindowFrameState() == THWindowFrameState.OPEN)
                        {
                            this.mDialogueWindow.StartTeletype();
                        }
                    }

                    if (this.mCutsceneData.mProgressionType == THCutsceneProgressionType.INPUT)
                    {
                        // A press goes to Advance first. Only when that returns false does the
                        // event move on, to FADE_OUT if a fade-out is wanted, or else by closing
                        // the window and ending.
                        if ((DalviLin.mGame.mInput.OKDepressed() || DalviLin.mGame.mInput.CancelDepressed()) && !this.mDialogueWindow.Advance())
                        {
                            if (this.mDialogueData.mDoFadeOut)
                            {
                                this.mSubState = THCutsceneEventSubState.FADE_OUT;
                            }
                            else
                            {
                                if (this.mDialogueData.mShowWindow)
                                {
                                    this.mDialogueWindow.Close(false);
                                }

                                this.mSubState = THCutsceneEventSubState.END;
                            }
                        }
                    }
                    else if (this.mCutsceneData.mProgressionType == THCutsceneProgressionType.TIMED)
                    {
                        if (this.mDialogueData.mShowWindow)
                        {
                            // The window starts closing early enough for its close animation to
                            // finish at the event's duration; for example, duration 240 with 30
                            // close frames starts closing at 210.
                            float closeTime = this.mDialogueData.mDuration - this.mDialogueWindow.GetCloseFrames();
                            if (this.mDurationCounter >= closeTime)
                            {
                                this.mDialogueWindow.Close(false);
                                this.mSubState = THCutsceneEventSubState.END;
                            }
                        }
                    }
                    break;

                case THCutsceneEventSubState.FADE_OUT:
                    if (this.mCutsceneData.mProgressionType == THCutsceneProgressionType.INPUT)
                    {
                        // With neither a fade-out nor an alpha-out there is nothing to animate, so
                        // the event ends at once; a button press also cuts the fade short.
                        if ((!this.mDialogueData.mDoFadeOut && !this.mDialogueData.mAlphaOut) || DalviLin.mGame.mInput.OKDepressed() || DalviLin.mGame.mInput.CancelDepressed())
                        {
                            return false;
                        }

                        // This mirrors the fade-in: a 60-frame fade-out at 1 frame per update
                        // takes 60 updates to reach 0, and then the event finishes.
                        this.mFadeAmount -= elapsedFrames / this.mDialogueData.mFadeOutDuration;
                        this.mFadeAmount = MathHelper.Clamp(this.mFadeAmount, 0f, 1f);
                        if (!this.mIsEditorEvent && this.mFadeAmount == 0f)
                        {
                            THDebug.PrintVerbose(THLogPriority.DEBUG, "Current event done fading out.  Loading next event.");
                            return false;
                        }
                    }
                    break;

                case THCutsceneEventSubState.END:
                    // Waits for the window's close animation, and finishes once the frame is no
                    // longer CLOSING.
                    if (!this.mIsEditorEvent)
                    {
                        if (this.mDialogueWindow.GetWindowFrameState() != THWindowFrameState.CLOSING)
                        {
                            THDebug.PrintVerbose(THLogPriority.DEBUG, "Dialogue window closed.  Loading next event.");
                            return false;
                        }
                    }
                    break;
            }

            if (this.mParallaxSet != null)
            {
                // Parallax scrolls against the event's own camera, not the gameplay camera.
                this.mParallaxSet.Update(elapsedFrames, this.mCamera, (RectangleF)DalviLin.mGraphics.GetDrawBounds());
            }

            this.mAnimCounter += elapsedFrames;

            // With a camera path, the position is sampled at mAnimCounter; without one, the camera
            // is pinned back to the view centre every frame.
            if (this.mDialogueData.mCameraTranslation != null)
            {
                Vector2 newCameraPos = this.mDialogueData.mCameraTranslation.Evaluate(this.mAnimCounter);
                this.mCamera.SetPosition(newCameraPos);
            }
            else
            {
                this.mCamera.SetPosition(216f, 120f);
            }

            // Fires at most one sound event per update, in list order. Entries sharing a time play
            // on consecutive updates, and an entry with a later mT holds back every entry after
            // it.
            if (this.mDialogueData.mSoundEvents != null && this.mSoundEventIndex < this.mDialogueData.mSoundEvents.Count)
            {
                THSoundEventData soundEvent = this.mDialogueData.mSoundEvents[this.mSoundEventIndex];
                if (this.mAnimCounter >= soundEvent.mT)
                {
                    THSoundEffect soundEffect = DalviLin.mGame.mAudio.CreateSoundEffect(soundEvent.mName, 2);
                    soundEffect.SetVolume(soundEvent.mVolume);
                    soundEffect.Play(soundEvent.mPitch);

                    this.mSoundEventIndex++;
                }
            }

            // Sprites whose timeline reached an end keyframe are collected and removed after the
            // loop, because removing from a List during foreach throws.
            List<THCutsceneSprite> deleteList = new List<THCutsceneSprite>();
            foreach (THCutsceneSprite sprite in this.mEventSprites)
            {
                if (!sprite.Update(this.mAnimCounter, elapsedFrames))
                {
                    deleteList.Add(sprite);
                }
            }

            foreach (THCutsceneSprite sprite in deleteList)
            {
                this.mEventSprites.Remove(sprite);
            }

            deleteList.Clear();

            return true;
        }

        internal void PreRenderParallax(SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds)
        {
            if (this.mParallaxSet != null)
            {
                this.mParallaxSet.PreRender(spriteBatch, camera, parallaxBounds);
            }
        }

        /// <summary>
        /// Draws in layers: parallax first, then the event sprites, then the dialogue window, with
        /// a full-screen fade overlay on top. Two values drive it. alpha fades the parallax and
        /// sprites, while fadeAlpha controls the overlay, where 1 means no overlay and 0 means a
        /// solid fade colour.
        /// </summary>
        internal override void Draw(SpriteBatch spriteBatch)
        {
            float alpha = 1f;
            float fadeAlpha = 1f;
            Color fadeColor = Color.Black;

            // INPUT cutscenes take both values from mFadeAmount during the fade stages. mAlphaIn
            // and mAlphaOut choose whether alpha follows it, and mDoFadeIn and mDoFadeOut choose
            // whether the overlay does.
            if (this.mCutsceneData.mProgressionType == THCutsceneProgressionType.INPUT)
            {
                if (this.mSubState == THCutsceneEventSubState.FADE_IN_DIALOGUE)
                {
                    if (this.mDialogueData.mAlphaIn)
                    {
                        alpha = this.mFadeAmount;
                    }

                    if (this.mDialogueData.mDoFadeIn)
                    {
                        fadeAlpha = this.mFadeAmount;
                        fadeColor = this.mDialogueData.mFadeInColor;
                    }
                }
                else if (this.mSubState == THCutsceneEventSubState.FADE_OUT || this.mSubState == THCutsceneEventSubState.END)
                {
                    if (this.mDialogueData.mAlphaOut)
                    {
                        alpha = this.mFadeAmount;
                    }

                    if (this.mDialogueData.mDoFadeOut)
                    {
                        fadeAlpha = this.mFadeAmount;
                        fadeColor = this.mDialogueData.mFadeOutColor;
                    }
                }
            }
            else
            {
                // Timed cutscenes derive their fades from the frame counter; the fade-in ramps
                // from 0 to 1 over mFadeInDuration.
                if (this.mDurationCounter < this.mDialogueData.mFadeInDuration)
                {
                    float lerpAmount = this.mDurationCounter / this.mDialogueData.mFadeInDuration;

                    if (this.mDialogueData.mAlphaIn)
                    {
                        alpha = lerpAmount;
                    }

                    if (this.mDialogueData.mDoFadeIn)
                    {
                        fadeAlpha = lerpAmount;
                        fadeColor = this.mDialogueData.mFadeInColor;
                    }
                }

                // The fade-out ramps down over the last mFadeOutDuration frames and is combined
                // with any fade-in by Math.Min. For example, duration 300, fade-out 60 and counter
                // 270 leave 30 frames, which gives 0.5. Past the duration, the clamp holds it at
                // 0.
                float timeUntilEnd = (this.mDialogueData.mDuration - this.mDurationCounter);
                if (timeUntilEnd < this.mDialogueData.mFadeOutDuration)
                {
                    float lerpAmount = timeUntilEnd / this.mDialogueData.mFadeOutDuration;
                    lerpAmount = MathHelper.Clamp(lerpAmount, 0f, 1f);
                    if (this.mDialogueData.mAlphaOut)
                    {
                        alpha = Math.Min(alpha, lerpAmount);
                    }

                    if (this.mDialogueData.mDoFadeOut)
                    {
                        fadeAlpha = Math.Min(fadeAlpha, lerpAmount);
                        fadeColor = this.mDialogueData.mFadeOutColor;
                    }
                }
            }

            if (this.mParallaxSet != null)
            {
                this.mParallaxSet.SetAlpha(alpha);
                this.mParallaxSet.Draw(spriteBatch, this.mCamera, new RectangleF(0f, 0f, (float)this.mCamera.GetPixelBounds().Width, (float)this.mCamera.GetPixelBounds().Height), 1f);
            }

            if (this.mEventSprites != null)
            {
                GraphicsDevice device = DalviLin.mGame.GraphicsDevice;
                if (this.mDialogueData != null)
                {
                    // mScissorRect is read as x, y, width, height from its X, Y, Z, W components;
                    // the scissor rasterizer state used below clips the sprites to it.
                    device.ScissorRectangle = (Rectangle)new RectangleF(
                        this.mDialogueData.mScissorRect.X,
                        this.mDialogueData.mScissorRect.Y,
                        this.mDialogueData.mScissorRect.Z,
                        this.mDialogueData.mScissorRect.W);
                }
                else
                {
                    device.ScissorRectangle = new Rectangle(0, 0, DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
                }

                Vector2 popout = this.mCamera.GetTopLeft();

                Effect effect = DalviLin.mGame.GetSpriteEffect();
                // The sprite shader gets the draw target size and the event camera's size and
                // top-left as its viewport parameters.
                effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                THGraphics.SetEffectParameter(effect, "RenderTargetSize", DalviLin.mGraphics.GetDrawDimensions());
                THGraphics.SetEffectParameter(effect, "ViewportSize", this.mCamera.GetSize());
                THGraphics.SetEffectParameter(effect, "ViewportPos", popout);

                Color tint = Color.White;
                // Content alpha becomes the tint's alpha byte while RGB stays white, e.g. 0.5
                // gives 127.
                tint.A = (byte)(255 * alpha);

                if (this.mEventSprites.Count > 0)
                {
                    RasterizerState scissorRasterizer = DalviLin.mGraphics.GetScissorRasterizerState();
                    // Batches start with alpha blending and are ended and restarted only when a
                    // sprite's render type differs from the current batch. START sprites draw
                    // additively, and every other type uses the UI blend state. Only sprites whose
                    // timeline has started are drawn.
                    THRenderType renderType = THRenderType.Alpha;
                    spriteBatch.Begin(SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointClamp, null, scissorRasterizer, effect);
                    foreach (THCutsceneSprite cutsceneSprite in this.mEventSprites)
                    {
                        if (cutsceneSprite.mPlaying)
                        {
                            if (cutsceneSprite.mCutsceneSpriteData.mRenderType != renderType)
                            {
                                spriteBatch.End();
                                if (cutsceneSprite.mCutsceneSpriteData.mRenderType == THRenderType.START)
                                {
                                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, null, scissorRasterizer, effect);
                                    renderType = THRenderType.START;
                                }
                                else
                                {
                                    spriteBatch.Begin(SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointClamp, null, scissorRasterizer, effect);
                                    renderType = THRenderType.Alpha;
                                }
                            }

                            cutsceneSprite.mSprite.SetTint(tint);
                            cutsceneSprite.mSprite.Draw(spriteBatch);
                        }
                    }

                    spriteBatch.End();
                }

                // Scissor and rasterizer state are reset to the full draw area so that later
                // drawing is not clipped.
                device.ScissorRectangle = new Rectangle(0, 0, DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
                device.RasterizerState = RasterizerState.CullNone;

            }

            // The window is drawn after the sprites and without the content alpha, so it stays on
            // top of them and unfaded.
            this.mDialogueWindow.Draw(spriteBatch);

            if (fadeAlpha < 1f)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointClamp, null, RasterizerState.CullNone);
                // Lerping toward transparent by fadeAlpha turns 0 into the solid fade colour and 1
                // into nothing, e.g. 0.25 leaves 75% of the colour; at exactly 1 this pass is
                // skipped.
                fadeColor = Color.Lerp(fadeColor, Color.Transparent, fadeAlpha);
                spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), DalviLin.mGraphics.GetDrawBounds(), fadeColor);
                spriteBatch.End();
            }
        }

        /// <summary>
        /// FADE_IN_DIALOGUE and FADE_OUT are entered only by INPUT cutscenes.
        /// DISPLAY_CURRENT_DIALOGUE shows and advances the text, and END waits for the window to
        /// finish closing.
        /// </summary>
        private enum THCutsceneEventSubState
        {
            FADE_IN_DIALOGUE,
            DISPLAY_CURRENT_DIALOGUE,
            FADE_OUT,
            END
        }
    }
}
