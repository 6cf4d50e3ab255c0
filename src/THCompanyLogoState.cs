/*
 * Shows two logo sprites as a splash screen, fading the screen in and out in time with the song's
 * beats, then hands control to the title state. Initialize places the sprites, starts a looped
 * song and sets up temporary settings and input so a press can skip the logos. Update steps
 * through four sub-states in order: fade in, idle, fade out, load next. Draw renders both sprites
 * into an off-screen buffer that the render-target methods allocate and free through the pool.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
  class THCompanyLogoState : THPrimaryState
  {
    /// <summary>
    /// Sub-states run in declared order; an OK or Cancel press in FADE_IN or IDLE jumps straight to
    /// FADE_OUT, and LOAD_NEXT ends the state.
    /// </summary>
    private enum THCompanyLogoSubState
    {
      FADE_IN,
      IDLE,
      FADE_OUT,
      LOAD_NEXT
    }

    private GraphicsDeviceManager mDeviceManager;
    private ContentManager mContent;
    
    private RenderTarget2D mDrawBuffer;
    private THSprite mCompanyLogoSprite;

    private THSprite mFMODLogoSprite;
    
    /// <summary>
    /// Times are in song beats, turned into frames with the audio's frames-per-beat, so the fades
    /// follow the song tempo.
    /// </summary>
    private const float FADE_IN_BEATS = 1.0f;
    private const float FADE_OUT_BEATS = 1.0f;
    private const float DURATION_BEATS = 8.0f;
    
    /// <summary>
    /// Screen brightness from 0 (black) to 1 (full), raised in FADE_IN and lowered in FADE_OUT.
    /// </summary>
    private float mFadeAmount = 0.0f;
    private THCompanyLogoSubState mSubState = THCompanyLogoSubState.FADE_IN;

    public THCompanyLogoState(GraphicsDeviceManager deviceManager, ContentManager content) : base()
    {
      mDeviceManager = deviceManager;
      mContent = content;
      mSubState = THCompanyLogoSubState.FADE_IN;
    }

    public override void Initialize()
    {
      SetPaused(false);
      DalviLin.mGraphics.SetBloomBrightness(0.0f);
      DalviLin.mGame.mAudio.StopAllSoundEffects();

      RebuildRenderTargets();

      mCompanyLogoSprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData,
                                        DalviLin.mGame.GetUISpriteTexture());
      mCompanyLogoSprite.PlayAnimation("SyroRenGamesLogo", true);

      RectangleF bounds = mCompanyLogoSprite.GetVisualBounds();
      // Centres the logo in the default bounds; e.g. a width of 320 and a logo 100 wide gives x =
      // 110.
      Vector2 pos = new Vector2((THGraphics.DEFAULT_BOUNDS.Width - bounds.Width) * 0.5f, (THGraphics.DEFAULT_BOUNDS.Height - bounds.Height) * 0.5f);
      mCompanyLogoSprite.SetPosition(pos);

      mFMODLogoSprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData,
                                  DalviLin.mGame.GetUISpriteTexture());
      mFMODLogoSprite.PlayAnimation("FMODLogo", true);

      bounds = mFMODLogoSprite.GetVisualBounds();
      pos = new Vector2(24.0f, 200.0f);
      mFMODLogoSprite.SetPosition(pos);

      DalviLin.mGame.mAudio.PauseSong();
      // The idle timeout and the fade speeds read this song's beat count and frames-per-beat.
      DalviLin.mGame.mAudio.PlaySong("AV2_8AggressiveLooped", true, 0.0f, 0.0f);
      // Settings and input are set up here so OK and Cancel can be read while the logos show;
      // LOAD_NEXT clears the settings again.
      THSettingsData settingsData = new THSettingsData();
      settingsData.Initialize();
      settingsData.InitializeButtonMappings();
      settingsData.InitializeKeyMappings();
      DalviLin.mGame.SetSettingsData(settingsData);
      DalviLin.mGame.InitializeInput();
    }

    public override void Shutdown()
    {
      THRenderTargetPool.Free(ref mDrawBuffer);
      base.Shutdown();
    }

    public override void RebuildRenderTargets()
    {
      // Frees the existing buffer before allocating one at the current draw size.
      THRenderTargetPool.Free(ref mDrawBuffer);

      mDrawBuffer = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(),
                                     "CompanyLogoState_DrawBuffer", RenderTargetUsage.DiscardContents);
    }

    public override bool Update(float elapsedFrames, float elapsedMusicFrames)
    {
      mCompanyLogoSprite.Update(elapsedFrames);

      mFMODLogoSprite.Update(elapsedFrames);

      switch (mSubState)
      {
        case THCompanyLogoSubState.FADE_IN:
          // A skip during fade-in starts the fade-out from the current brightness, so that
          // fade-out is shorter.
          if (DalviLin.mGame.mInput.OKDepressed() || DalviLin.mGame.mInput.CancelDepressed())
          {
            mSubState = THCompanyLogoSubState.FADE_OUT;
          }
          else
          {
            float framesToFade = FADE_IN_BEATS * DalviLin.mGame.mAudio.GetFramesPerBeat();
            // e.g. with 30 frames per beat and 1 elapsed frame this adds 1/30, so the fade takes
            // one beat of 30 frames.
            mFadeAmount += elapsedFrames / framesToFade;
            if (mFadeAmount >= 1.0f)
            {
              // Clamps the overshoot from the last step before switching to IDLE.
              mFadeAmount = 1.0f;
              mSubState = THCompanyLogoSubState.IDLE;
            }
          }
          DalviLin.mGraphics.SetScreenBrightness(mFadeAmount);
          break;
        case THCompanyLogoSubState.IDLE:
          if (DalviLin.mGame.mInput.OKDepressed() || DalviLin.mGame.mInput.CancelDepressed())
          {
            mSubState = THCompanyLogoSubState.FADE_OUT;
          }
          else if (DalviLin.mGame.mAudio.GetBeatCount() >= DURATION_BEATS - 1)
          {
            // With DURATION_BEATS at 8, IDLE ends once the beat count reaches 7, leaving one beat
            // for the fade-out.
            mSubState = THCompanyLogoSubState.FADE_OUT;
          }
          break;
        case THCompanyLogoSubState.FADE_OUT:
          {
            float framesToFade = FADE_OUT_BEATS * DalviLin.mGame.mAudio.GetFramesPerBeat();
            mFadeAmount -= elapsedFrames / framesToFade;
            if (mFadeAmount <= 0.0f)
            {
              mFadeAmount = 0.0f;
              mSubState = THCompanyLogoSubState.LOAD_NEXT;
            }
            DalviLin.mGraphics.SetScreenBrightness(mFadeAmount);
          }
          break;
        case THCompanyLogoSubState.LOAD_NEXT:
          // Drops the temporary settings made in Initialize before the title state starts.
          DalviLin.mGame.SetSettingsData(null);
          mNextState = new THTitleState(DalviLin.mGraphics.GetDeviceManager(), this.mContent, false);
          //Go to the next state...
          return false;
      }

      // Every sub-state except LOAD_NEXT keeps this state running.
      return true;
    }

    public override RenderTarget2D Draw(SpriteBatch spriteBatch)
    {
      float counter = DalviLin.mGame.mAudio.GetBeatCount();

      // Both sprites go into the buffer at full colour; the fade comes only from the screen
      // brightness set in Update.
      DalviLin.mGraphics.SetRenderTarget(mDrawBuffer);
      DalviLin.mGame.GraphicsDevice.Clear(Color.Black);
      spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null);
      mCompanyLogoSprite.Draw(spriteBatch);
      mFMODLogoSprite.Draw(spriteBatch);
      spriteBatch.End();
      return this.mDrawBuffer;
    }
  }
}
