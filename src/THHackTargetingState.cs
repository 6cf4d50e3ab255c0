/*
 * Runs the pause-screen mode in which the player picks an enemy to hack. Restart pauses gameplay,
 * collects the eligible enemies from the given list in angle order around the hero, and selects
 * the one nearest the aiming direction. Update lets Left/Right cycle through targets. Each switch
 * rebuilds the hacking window and eases the camera toward the new target, until the window reports
 * an applied hack or the player cancels. Both exits unpause gameplay, send the camera back to the
 * hero and fade the overlay out through mFadeTicks before finishing. Draw renders a shader grid
 * around the hero, the reticle, the chosen enemy, the prompts and the window.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// The constructor only builds the previous/next prompts, so Restart must run before each
    /// Update or Draw, because it sets the tool, hero position, target list and sub-state that
    /// those methods read.
    /// </summary>
    internal class THHackTargetingState : DalviLinState
    {
        /// <summary>
        /// These three colours are passed to the hacking background technique in Draw as
        /// ReticleColor, GridColorFront and GridColorBack.
        /// </summary>
        protected static Color RETICLE_COLOR = new Color(0xFF, 0x10, 0xFF, 0xC0);
        protected static Color GRID_COLOR_FRONT = new Color(0xFF, 0x00, 0xFF, 0x80);
        protected static Color GRID_COLOR_BACK = new Color(0x40, 0x1F, 0xFF, 0x80);

        /// <summary>
        /// One entry per eligible enemy; mAngle is the enemy's direction from the hero in [0, 2π),
        /// and mNPCs is kept sorted ascending by it so Left/Right step around the hero in angle
        /// order.
        /// </summary>
        private struct NPCHackTargetingEntry
        {
            internal THNPC mNPC;
            internal THNPCReticleEntry mNPCReticleEntry;
            internal float mAngle;
        }

        /// <summary>
        /// mFadeTicks climbs to this value while choosing and falls back to 0 on exit, and
        /// mFadeTicks / FADE_FRAMES is the 0..1 factor scaling the reticle, prompts, grid radius
        /// and shader fade.
        /// </summary>
        private const float FADE_FRAMES = 16.0f;

        private const float HERO_RETICLE_ALPHA = 0.80f;
        private const float NPC_POINTER_ALPHA = 0.75f;
        private const float NPC_RETICLE_ALPHA = 0.90f;

        private const float SPACING_Y = 8.0f;
        /// <summary>
        /// Horizontal gap between each prompt icon and its label in ShowNPCHackingWindow.
        /// </summary>
        private const float SPACING_X = 8.0f;
        /// <summary>
        /// ComputeCameraTarget shifts the camera target this far above or below the enemy's centre.
        /// </summary>
        private const float CAMERA_OFFSET_Y = 64.0f;
        /// <summary>
        /// Number of frames UpdateCamera takes to ease from the old camera position to a new
        /// target.
        /// </summary>
        private const float CAMERA_SWITCH_TICKS = 20.0f;
        /// <summary>
        /// The scan edge sweeps from -120 to 360 over 240 frames and then wraps; for example, at
        /// mEdgeTicks 120 the fraction is 0.5 and the edge sits at 120.
        /// </summary>
        private const float SCAN_EDGEY_START = -120.0f;
        private const float SCAN_EDGEY_END = 360.0f;
        private const float SCAN_EDGE_FRAMES = 240.0f;

        private THNPCHackingWindow mWindow = null;

        private THUIComponent mNextQuad;
        private THUIComponent mPreviousQuad;
        private THTextBlock mPreviousText;
        private THTextBlock mNextText;
        /// <summary>
        /// Sorted by angle; mCurrentIndex indexes into it and is -1 while no target is selected.
        /// </summary>
        private List<NPCHackTargetingEntry> mNPCs;
        private THSprite mHeroReticle;

        private THNPC mCurrentNPC = null;
        private int mCurrentIndex;
        
        private THHackingTool mHackingTool;

        private float mCameraTicks;
        private float mFadeTicks;
        /// <summary>
        /// Wraps modulo SCAN_EDGE_FRAMES so the scan edge sweep repeats.
        /// </summary>
        private float mEdgeTicks;

        private Vector2 mAimingDir;
        /// <summary>
        /// Captured once in Restart and not updated afterwards, so the reticle and grid stay
        /// centred on the muzzle position from when hacking began.
        /// </summary>
        private Vector2 mHeroPos;
        /// <summary>
        /// Start and end of the camera ease, recorded by SwitchToNPC and read by UpdateCamera.
        /// </summary>
        private Vector2 mCameraStart;
        private Vector2 mCameraTarget;

        /// <summary>
        /// Flow is CHOOSE_TARGET, then APPLY_HACK or CANCEL once the window closes, then FADE_OUT
        /// until mFadeTicks drains and the state finishes.
        /// </summary>
        private enum THHackTargetingSubState
        {
            CHOOSE_TARGET,
            APPLY_HACK,
            CANCEL,
            FADE_OUT
        }

        private THHackTargetingSubState mSubState;
        private THInputActions mAction;
        private bool mToggle = false;
        /// <summary>
        /// Set to (0.5, 0.5) in Restart; mScrollOffset accumulates it each frame without bound and
        /// goes to the shader as ScrollOffset.
        /// </summary>
        private Vector2 mScrollDirection;
        private Vector2 mScrollOffset;
        private float mScanEdgeY;

        /// <summary>
        /// On a gamepad the prompts are button icon textures for the Left and Right actions;
        /// otherwise they are the bound key names upper-cased, in the key colour. Positions are
        /// left at zero until ShowNPCHackingWindow places them.
        /// </summary>
        public THHackTargetingState(THWeapon weapon, Vector2 muzzlePos, Vector2 aimingDir)
        {
            if (THInput.UsingGamepad())
            {
                mPreviousQuad = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Left));
                mNextQuad = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Right));
            }
            else
            {
                mPreviousQuad = new THTextBlock(DalviLin.mGame.GetMediumMonoFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Left).ToUpper(), Vector2.Zero, 432, false, 1.0f);
                mPreviousQuad.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
                mNextQuad = new THTextBlock(DalviLin.mGame.GetMediumMonoFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Right).ToUpper(), Vector2.Zero, 432, false, 1.0f);
                mNextQuad.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
            }
            mPreviousText = new THTextBlock(DalviLin.mGame.GetMediumMonoFont(), DalviLin.mGame.GetText().GetText("PREVIOUS_LABEL"), Vector2.Zero, 432, false, 1.0f);
            mPreviousText.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);
            mNextText = new THTextBlock(DalviLin.mGame.GetMediumMonoFont(), DalviLin.mGame.GetText().GetText("NEXT_LABEL"), Vector2.Zero, 432, false, 1.0f);
            mNextText.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);
        }

        /// <summary>
        /// Resets per-use state and rebuilds the target list from npcs. The list and hero reticle
        /// sprite are allocated on first use and reused afterwards. An enemy is eligible only if it
        /// is alive, hackable and has no glitch cooldown left. The selected target is the one whose
        /// unit direction has the largest dot product with the aiming direction.
        /// </summary>
        internal void Restart(THWeapon weapon, Vector2 muzzlePos, Vector2 aimingDir, List<THHackingToolNPCEntry> npcs)
        {
            mHackingTool = (THHackingTool)weapon;
            mHeroPos = muzzlePos;
            mAimingDir = aimingDir;
            mCurrentNPC = null;
            mCurrentIndex = -1;
            mWindow = null;
            // Clears the finished flag so a reused state can run again after a previous FADE_OUT
            // set it.
            mFinished = false;

            mScrollDirection = Vector2.One * 0.5f;
            
            mAction = mHackingTool.GetAction();
            mSubState = THHackTargetingSubState.CHOOSE_TARGET;

            if (mNPCs == null)
            {
                mNPCs = new List<NPCHackTargetingEntry>();
                mHeroReticle = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
                mHeroReticle.PlayAnimation("HackingHeroReticle", true);
            }
            else
            {
                mNPCs.Clear();
            }

            // Gameplay stays paused until APPLY_HACK or CANCEL unpauses it.
            DalviLin.mGame.SetGameplayPaused(true);
            // Starting below any possible cosine (-1) lets the first enemy with a non-zero
            // direction always take the selection.
            float closestDot = float.MinValue;
            
            for (int cnt = 0; cnt < npcs.Count; cnt++)
            {
                THNPC npc = npcs[cnt].mNPC;

                if (npc.IsDyingOrDead() == false && npc.IsHackable() == true && npc.GetGlitchCooldown() <= 0.0f)
                {
                    Vector2 npcDir = npc.GetWorldHurtBounds().mCenter - mHeroPos;
                    float len = npcDir.Length();

                    // An enemy centred exactly on the hero is selected without updating
                    // closestDot, so a later enemy with any direction can still replace it; its
                    // zero vector goes to AddNPC unnormalized.
                    if (len == 0.0f)
                    {
                        mCurrentNPC = npc;
                    }
                    else
                    {
                        // After normalising, the dot is the cosine of the angle to the aim. For
                        // example, aim (1,0) and offset (3,4) gives length 5, direction (0.6,0.8)
                        // and dot 0.6.
                        npcDir /= len;
                        float dot = Vector2.Dot(npcDir, mAimingDir);
                        if (dot > closestDot)
                        {
                            closestDot = dot;
                            mCurrentNPC = npc;
                        }
                    }

                    int idx = AddNPC(npc, npcs[cnt].mReticleEntry, npcDir);

                    // An insertion ahead of the chosen enemy shifts it one place right, so
                    // mCurrentIndex moves with it.
                    if (mCurrentNPC == npc)
                    {
                        mCurrentIndex = idx;
                    }
                    else if (mCurrentIndex != -1 && mCurrentIndex >= idx)
                    {
                        mCurrentIndex++;
                    }
                }
            }

            DalviLin.mGame.mAudio.mHackingBeginSound.Play();

            // With no eligible enemy there is no window and mCurrentIndex stays -1, so only
            // cancelling does anything in CHOOSE_TARGET.
            if (mCurrentNPC != null)
            {
                SwitchToNPC(mCurrentIndex);
            }
        }

        public override void Initialize()
        {
            base.Initialize();
        }
        
        /// <summary>
        /// Inserts the enemy into mNPCs in ascending angle order and returns its index. Negative
        /// angles are wrapped by adding 2π. A tie goes before the existing equal angle. For
        /// example, with angles [0.5, 2.0] a new 1.0 lands at index 1. If nothing is larger, idx
        /// ends at the old Count, which is the appended entry's index.
        /// </summary>
        private int AddNPC(THNPC npc, THNPCReticleEntry reticleEntry, Vector2 npcDir)
        {
            int idx = 0;
            float ang = THUtil.GetAngleFromVector(npcDir);

            if (ang < 0.0f)
            {
                ang += 2.0f * (float)Math.PI;
            }

            NPCHackTargetingEntry entry;
            entry.mAngle = ang;
            entry.mNPC = npc;
            entry.mNPCReticleEntry = reticleEntry;

            if (mNPCs.Count == 0)
            {
                mNPCs.Add(entry);
            }
            else
            {
                bool found = false;

                while (found == false && idx < mNPCs.Count)
                {
                    if (ang <= mNPCs[idx].mAngle)
                    {
                        found = true;
                        mNPCs.Insert(idx, entry);
                        break;
                    }

                    idx++;
                }

                if (found == false)
                {
                    mNPCs.Add(entry);
                }
            }

            return idx;
        }

        /// <summary>
        /// A fresh window is built for every target switch, bound to that enemy and the current
        /// hacking tool.
        /// </summary>
        private void CreateNPCHackingWindow(THNPC npc)
        {
            mWindow = new THNPCHackingWindow(DalviLin.mGame.mContent, THNPCHackingWindow.HACKING_WINDOW_BOUNDS, false, npc, mHackingTool);
            mWindow.Initialize();
        }

        /// <summary>
        /// Places the window and the prompt row against the camera view the camera is easing
        /// toward, not the current one. The window goes below the enemy's centre if the space there
        /// exceeds its height, otherwise above if that space does, otherwise at (240 - height) / 2.
        /// </summary>
        private void ShowNPCHackingWindow()
        {
            if (mWindow != null)
            {
                THCamera camera = DalviLin.GetGameplay().GetCamera();
                Vector2 cameraTarget = ComputeCameraTarget(camera, mCurrentNPC);
                THCollidable worldHurtBounds = mCurrentNPC.GetWorldHurtBounds();
                RectangleF cameraBounds = new RectangleF(cameraTarget.X - THGraphics.DEFAULT_DIMENSIONS.X / 2.0f, cameraTarget.Y - THGraphics.DEFAULT_DIMENSIONS.Y / 2.0f, THGraphics.DEFAULT_DIMENSIONS.X, THGraphics.DEFAULT_DIMENSIONS.Y);
                RectangleF windowBounds = mWindow.GetBounds();
                float testBottom = cameraBounds.Bottom - worldHurtBounds.mCenter.Y;
                float testTop = worldHurtBounds.mCenter.Y - cameraBounds.Top;

                if (testBottom > windowBounds.Height)
                {
                    windowBounds.Y = testTop + (testBottom - windowBounds.Height) / 2.0f;
                }
                else if (testTop > windowBounds.Height)
                {
                    windowBounds.Y = (testTop - windowBounds.Height) / 2.0f;
                }
                else
                {
                    windowBounds.Y = (240.0f - windowBounds.Height) / 2.0f;
                }

                // Both coordinates are truncated to int and passed through THUtil.SnapValue with
                // 8; X is first set to (432 - width) / 2.
                windowBounds.Y = THUtil.SnapValue((int)windowBounds.Y, 8);                
                windowBounds.X = (432.0f - windowBounds.Width) / 2.0f;
                windowBounds.X = THUtil.SnapValue((int)windowBounds.X, 8);
                mWindow.SetPosition(windowBounds.Location);

                // The prompt row sits directly above the window and is as tall as the taller of a
                // text line and the tallest prompt; a shorter prompt is centred in it, so a
                // 12-pixel line with 8-pixel icons shifts the icons down 2.
                float textHeight = DalviLin.mGame.GetMediumMonoFont().GetLineHeight();
                float quadHeight = Math.Max(mPreviousQuad.GetBounds().Height, mNextQuad.GetBounds().Height);
                float maxHeight = Math.Max(textHeight, quadHeight);
                float yPos = windowBounds.Y - maxHeight;

                if (quadHeight < maxHeight)
                {
                    yPos += (int)((maxHeight - quadHeight) / 2.0f);
                }

                // Subtracting the font offset keeps text-based prompts aligned with the label
                // text.
                yPos -= DalviLin.mGame.GetMediumMonoFont().GetOffset().Y;

                // Prompts are placed only when there is more than one target, matching Update and
                // Draw, which fade and draw them only then.
                if (mNPCs.Count > 1)
                {
                    mPreviousQuad.SetPosition(new Vector2(windowBounds.X, yPos));
                    mNextQuad.SetPosition(new Vector2((windowBounds.Right - mNextQuad.GetBounds().Width), yPos));

                    float textY = windowBounds.Y - maxHeight;

                    if (textHeight < maxHeight)
                    {
                        textY += (int)((maxHeight - textHeight) / 2.0f);
                    }

                    // The previous label sits right of its prompt and the next label sits left of
                    // its prompt, each separated by SPACING_X.
                    Vector2 previousPos = new Vector2(mPreviousQuad.GetBounds().Right + THHackTargetingState.SPACING_X, textY);
                    Vector2 nextPos = new Vector2(mNextQuad.GetBounds().Left - mNextText.GetBounds().Width - THHackTargetingState.SPACING_X, textY);

                    mPreviousText.SetPosition(previousPos);
                    mNextText.SetPosition(nextPos);
                }

                mWindow.Open(true);
            }
        }

        /// <summary>
        /// Moves the selection. It removes the old enemy's outline, and -1 sends the camera back to
        /// the hero sprite over 30 frames. Otherwise it outlines the new enemy and plays its
        /// reticle and pointer animations. It then opens a new window and records where the camera
        /// eases from and to. Any other index must be valid in mNPCs.
        /// </summary>
        private void SwitchToNPC(int index)
        {
            if (mCurrentNPC != null)
            {
                mCurrentNPC.EnableOutline(false);
            }

            THCamera camera = DalviLin.GetGameplay().GetCamera();

            // mCurrentNPC is not cleared here, so Draw and UpdateCamera keep using the last target
            // during FADE_OUT.
            if (index == -1)
            {
                camera.TransitionTo(DalviLin.GetGameplay().GetHero().GetSprite(), 30.0f);
            }
            else
            {
                mCurrentIndex = index;

                THNPCHUDManager manager = DalviLin.GetGameplay().GetHUD().GetNPCHUDManager();
                manager.PlayAnimation("HackingEnemyPointer", false);

                mCurrentNPC = mNPCs[index].mNPC;

                if (mCurrentNPC != null)
                {
                    THNPCReticleEntry reticleEntry = manager.GetReticle(mCurrentNPC);

                    if (reticleEntry != null)
                    {
                        reticleEntry.mReticleSprite.PlayAnimation("HackingEnemyReticle", false);
                    }

                    mCurrentNPC.EnableOutline(true);
                    CreateNPCHackingWindow(mCurrentNPC);
                    ShowNPCHackingWindow();

                    // The camera is detached and its current position taken as the start of the
                    // ease that UpdateCamera performs.
                    camera.Detach();
                    mCameraStart = camera.GetPosition();
                    mCameraTarget = ComputeCameraTarget(camera, mCurrentNPC);
                    mCameraTicks = 0.0f;
                }
            }
        }

        /// <summary>
        /// Aims the camera at the enemy's hurt-bounds centre offset vertically, then clamps it to
        /// the room. If the enemy is within 120 pixels of the room camera bounds' bottom, the
        /// target moves up by CAMERA_OFFSET_Y, otherwise down. For example, bottom 480 and enemy y
        /// 400 give 80 &lt; 120, so the target y is 336.
        /// </summary>
        private Vector2 ComputeCameraTarget(THCamera camera, THNPC npc)
        {
            Vector2 npcPos = npc.GetWorldHurtBounds().mCenter;

            if ((DalviLin.GetGameplay().GetCurrentRoom().GetCameraBounds().Bottom - npcPos.Y) < 120.0f)
            {
                npcPos.Y -= THHackTargetingState.CAMERA_OFFSET_Y;
            }
            else
            {
                npcPos.Y += THHackTargetingState.CAMERA_OFFSET_Y;
            }

            npcPos = camera.ClampToRoomPixels(npcPos, DalviLin.GetGameplay().GetCurrentRoom());

            return npcPos;
        }
        
        /// <summary>
        /// Eases the camera with SmoothStep over CAMERA_SWITCH_TICKS; for example, 10 ticks gives
        /// mix 0.5 and the midpoint of start and target. Once mix reaches 1 the target is set
        /// exactly.
        /// </summary>
        private void UpdateCamera(THCamera camera, float elapsedFrames)
        {
            if (mCurrentNPC != null)
            {
                mCameraTicks += elapsedFrames;

                float mix = mCameraTicks / THHackTargetingState.CAMERA_SWITCH_TICKS;
                mix = Math.Min(mix, 1.0f);

                Vector2 banana;
                if (mix < 1.0f)
                {
                    banana = Vector2.SmoothStep(mCameraStart, mCameraTarget, mix);
                }
                else
                {
                    banana = mCameraTarget;
                }
                
                camera.SetPosition(banana);
            }
        }
        
        /// <summary>
        /// Advances the sub-state machine, then the camera, reticle, prompt alphas and shader
        /// animation values. Returns false only on the frame FADE_OUT completes.
        /// </summary>
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // The window updates in every sub-state so its closing animation can finish while
            // APPLY_HACK or CANCEL waits on IsFinished.
            if (mWindow != null)
            {
                mWindow.Update(elapsedFrames);
            }
            
            THCamera camera = DalviLin.GetGameplay().GetCamera();
            THInput input = DalviLin.mGame.mInput;
            
            switch (mSubState)
            {
                case THHackTargetingSubState.CHOOSE_TARGET:
                {
                    // Fades the overlay in, capped at FADE_FRAMES.
                    mFadeTicks += elapsedFrames;
                    if (mFadeTicks > THHackTargetingState.FADE_FRAMES)
                    {
                        mFadeTicks = THHackTargetingState.FADE_FRAMES;
                    }

                    // Once cancelled, Left/Right and the window's input are no longer read in the
                    // same frame.
                    if (input.CancelDepressed())
                    {
                        if (mWindow != null)
                        {
                            mWindow.Close(true);
                        }

                        mSubState = THHackTargetingSubState.CANCEL;
                    }

                    // Target cycling and window input need a selected target and are skipped on
                    // the frame cancel was pressed.
                    if (mCurrentIndex != -1 && mSubState == THHackTargetingSubState.CHOOSE_TARGET)
                    {
                        if (mNPCs.Count > 1)
                        {
                            if (input.ActionDepressed(THInputActions.Left) || DalviLin.mGame.mInput.ActionDepressed(THInputActions.InventoryLeft))
                            {
                                // Stepping left from index 0 wraps to the last entry; with 3
                                // targets it goes to 2.
                                mCurrentIndex--;

                                if (mCurrentIndex < 0)
                                {
                                    mCurrentIndex = mNPCs.Count - 1;
                                }

                                SwitchToNPC(mCurrentIndex);
                            }
                            else if (input.ActionDepressed(THInputActions.Right) || DalviLin.mGame.mInput.ActionDepressed(THInputActions.InventoryRight))
                            {
                                // Stepping right wraps with modulo; index 2 of 3 becomes 0.
                                mCurrentIndex = (mCurrentIndex + 1) % mNPCs.Count;
                                SwitchToNPC(mCurrentIndex);
                            }
                        }

                        if (mWindow != null)
                        {
                            THNPCHackingWindowResults result = mWindow.GetInput(elapsedFrames);

                            switch (result)
                            {
                                case THNPCHackingWindowResults.APPLY_HACK:
                                {
                                    mWindow.Close(true);
                                    mSubState = THHackTargetingSubState.APPLY_HACK;

                                    DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

                                    break;
                                }

                                // Not enough nanos leaves the sub-state unchanged, so the player
                                // can keep choosing or cancel.
                                case THNPCHackingWindowResults.INSUFFICIENT_NANOS:
                                {
                                    break;
                                }

                                default:
                                {
                                    break;
                                }
                            }
                        }
                    }

                    break;
                }

                // Waits for the window's close to finish, then unpauses and re-checks the cost
                // against the save's nano points. It charges the cost and applies the hack effect
                // only if it is affordable; otherwise it plays the invalid sound. Either way the
                // camera returns to the hero and the overlay fades out.
                case THHackTargetingSubState.APPLY_HACK:
                {
                    if (mWindow.IsFinished())
                    {
                        DalviLin.mGame.SetGameplayPaused(false);
                        float nanoPoints = DalviLin.mGame.GetCurrentSave().GetNanoPoints();
                        float hackCost = mWindow.GetHackCost();

                        if (hackCost <= nanoPoints)
                        {
                            DalviLin.mGame.GetCurrentSave().SubtractNanoPoints(hackCost);

                            THHackEffect hackEffect = DalviLin.GetGameplay().GetHackFactory().CreateHackEffect(mWindow.GetHackEffectType());

                            DalviLin.mGame.mAudio.mHackSuccessSound.Play();
                            mCurrentNPC.ApplyHack(hackEffect);
                        }
                        else
                        {
                            DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                        }

                        SwitchToNPC(-1);
                        mSubState = THHackTargetingSubState.FADE_OUT;
                    }

                    // The overlay fades out while the window is still closing.
                    mFadeTicks -= elapsedFrames;

                    if (mFadeTicks < 0.0f)
                    {
                        mFadeTicks = 0.0f;
                    }

                    break;
                }

                case THHackTargetingSubState.CANCEL:
                {
                    // mWindow is null when no target was ever selected, so cancelling then
                    // proceeds at once.
                    if (mWindow == null || mWindow.IsFinished())
                    {
                        if (mCurrentNPC != null)
                        {
                            mCurrentNPC.CancelHackAttempt();
                        }

                        DalviLin.mGame.SetGameplayPaused(false);

                        SwitchToNPC(-1);
                        mSubState = THHackTargetingSubState.FADE_OUT;
                    }

                    mFadeTicks -= elapsedFrames;

                    if (mFadeTicks < 0.0f)
                    {
                        mFadeTicks = 0.0f;
                    }

                    break;
                }

                // The state finishes only once mFadeTicks would drop below zero, so a fully
                // drained fade still takes one more frame.
                case THHackTargetingSubState.FADE_OUT:
                {
                    mFadeTicks -= elapsedFrames;
                    
                    if (mFadeTicks < 0.0f)
                    {
                        mFadeTicks = 0.0f;
                        SetFinished(true);
                        return false;
                    }

                    break;
                }
            }

            UpdateCamera(camera, elapsedFrames);

            // The factor is 1 when fully faded in and 0 when faded out; for example, 8 ticks gives
            // 0.5.
            float factor = mFadeTicks / THHackTargetingState.FADE_FRAMES;

            // Converts the fixed world position to screen space, so the reticle stays on that
            // world spot as the camera moves.
            Vector2 heroPos = mHeroPos - camera.GetTopLeft();
            mHeroReticle.SetPosition(heroPos);
            mHeroReticle.SetAlpha(THHackTargetingState.HERO_RETICLE_ALPHA * factor);
            mHeroReticle.Update(elapsedFrames);

            if (mNPCs.Count > 1)
            {
                mNextQuad.SetAlpha(factor);
                mNextText.SetAlpha(factor);
                
                mPreviousQuad.SetAlpha(factor);
                mPreviousText.SetAlpha(factor);
            }
            
            mScrollOffset += (mScrollDirection * elapsedFrames);
            mEdgeTicks += elapsedFrames;
            mEdgeTicks %= THHackTargetingState.SCAN_EDGE_FRAMES;

            float fraction = (float)mEdgeTicks / THHackTargetingState.SCAN_EDGE_FRAMES;
            mScanEdgeY = MathHelper.Lerp(THHackTargetingState.SCAN_EDGEY_START, THHackTargetingState.SCAN_EDGEY_END, fraction);

            return true;
        }

        /// <summary>
        /// Draws in three batches: a full-screen 25% black quad through the hacking background
        /// technique, the hero reticle with the default technique, and then, if there is a target,
        /// the enemy with the NPC effect followed by the prompts and window. The grid radius is the
        /// tool length scaled by the fade factor, so it grows and shrinks with the fade.
        /// </summary>
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            Rectangle rect = THGraphics.DEFAULT_BOUNDS;
            float fadeFactor = (float)mFadeTicks / THHackTargetingState.FADE_FRAMES;
            Effect hackingEffect = DalviLin.mGame.GetUIEffect();

            THCamera camera = DalviLin.GetGameplay().GetCamera();
            RectangleF cameraBounds = camera.GetPixelBounds();
            Vector2 heroPos = mHeroPos - cameraBounds.Location;
            hackingEffect.CurrentTechnique = hackingEffect.Techniques["HackingBGTechnique"];
            THGraphics.SetEffectParameter(hackingEffect, "HackingCenter", heroPos);
            THGraphics.SetEffectParameter(hackingEffect, "HackingRadius", mHackingTool.GetLength() * fadeFactor);
            THGraphics.SetEffectParameter(hackingEffect, "ScrollOffset", mScrollOffset);
            THGraphics.SetEffectParameter(hackingEffect, "GridColorFront", GRID_COLOR_FRONT);
            THGraphics.SetEffectParameter(hackingEffect, "GridColorBack", GRID_COLOR_BACK);
            THGraphics.SetEffectParameter(hackingEffect, "ReticleColor", RETICLE_COLOR);
            THGraphics.SetEffectParameter(hackingEffect, "FadeValue", fadeFactor);
            THGraphics.SetEffectParameter(hackingEffect, "EdgeY", mScanEdgeY);

            spriteBatch.Begin(SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(),
                SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, hackingEffect);
            spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), rect, new Color(0.0f, 0.0f, 0.0f, 0.25f));
            spriteBatch.End();

            hackingEffect.CurrentTechnique = hackingEffect.Techniques["DefaultTechnique"];

            spriteBatch.Begin(SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(),
                SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, hackingEffect);
            mHeroReticle.Draw(spriteBatch);
            spriteBatch.End();

            // The enemy is drawn after the overlay so it stays visible above the darkened
            // background; mWindow is non-null here because SwitchToNPC creates a window whenever
            // it sets a target.
            if (mCurrentNPC != null)
            {
                mCurrentNPC.Draw(spriteBatch, camera, DalviLin.GetGameplay().GetNPCEffect());

                spriteBatch.Begin(SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(),
                    SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, hackingEffect);

                if (mNPCs.Count > 1)
                {
                    mNextQuad.Draw(spriteBatch);
                    mNextText.Draw(spriteBatch);

                    mPreviousQuad.Draw(spriteBatch);
                    mPreviousText.Draw(spriteBatch);
                }
                
                spriteBatch.End();
                mWindow.Draw(spriteBatch);
            }
            

            return base.Draw(spriteBatch);
        }
        
    }
}
