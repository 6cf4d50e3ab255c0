/*
 * A charge-up beam weapon whose Fire does nothing; the effect runs entirely from Update. Each
 * frame, Update polls the bound action, raises mGlitchLerp while the action is held and lowers it
 * when released, and clamps it to 0..1. It then pushes the same position, halved velocity,
 * rotation and mGlitchLerp emission scale into all six particle spawners. While the charge is
 * above 0, it also drives a muzzle flash sprite, a looping sound and the HUD panel. Damage is
 * taken from the central spawner's particle buffer on every update. AddToFactory and Create let
 * the weapon factory build it by key.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


namespace WelveRex
{
  [THFactory(typeof(THGlitchRay))]
  class THGlitchRay : THWeapon
  {
    /// <summary>
    /// Drawn only while mGlitchLerp is above 0. Its tint is the central spawner's colour, with
    /// alpha scaled by the charge.
    /// </summary>
    public THSprite mMuzzleFlashSprite;

    protected THSoundEffect mGlitchRaySound;
    protected THParticleSpawner mMainSpawner;
    protected THParticleSpawner mCentralSpawner;
    protected THParticleSpawner mDistortionSpawner;
    protected THParticleSpawner mDistortionSpawner2;
    protected THParticleSpawner mOutlineSpawner;
    protected THParticleSpawner mShadowSpawner;
    /// <summary>
    /// Records whether Resume has been issued, so Pause and Resume are sent only when the charge
    /// crosses 0 and not on every frame.
    /// </summary>
    private bool  mSoundPlaying;

    /// <summary>
    /// Registers Create under the key "AddressDisruptor1", so the factory can build this class from
    /// a weapon name.
    /// </summary>
    public static void AddToFactory()
    {
      THWeaponFactory.AddDelegate("AddressDisruptor1", Create );
    }

    public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
    {
      return new THGlitchRay(content, weaponData, spriteData, texture);
    }

    /// <summary>
    /// Rates are per elapsed frame. From 0, full charge takes about 7 frames of holding (0.15 × 7 =
    /// 1.05, clamped to 1). From 1, fading out takes 20 frames after release (1 / 0.05).
    /// </summary>
    private const float ACCELERATION = 0.15f;
    private const float DECELERATION = 0.05f;
    /// <summary>
    /// Charge level in 0..1. It is shared by Update, RequiresUpdate and DrawCharacter.
    /// </summary>
    private float mGlitchLerp = 0;

    public THGlitchRay(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
      : base(content, weaponData, spriteData, texture)
    {
      // The looping sound is paused right away, so it stays silent until Update resumes it when
      // the charge rises above 0.
      mGlitchRaySound = DalviLin.mGame.mAudio.mGlitchRaySound;
      mGlitchRaySound.SetLooped(true);
      mGlitchRaySound.Pause();

      //Loading the spawners.
      CreateSpawners(content);


      mMuzzleFlashSprite = new THSprite(mSpriteData, mSpriteTexture);
      mMuzzleFlashSprite.PlayAnimation(GetAnimation(), true);

      mMuzzleFlashSprite.SetVisible(false);
      mMuzzleFlashSprite.SetPaused(false);
      // Reads mCentralSpawner, so CreateSpawners must run before this line. An override of
      // CreateSpawners that leaves mCentralSpawner unset makes the constructor throw here.
      mMuzzleFlashSprite.SetTint(mCentralSpawner.GetSpawnerData().mColor);
    }

    /* Describes which particle spawners we use for this weapon */
    public virtual void CreateSpawners(ContentManager content){
      THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

      mDistortionSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("GlitchGunDistortion"), DalviLin.mGame.GetSpriteEffect());
      mDistortionSpawner2 = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("GlitchGunDistortion2"), DalviLin.mGame.GetSpriteEffect());
      
      mMainSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("GlitchGunMain"), DalviLin.GetGameplay().GetGridEffect());
      mCentralSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("GlitchGunConcentricWave"), DalviLin.mGame.GetSpriteEffect());
      mOutlineSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("GridOutline"), DalviLin.GetGameplay().GetGridEffect());
      mShadowSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("GridShadows"), DalviLin.GetGameplay().GetGridEffect());
    }

    /// <summary>
    /// Keeps updates coming after unequip until the charge decays to 0, so the particles, sound and
    /// flash can fade out instead of cutting off.
    /// </summary>
    public override bool RequiresUpdate() { return IsEquipped() || mGlitchLerp > 0; }

    public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
    {
    }

    public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
    {
      base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);
      THIndra indra = character as THIndra;

      // Reset every frame, so the weapon counts as firing only while it is equipped, allowed to
      // fire and the action is held.
      mIsFiring = false;
      if (canFire && IsEquipped())
      {
        mIsFiring = indra.mInput.ActionDown(GetAction());
      }

      //While the action is held GlitchLerp is raised towards '1' to power the weapon up, when it is released it is 
      //lowered back to '0', fading the effect out over time.
      if (mIsFiring){
        mGlitchLerp += elapsedFrames * ACCELERATION;
      }
      else{
        mGlitchLerp -= elapsedFrames * DECELERATION;
      }
      // Example: with a charge of 0.9 and 1 frame held, 0.9 + 0.15 = 1.05, which clamps to 1.
      mGlitchLerp = MathHelper.Clamp(mGlitchLerp,0,1);

      // Halves only the local copy. Vector2 is a struct, so the caller's velocity is unchanged and
      // only the spawners get the damped value.
      velocity *= 0.5f;

      /* Each update the current values are plugged into the spawners to be rendered later.
       */

      //Shadows
      mShadowSpawner.SetPosition(smoothedPosition);
      mShadowSpawner.SetVelocity(velocity);
      mShadowSpawner.SetRotation(smoothedAngle);
      
      //Emission follows the lerp value; at '0' nothing is emitted.
      mShadowSpawner.SetEmissionScale(mGlitchLerp);
      
      // Every spawner gets the same extra lifetime and scale from the base weapon getters, so all
      // the layers stay in step.
      mShadowSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
      mShadowSpawner.SetAdditionalScale(GetParticleAdditionalScale());

      //Central glow

      mCentralSpawner.SetPosition(smoothedPosition);
      mCentralSpawner.SetVelocity(velocity);
      mCentralSpawner.SetRotation(smoothedAngle);
      mCentralSpawner.SetEmissionScale(mGlitchLerp);
      mCentralSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
      mCentralSpawner.SetAdditionalScale(GetParticleAdditionalScale());

      //Main flare

      mMainSpawner.SetPosition(smoothedPosition);
      mMainSpawner.SetVelocity(velocity);
      mMainSpawner.SetRotation(smoothedAngle);
      mMainSpawner.SetEmissionScale(mGlitchLerp);
      mMainSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
      mMainSpawner.SetAdditionalScale(GetParticleAdditionalScale());

      //Outlines

      mOutlineSpawner.SetPosition(smoothedPosition);
      mOutlineSpawner.SetVelocity(velocity);
      mOutlineSpawner.SetRotation(smoothedAngle);
      mOutlineSpawner.SetEmissionScale(mGlitchLerp);
      mOutlineSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
      mOutlineSpawner.SetAdditionalScale(GetParticleAdditionalScale());

      //And finally the distortion spawners

      mDistortionSpawner.SetPosition(smoothedPosition);
      mDistortionSpawner.SetVelocity(velocity);
      mDistortionSpawner.SetRotation(smoothedAngle);
      mDistortionSpawner.SetEmissionScale(mGlitchLerp);
      mDistortionSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
      mDistortionSpawner.SetAdditionalScale(GetParticleAdditionalScale());

      mDistortionSpawner2.SetPosition(smoothedPosition);
      mDistortionSpawner2.SetVelocity(velocity);
      mDistortionSpawner2.SetRotation(smoothedAngle);
      mDistortionSpawner2.SetEmissionScale(mGlitchLerp);
      mDistortionSpawner2.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
      mDistortionSpawner2.SetAdditionalScale(GetParticleAdditionalScale());


      //Audio, muzzle flash and HUD.

      if (mGlitchLerp == 0 && mSoundPlaying){
        mGlitchRaySound.Pause();
        mSoundPlaying = false;
        mMuzzleFlashSprite.SetVisible(false); 
        DalviLin.GetGameplay().GetHUD().GetHackingRayUI().Hide(); 
      }else if (mGlitchLerp > 0){

        DalviLin.GetGameplay().GetHUD().GetHackingRayUI().Show();

        if (!mSoundPlaying){
          mGlitchRaySound.Resume();
          mSoundPlaying = true;
        }

        Vector4 flashTintColour = mCentralSpawner.GetSpawnerData().mColor;

        // Fades the flash with the charge. For example, a charge of 0.5 halves the spawner
        // colour's alpha.
        flashTintColour.W *= mGlitchLerp;

        mMuzzleFlashSprite.SetTint(flashTintColour);
        mMuzzleFlashSprite.SetVisible(true);
        mMuzzleFlashSprite.SetPosition(position);
        mMuzzleFlashSprite.SetAngle(angle);
        mMuzzleFlashSprite.SetFlip(flip);
        mMuzzleFlashSprite.Update(elapsedFrames);   

        // Lerp(0, 1, x) equals x, so volume rises and falls exactly with the charge.
        float volume = MathHelper.Lerp(0,1,mGlitchLerp);
        mGlitchRaySound.SetVolume( volume );
        
      }
      // Called every update, even at zero charge. Damage comes from whatever particles sit in the
      // central spawner's buffer, with 0.75 passed as the third argument.
      mCentralSpawner.GetBuffer().ComputeDamage(character, this, 0.75f);  
      // Reports whether the action was held this frame, not whether the effect is still visible.
      return mIsFiring;
    }

    public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
    {
      // Uses its own additive batch for the flash and skips drawing entirely once the charge is 0.
      if (mGlitchLerp > 0 ){
        Effect effect = DalviLin.mGame.GetSpriteEffect();
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect, null);
        mMuzzleFlashSprite.Draw(spriteBatch);
        spriteBatch.End();
      }
    }

  }
}
