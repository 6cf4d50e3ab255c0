/*
 * Runs the breach-portal crossing as a frame-driven sequence. A nano swarm is drawn into a
 * shrinking vortex at the portal while the hero is hidden, then a rising glitch effect with camera
 * shake and looping sounds plays, the hero moves to the other world layer, and the glitch fades
 * before control returns. The constructor captures the source room, hero and sounds. Initialize
 * pauses input, hero and room, sets the screen-effect parameters, and either starts the swarm or,
 * with no door, goes straight to the glitch. Update then advances the shared sub-state and frame
 * counters once per call until it returns false; a debug subclass replays only the glitch ramp.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THBreachPortalTransition : DalviLinState
    {
        /// <summary>
        /// Sub-states in the order Update reaches them: SUCK_CHARACTER_IN, GLITCH_OUT, GLITCH_IN,
        /// RESUME_PLAY; a transition without a door starts at GLITCH_OUT.
        /// </summary>
        private enum THBreachPortalTransitionState
        {
            SUCK_CHARACTER_IN,
            GLITCH_IN,
            GLITCH_OUT,
            RESUME_PLAY,
        }

        /// <summary>
        /// Frames the swarm takes to collapse into the portal before the glitch starts.
        /// </summary>
        protected const float SWARM_DURATION = 30.0f;
        /// <summary>
        /// Static fields rather than constants, shared by every instance; they are passed unchanged
        /// as effect parameters, except that the pixelization threshold is replaced by 0 while the
        /// Breach layer is on screen.
        /// </summary>
        protected static float PIXELIZATION_AMOUNT = 2.0f;
        protected static float PIXELIZATION_THRESHOLD = 0.5f;
        protected static float SNOW_THRESHOLD = 0.0f;
        protected static float SCANLINE_THRESHOLD = 0.5f;
        protected static float HSYNCTHRESHOLD = 0.25f;
        protected static float HSYNC_INCREMENTS = 4.0f;
        protected static float VSYNCTHRESHOLD = 0.6f;
        protected static float UVCORRUPTIONMIN = 0.0f;
        protected static float UVCORRUPTIONMAX = 1.0f;
        protected static float MIN_TILE_OFFSET = 1.0f;
        protected static float MAX_TILE_OFFSET = 2.0f;

        /// <summary>
        /// GLITCH_END minus GLITCH_START equals GLITCH_DURATION, so the ramp strength runs from 0
        /// up to just under 1 across the window.
        /// </summary>
        protected const float GLITCH_START = 0.0f;
        protected const float GLITCH_END = 90.0f;
        protected const float GLITCH_DURATION = 90.0f;
        protected const float RUMBLE_DURATION = 90.0f;
        protected const float BREACH_TRANSITION_STRENGTH = 1.0f;

        THBreachPortal mSourceDoor = null;
        THRoom mSourceRoom = null;
        THRoom mDestRoom = null;
        THHero mHero = null;

        /// <summary>
        /// Frames spent in SUCK_CHARACTER_IN, compared against SWARM_DURATION.
        /// </summary>
        float mSwarmFrames = 0.0f;
        THNanoSwarm mSwarm = null;
        THVortexSwarmPlugin mVortexPlugin = null;
        /// <summary>
        /// A 16-by-16 square centred on the door's bounding rectangle, set once in Initialize and
        /// read every frame while the swarm collapses.
        /// </summary>
        RectangleF mSwarmBounds;

        /// <summary>
        /// Recorded at construction; its Y is reused when the hero is recentred on the portal.
        /// </summary>
        Vector2 mHeroStartPos;

        /// <summary>
        /// Counts up through GLITCH_OUT, is reset to 0 at the world switch, then counts up again
        /// through GLITCH_IN.
        /// </summary>
        float mGlitchFrameCount = 0.0f;

        THBreachPortalTransitionState mSubState = THBreachPortalTransitionState.SUCK_CHARACTER_IN;

        protected THSoundEffect mRumbleSound;
        protected THSoundEffect mGlitchSound;
        protected THSoundEffect mBuzzSound;
        
        #region Init
        /// <summary>
        /// Takes the current room as the source before any layer changes. A Drone hero has its zip
        /// broken, and any hero is detached from its ground NPC and paused. The three looping
        /// sounds are only created here; Initialize and BeginGlitch play them.
        /// </summary>
        public THBreachPortalTransition(THBreachPortal sourceDoor, THHero hero)
        {
            mSourceRoom = DalviLin.GetGameplay().GetCurrentRoom();
            mSourceDoor = sourceDoor;
            mHero = hero;

            if (hero.GetHeroType() == THHeroType.Drone)
            {
                THDrone d = (THDrone)hero;
                d.BreakZip();
            }

            hero.SetGroundNPC(null);
            mSubState = THBreachPortalTransitionState.SUCK_CHARACTER_IN;
            hero.SetPaused(true);
            mHeroStartPos = hero.GetPosition();

            mGlitchSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransitionFast", THAudio.THPlayOptions.LOOPING);
            mRumbleSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransitionRumble", THAudio.THPlayOptions.LOOPING);
            mBuzzSound = DalviLin.mGame.mAudio.CreateSoundEffect("BuzzIntoBreach", THAudio.THPlayOptions.LOOPING);
        }

        /// <summary>
        /// Leaves the hero, rooms and sounds unset; the debug subclass below uses it and creates
        /// the sounds it needs itself.
        /// </summary>
        public THBreachPortalTransition()
        {
        }
        #endregion

        /// <summary>
        /// Freezes input, the hero and the source room for the whole transition; input and the hero
        /// are released in RESUME_PLAY, together with the destination room.
        /// </summary>
        public override void Initialize()
        {
            DalviLin.mGame.mInput.SetPaused(true);
            mHero.SetPaused(true);
            mSourceRoom.SetFullyPaused(true);

            // The pixelization threshold is 0 when starting in the Breach layer and
            // PIXELIZATION_THRESHOLD otherwise. The world switch in Update flips it the other way,
            // so the threshold follows the layer on screen.
            if (DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Breach)
            {
                // source breach
                DalviLin.mGraphics.SetBreachTransitionEffectParams(PIXELIZATION_AMOUNT, 0.0f, SNOW_THRESHOLD, SCANLINE_THRESHOLD, HSYNCTHRESHOLD, HSYNC_INCREMENTS, VSYNCTHRESHOLD, UVCORRUPTIONMIN, UVCORRUPTIONMAX, MIN_TILE_OFFSET, MAX_TILE_OFFSET);
            }
            else
            {
                // I'm Outside!
                DalviLin.mGraphics.SetBreachTransitionEffectParams(PIXELIZATION_AMOUNT, PIXELIZATION_THRESHOLD, SNOW_THRESHOLD, SCANLINE_THRESHOLD, HSYNCTHRESHOLD, HSYNC_INCREMENTS, VSYNCTHRESHOLD, UVCORRUPTIONMIN, UVCORRUPTIONMAX, MIN_TILE_OFFSET, MAX_TILE_OFFSET);
            }

            DalviLin.GetGameplay().GetButtonPrompt().SetVisible(false);

            // With a door, the swarm stage runs first; a null door skips it and starts the glitch
            // immediately.
            if (mSourceDoor != null)
            {
                mBuzzSound.Play();
                mSwarm = mHero.GetSpawnSwarm();
                mSwarm.Spawn();

                float flowSpeed = 45.0f;

                // Shrinks the door rectangle to a 16-pixel square about its centre. Y and X are
                // computed from Center before Height and Width change, so the square stays
                // centred; a door centred at (100, 200) gives a square spanning 92 to 108 across
                // and 192 to 208 down.
                mSwarmBounds = mSourceDoor.GetBoundingRect();
                float size = 16.0f;
                mSwarmBounds.Y = mSwarmBounds.Center.Y - (size * 0.5f);
                mSwarmBounds.X = mSwarmBounds.Center.X - (size*0.5f);
                mSwarmBounds.Height = size;
                mSwarmBounds.Width = size;

                // Particles spawned at the hero's position are pulled into a column from the
                // square's top centre to its bottom centre, with radius 8 at both ends; Update
                // narrows this column each frame.
                mVortexPlugin = new THVortexSwarmPlugin(mSwarm, flowSpeed, 1.0f, 0.5f, 0.75f);
                mVortexPlugin.SetSpawnPosition(mHero.GetPosition());
                mVortexPlugin.SetStartPoint(mSwarmBounds.GetTopCenter());
                mVortexPlugin.SetEndPoint(mSwarmBounds.GetBottomCenter());
                mVortexPlugin.SetRadiusTop(mSwarmBounds.Width * 0.5f);
                mVortexPlugin.SetRadiusBottom(mSwarmBounds.Width * 0.5f);
                mVortexPlugin.SetLerpToSourceAmount(1.0f, 0.5f);
                mVortexPlugin.SetLerpToTargetAmount(0.0f, 0.5f);
                // Registered as a pre-update plugin on the swarm's buffer; it is removed again
                // when the swarm stage ends.
                mSwarm.GetBuffer().AddPreUpdatePlugin(mVortexPlugin);

                // Set the effect's swarm color to white...its most common
                Effect indraEffect = DalviLin.GetGameplay().GetIndraEffect();
                // Both colours are paired with an amount of 0.
                THGraphics.SetEffectParameter(indraEffect, "SwarmStartColor", Microsoft.Xna.Framework.Color.White.ToVector4());
                THGraphics.SetEffectParameter(indraEffect, "SwarmStartColorAmount", 0.0f);
                THGraphics.SetEffectParameter(indraEffect, "SwarmEndColor", Microsoft.Xna.Framework.Color.White.ToVector4());
                THGraphics.SetEffectParameter(indraEffect, "SwarmEndColorAmount", 0.0f);

                mSubState = THBreachPortalTransitionState.SUCK_CHARACTER_IN;

            }
            else
            {
                BeginGlitch();
            }
            base.Initialize();
        }

        /// <summary>
        /// Shared entry to GLITCH_OUT, called from Initialize when there is no door and from Update
        /// when the swarm finishes. It starts an open-ended camera shake and both glitch sounds;
        /// mGlitchFrameCount is still 0 on both paths.
        /// </summary>
        private void BeginGlitch()
        {
            mSubState = THBreachPortalTransitionState.GLITCH_OUT;
            DalviLin.GetGameplay().GetCamera().StartShake(3.0f, 0.0f, -1.0f);
            mRumbleSound.Play();
            mGlitchSound.Play();
        }

        /// <summary>
        /// Advances the current sub-state by elapsedFrames. It returns false only from RESUME_PLAY,
        /// after play is restored, and true on every other call; the door keeps updating through
        /// every sub-state.
        /// </summary>
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            if (mSourceDoor != null)
            {
                mSourceDoor.Update(elapsedFrames);
            }

            switch (mSubState)
            {
                // The hero is hidden on every frame of this stage and shown again at the world
                // switch.
                case THBreachPortalTransitionState.SUCK_CHARACTER_IN:
                    mHero.SetVisible(false);
                    mSwarmFrames += elapsedFrames;
                    RectangleF origSwarmBounds = mSwarmBounds;

                    // Once 30 frames have passed, the hero is placed at the portal's horizontal
                    // centre at its starting height, the glitch begins, and the swarm is cleared
                    // and its vortex plugin detached.
                    if (mSwarmFrames >= SWARM_DURATION)
                    {
                        // the Hero should be in the center of the mSwarmBounds
                        Vector2 newStartPos = new Vector2(origSwarmBounds.Center.X, mHeroStartPos.Y);
                        mHero.SetPosition(newStartPos);
                        BeginGlitch();
                        mVortexPlugin.SetLerpToSourceAmount(0.0f, 0.5f);
                        mSwarm.Clear();
                        mSwarm.GetBuffer().RemovePreUpdatePlugin(mVortexPlugin);
                    }
                    else
                    {
                        // Always below 1 here, because the other branch takes any mSwarmFrames at
                        // or above SWARM_DURATION. At 15 of 30 frames it is 0.5: both column ends
                        // move halfway to the centre, the radius becomes Lerp(8, 1, 0.5) = 4.5,
                        // and the first LerpToSource argument falls to 0.5.
                        float clampedTimer = mSwarmFrames / SWARM_DURATION;

                        // Recomputed each frame from the unchanged mSwarmBounds, so the narrowing
                        // depends only on elapsed time, not on the previous frame's values.
                        Vector2 top = mSwarmBounds.GetTopCenter();
                        Vector2 bottom = mSwarmBounds.GetBottomCenter();
                        Vector2 cen = mSwarmBounds.Center;
                        float rad = mSwarmBounds.Width * 0.5f;

                        top = Vector2.Lerp(top, cen, clampedTimer);
                        bottom = Vector2.Lerp(bottom, cen, clampedTimer);
                        rad = MathHelper.Lerp(rad, 1.0f, clampedTimer);

                        mVortexPlugin.SetStartPoint(top);
                        mVortexPlugin.SetEndPoint(bottom);
                        mVortexPlugin.SetRadiusTop(rad);
                        mVortexPlugin.SetRadiusBottom(rad);
                        mVortexPlugin.SetLerpToSourceAmount(1.0f - clampedTimer, 0.5f);
                    }

                    break;
                case THBreachPortalTransitionState.GLITCH_OUT:
                    {
                        // With GLITCH_START at 0, every frame below 90 takes the ramp branch, and
                        // the first frame at or past 90 switches worlds.
                        mGlitchFrameCount += elapsedFrames;

                        // ramp up shake
                        if (mGlitchFrameCount < GLITCH_DURATION)
                        {
                            float strength = (mGlitchFrameCount / GLITCH_DURATION);
                            DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(3.0f * strength);
                        }

                        // The effect amount and shake rise linearly with strength. This amplitude
                        // is set after the one above, so it is the value left for the frame; at 45
                        // frames strength is 0.5, the effect amount is 0.5 and the amplitude is
                        // 2.0.
                        if (mGlitchFrameCount >= GLITCH_START && mGlitchFrameCount < GLITCH_END)
                        {
                            float strength = (mGlitchFrameCount - GLITCH_START) / GLITCH_DURATION;
                            float transitionVal = 0.0f;
                            transitionVal = MathHelper.Lerp(0.0f, BREACH_TRANSITION_STRENGTH, strength);
                            DalviLin.mGraphics.SetBreachTransitionEffectAmount(transitionVal);
                            DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(4.0f * strength);
                        }
                        else if (mGlitchFrameCount >= GLITCH_END)
                        {
                            // Reset so GLITCH_IN reuses the counter from 0.
                            mGlitchFrameCount = 0.0f;

                            //switch the worlds
                            THWorldLayerType newWorld;
                            // The layer type is read before SetWorldLayer, so it still names the
                            // source layer, and the new layer is the other one.
                            if (DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Breach)
                            {
                                newWorld = THWorldLayerType.Outside;
                                DalviLin.mGraphics.SetBreachTransitionEffectParams(PIXELIZATION_AMOUNT, PIXELIZATION_THRESHOLD, SNOW_THRESHOLD, SCANLINE_THRESHOLD, HSYNCTHRESHOLD, HSYNC_INCREMENTS, VSYNCTHRESHOLD, UVCORRUPTIONMIN, UVCORRUPTIONMAX, MIN_TILE_OFFSET, MAX_TILE_OFFSET);
                            }
                            else
                            {
                                newWorld = THWorldLayerType.Breach;
                                DalviLin.mGraphics.SetBreachTransitionEffectParams(PIXELIZATION_AMOUNT, 0.0f, SNOW_THRESHOLD, SCANLINE_THRESHOLD, HSYNCTHRESHOLD, HSYNC_INCREMENTS, VSYNCTHRESHOLD, UVCORRUPTIONMIN, UVCORRUPTIONMAX, MIN_TILE_OFFSET, MAX_TILE_OFFSET);
                            }
                            // The destination is whichever room of the new layer contains the
                            // hero's current position, so the hero keeps its coordinates across
                            // the switch. That room stays paused until RESUME_PLAY.
                            THWorldLayer newLayer = DalviLin.GetGameplay().GetWorld(newWorld);
                            Vector2 heroPos = mHero.GetPosition();
                            mDestRoom = newLayer.GetRoomContaining(heroPos);
                            mDestRoom.SetFullyPaused(true);
                            DalviLin.GetGameplay().SetWorldLayer(mHero, newWorld, mDestRoom.GetName());

                            // Only a door crossing updates the save data, and only when the
                            // destination room has a save station. The first station in its list
                            // supplies the save point, and the bottom centre of its bounds
                            // supplies the position.
                            if (mSourceDoor != null)
                            {
                                List<THSaveStation> saves = mDestRoom.GetSaveStations();
                                if (saves.Count > 0)
                                {
                                    THSaveStation save = saves[0];
                                    THSaveData saveData = DalviLin.mGame.GetCurrentSave();
                                    THArea saveArea = mDestRoom.GetArea(); 
                                    // Entering the Breach writes the breach fields and the drone
                                    // world only. Entering Outside sets both the drone world and
                                    // the main save world to Outside and writes the main room,
                                    // point, area and position.
                                    if (newWorld == THWorldLayerType.Breach)
                                    {
                                        saveData.mDroneSaveWorld = newWorld.ToString();
                                        saveData.mBreachSaveRoom = mDestRoom.GetName();
                                        saveData.mBreachSavePoint = save.GetName();
                                        if (saveArea != null)
                                        {
                                            DalviLin.mGame.GetCurrentSave().mBreachSaveArea = saveArea.GetName();
                                        }
                                        saveData.mBreachSaveRoomPos = save.GetBoundingRect().GetBottomCenter();
                                    }
                                    else
                                    {
                                        saveData.mDroneSaveWorld = THWorldLayerType.Outside.ToString();
                                        saveData.mSaveWorld = saveData.mDroneSaveWorld;
                                        saveData.mSaveRoom = mDestRoom.GetName();
                                        saveData.mSavePoint = save.GetName();
                                        if (saveArea != null)
                                        {
                                            DalviLin.mGame.GetCurrentSave().mSaveArea = saveArea.GetName();
                                        }
                                        saveData.mSaveRoomPos = save.GetBoundingRect().GetBottomCenter();
                                    }
                                }
                            }

                            // The shake and rumble end at the switch, and the hero becomes visible
                            // again before the glitch fades.
                            mSubState = THBreachPortalTransitionState.GLITCH_IN;

                            DalviLin.GetGameplay().GetCamera().EndShake();
                            mRumbleSound.Stop();
                            mHero.SetVisible(true);
                        }

                        break;
                    }
                // Fades the effect over 90 frames: revAmt goes from 1 to 0, so the amount moves
                // from BREACH_TRANSITION_STRENGTH toward the current CRT effect amount. At 45
                // frames with a CRT amount of 0 it is 0.5; at 90 frames it is set to 0 and play
                // resumes on the next call.
                case THBreachPortalTransitionState.GLITCH_IN:
                    mGlitchFrameCount += elapsedFrames;
                    if (mGlitchFrameCount < GLITCH_DURATION)
                    {
                        float revAmt = 1.00f - (mGlitchFrameCount / GLITCH_DURATION);

                        float transitionVal = 0.0f;
                        transitionVal = MathHelper.Lerp(DalviLin.mGraphics.GetCRTEffectAmount(), BREACH_TRANSITION_STRENGTH, revAmt);
                        DalviLin.mGraphics.SetBreachTransitionEffectAmount(transitionVal);
                    }
                    else
                    {
                        DalviLin.mGraphics.SetBreachTransitionEffectAmount(0.0f);
                        mSubState = THBreachPortalTransitionState.RESUME_PLAY;
                    }
                    break;
                // Runs once. It releases input, the destination room and the hero, marks that room
                // as fully entered, restores the button prompt, and unlocks the Breach trophy if
                // it is still locked.
                case THBreachPortalTransitionState.RESUME_PLAY:
                    DalviLin.mGame.mInput.SetPaused(false);
                    mDestRoom.SetFullyPaused(false);
                    mDestRoom.SetFullyInRoom(true);
                    mHero.SetPaused(false);
                    DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);

                    if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Breach))
                    {
                        DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Breach);
                    }
                    
                    return false;
            }
            return true;
        }

    }

    /// <summary>
    /// Plays only the glitch ramp up and back down, with no swarm, world switch, pausing or save
    /// update; the shake and sounds start in the constructor rather than in Initialize.
    /// </summary>
    class THBreachPortalDebugTransition : THBreachPortalTransition
    {
        enum THDebugTransitionState
        {
            GLITCH_IN,
            GLITCH_OUT,
        }

        /// <summary>
        /// Its own counter and sub-state, separate from the base class's private fields of the same
        /// names.
        /// </summary>
        float mGlitchFrameCount = 0.0f;

        THDebugTransitionState mSubState = THDebugTransitionState.GLITCH_OUT;

        public THBreachPortalDebugTransition()
            : base()
        {
            mSubState = THDebugTransitionState.GLITCH_OUT;

            DalviLin.GetGameplay().GetCamera().StartShake(3.0f, 0.0f, -1.0f);
            mGlitchSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransitionFast", THAudio.THPlayOptions.LOOPING);
            mRumbleSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransitionRumble", THAudio.THPlayOptions.LOOPING);
            mRumbleSound.Play();
            mGlitchSound.Play();
        }

        /// <summary>
        /// Overrides without calling the base Initialize, so nothing is paused and no swarm is
        /// created; it always uses the non-zero pixelization threshold.
        /// </summary>
        public override void Initialize()
        {
            DalviLin.mGraphics.SetBreachTransitionEffectParams(PIXELIZATION_AMOUNT, PIXELIZATION_THRESHOLD, SNOW_THRESHOLD, SCANLINE_THRESHOLD, HSYNCTHRESHOLD, HSYNC_INCREMENTS, VSYNCTHRESHOLD, UVCORRUPTIONMIN, UVCORRUPTIONMAX, MIN_TILE_OFFSET, MAX_TILE_OFFSET);
        }

        /// <summary>
        /// GLITCH_OUT ramps the effect from 0 to BREACH_TRANSITION_STRENGTH over 90 frames.
        /// GLITCH_IN then ramps it back down over another 90 and returns false once it reaches 0.
        /// </summary>
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            switch (mSubState)
            {
                case THDebugTransitionState.GLITCH_IN:
                    mGlitchFrameCount += elapsedFrames;
                    if (mGlitchFrameCount < GLITCH_DURATION)
                    {
                        float revAmt = 1.00f - (mGlitchFrameCount / GLITCH_DURATION);

                        float transitionVal = 0.0f;
                        transitionVal = MathHelper.Lerp(0.0f, BREACH_TRANSITION_STRENGTH, revAmt);
                        DalviLin.mGraphics.SetBreachTransitionEffectAmount(transitionVal);
                    }
                    else
                    {
                        DalviLin.mGraphics.SetBreachTransitionEffectAmount(0.0f);
                        return false;
                    }
                    break;
                
                case THDebugTransitionState.GLITCH_OUT:
                {
                    mGlitchFrameCount += elapsedFrames;

                    // ramp up shake
                    if (mGlitchFrameCount < GLITCH_DURATION)
                    {
                        float strength = (mGlitchFrameCount / GLITCH_DURATION);
                        DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(6.0f * strength);
                    }

                    if (mGlitchFrameCount >= GLITCH_START && mGlitchFrameCount < GLITCH_END)
                    {
                        float strength = (mGlitchFrameCount - GLITCH_START) / GLITCH_DURATION;
                        float transitionVal = 0.0f;
                        transitionVal = MathHelper.Lerp(0.0f, BREACH_TRANSITION_STRENGTH, strength);
                        DalviLin.mGraphics.SetBreachTransitionEffectAmount(transitionVal);
                        DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(4.0f * strength);
                    }
                    else if (mGlitchFrameCount >= GLITCH_END)
                    {
                        // Moves straight to the fade with the counter reset; the rumble stops but
                        // no layer changes.
                        mGlitchFrameCount = 0.0f;

                        mSubState = THDebugTransitionState.GLITCH_IN;
                        DalviLin.GetGameplay().GetCamera().EndShake();
                        mRumbleSound.Stop();
                    }

                    break;
                }

            }
            return true;
        }
    }
}
