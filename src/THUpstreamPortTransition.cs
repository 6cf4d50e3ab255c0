/*
 * Carries the hero from one upstream port to another behind a fade. The source port closes and a
 * 30-frame pause follows. The screen then fades to black over 60 frames, and only when it is fully
 * dark is the destination room loaded and the hero placed at the destination port. A 120-frame
 * pause in darkness follows, then a fade back in, a 30-frame pause and the destination port
 * opening. Input, room and hero are released last. mPauseFrameCount is reset to zero each time a
 * pause is entered, and Update returns false only when play resumes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    class THUpstreamPortTransition : DalviLinState
    {
        /// <summary>
        /// Brightness changes by elapsedFrames / 60 per update, so at one frame per update a full
        /// fade takes 60 updates and each step is about 0.017.
        /// </summary>
        const float FADE_FRAMES = 60.0f;
        const float PAUSE1_FRAMES = 30.0f;
        const float PAUSE2_FRAMES = 120.0f;
        const float PAUSE3_FRAMES = 30.0f;

        enum THUpstreamPortTransitionState
        {
            EGG_CLOSES,
            PAUSE1,
            FADE_OUT,
            PAUSE2,
            FADE_IN,
            PAUSE3,
            EGG_OPENS,
            RESUME_PLAY
        }

        THUpstreamPort mSourcePort;
        THUpstreamPort mDestPort;

        /// <summary>
        /// mSourceRoom is taken in the constructor, before LoadRoom changes the current room, so it
        /// names the room the hero left.
        /// </summary>
        THRoom mSourceRoom;
        THRoom mDestRoom;

        THHero mHero;

        float mPauseFrameCount;
        THUpstreamPortTransitionState mSubState;

        public THUpstreamPortTransition(THUpstreamPort sourcePort, THHero hero)
        {
            // Captured at construction, so the transition must be created while the source room is
            // still current.
            mSourceRoom = DalviLin.GetGameplay().GetCurrentRoom();
            mSourcePort = sourcePort;
            mHero = hero;
            mSubState = THUpstreamPortTransitionState.EGG_CLOSES;
        }

        public override void Initialize()
        {
            // The hero's input, the global input and the hero are all paused here and stay paused
            // until RESUME_PLAY, so nothing can move the hero mid-transition.
            mHero.GetInput().SetPaused(true);
            DalviLin.mGame.mInput.SetPaused(true);
            mHero.SetPaused(true);
            // The port is forced open first so Close always animates from the open state; the
            // button prompt is hidden for the whole transition.
            mSourcePort.SetOpen();
            mSourcePort.Close();

            DalviLin.GetGameplay().GetButtonPrompt().SetVisible(false);
           
            base.Initialize();
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            switch (mSubState)
            {
                case THUpstreamPortTransitionState.EGG_CLOSES:
                    // Ports report the same states as primordial save stations; the first pause
                    // starts only when the closing animation reaches CLOSED.
                    if (mSourcePort.GetState() == THPrimordialSaveStationState.CLOSED)
                    {
                        mPauseFrameCount = 0;
                        mSubState = THUpstreamPortTransitionState.PAUSE1;
                    }
                    break;

                case THUpstreamPortTransitionState.PAUSE1:
                    mPauseFrameCount += elapsedFrames;
                    if (mPauseFrameCount >= PAUSE1_FRAMES)
                        mSubState = THUpstreamPortTransitionState.FADE_OUT;
                    break;

                case THUpstreamPortTransitionState.FADE_OUT:
                {
                    // The fade starts from the current screen brightness, e.g. from 1.0 it is 0.5
                    // after 30 frames, and clamping stops it at 0.
                    float brightness = DalviLin.mGraphics.GetScreenBrightness();
                    brightness -= elapsedFrames / FADE_FRAMES;
                    brightness = MathHelper.Clamp(brightness, 0.0f, 1.0f);
                    DalviLin.mGraphics.SetScreenBrightness(brightness);

                    // The room is swapped only once the screen is fully dark, so the load happens
                    // out of view.
                    if (brightness <= 0.0f)
                    {
                        // The destination room is loaded into the current world layer, using the
                        // DestRoom and DestPort properties of the source port's map object.
                        THWorldLayer destWorldLayer = DalviLin.GetGameplay().GetCurrentWorldLayer();
                        string destroomname = mSourcePort.GetMapObject().GetProperty("DestRoom");
                        string destportname = mSourcePort.GetMapObject().GetProperty("DestPort");
                        mDestRoom = DalviLin.GetGameplay().LoadRoom(destWorldLayer, mHero, destroomname);
                        // The DestPort name must name a THUpstreamPort in the loaded room;
                        // otherwise the as-cast yields null and the next call throws.
                        mDestPort = mDestRoom.GetSaveStation(destportname) as THUpstreamPort;
                        // The destination port is set closed and given one update with this
                        // frame's time, so PAUSE3 has a closed port to open.
                        mDestPort.SetClosed();
                        mDestPort.Update(elapsedFrames);

                        // The hero is placed at the bottom center of the destination port's
                        // bounding rectangle.
                        mHero.SetPosition(mDestPort.GetBoundingRect().GetBottomCenter());

                        mPauseFrameCount = 0;
                        mSubState = THUpstreamPortTransitionState.PAUSE2;
                    }
                    break;
                }

                case THUpstreamPortTransitionState.PAUSE2:
                    mPauseFrameCount += elapsedFrames;
                    if (mPauseFrameCount >= PAUSE2_FRAMES)
                        mSubState = THUpstreamPortTransitionState.FADE_IN;
                    break;

                case THUpstreamPortTransitionState.FADE_IN:
                {
                    float brightness = DalviLin.mGraphics.GetScreenBrightness();
                    // Mirrors the fade out: brightness rises by elapsedFrames / 60 and is clamped,
                    // so the pause counter starts only once it reaches exactly 1.
                    brightness += elapsedFrames / FADE_FRAMES;
                    brightness = MathHelper.Clamp(brightness, 0.0f, 1.0f);
                    DalviLin.mGraphics.SetScreenBrightness(brightness);

                    if (brightness >= 1.0f)
                    {
                        mPauseFrameCount = 0;
                        mSubState = THUpstreamPortTransitionState.PAUSE3;
                    }
                    break;
                }

                case THUpstreamPortTransitionState.PAUSE3:
                    mPauseFrameCount += elapsedFrames;
                    if (mPauseFrameCount >= PAUSE3_FRAMES)
                    { 
                        // Open only starts the port's opening animation; EGG_OPENS waits for it to
                        // report OPEN.
                        mDestPort.Open();
                        mSubState = THUpstreamPortTransitionState.EGG_OPENS;
                    }
                    break;

                case THUpstreamPortTransitionState.EGG_OPENS:
                    if (mDestPort.GetState() == THPrimordialSaveStationState.OPEN)
                    {
                        mSubState = THUpstreamPortTransitionState.RESUME_PLAY;
                    }
                    break;

                case THUpstreamPortTransitionState.RESUME_PLAY:
                    // Input is released, the destination room is unpaused and marked fully in the
                    // room, and the hero and the prompt are restored, all on the last frame before
                    // the state ends.
                    DalviLin.mGame.mInput.SetPaused(false);
                    mDestRoom.SetFullyPaused(false);
                    mDestRoom.SetFullyInRoom(true);
                    
                    mHero.SetPaused(false);
                    mHero.GetInput().SetPaused(false);
                    DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);
                    return false;
            }
            return true;
        }
    }
}
