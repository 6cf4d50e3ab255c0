/*
 * A continuous laser weapon driven from Update rather than Fire. While the action is held, the
 * beam width snaps to the weapon data width, damage is enabled and mLaserLerp grows 0.05 per
 * frame. On release, the charge drops to 0 at once and the width shrinks 0.66 per frame until the
 * beam disappears. UpdateLaser turns the charge and muzzle angle into the THLaser's endpoints,
 * impact scale and width. The looping sound is paused and resumed only on transitions, and its
 * pitch follows the charge.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
  class THIonBeam : THWeapon
  {
    private THSoundEffect mIonBeamSound;
    private bool mSoundPlaying;
    /// <summary>
    /// Owns beam rendering and damage. It is shut down together with this weapon.
    /// </summary>
    public THLaser mLaser;

    const float ACCELERATION = 0.05f;
    const float DEELERATION = 0.66f;
    const float LASER_START_SCROLL_RATE = 4.0f;
    const float LASER_END_SCROLL_RATE = 4.0f;
    const float LASER_START_BASE_SCALE = 1.0f;
    const float LASER_END_BASE_SCALE = 0.4f;
    const float LASER_LERP_POWER = 8.0f;
    const float PUSHBACK_MULTIPLIER = 0.25f;
    float mLaserLerp = 0;
    /// <summary>
    /// Kept between frames. After release the pitch stays at its last value while the beam fades.
    /// </summary>
    float mPitch = 0;

    /// <summary>
    /// Current beam thickness. A value of 0 hides the laser and skips drawing.
    /// </summary>
    float mWidth;
    Vector2 mMuzzlePos = Vector2.Zero;

    public THIonBeam(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
      : base(content, weaponData, spriteData, texture)
    {
      mIonBeamSound = DalviLin.mGame.mAudio.mIonBeamSound;
      mIonBeamSound.SetLooped(true);
      mIonBeamSound.Pause();

      mWidth = 0;
      Texture2D laserTexture = content.Load<Texture2D>("Art/Textures/Effects/" + GetLaserTexture());

      mLaser = new THLaser(this, content, laserTexture, mWidth, spriteData, texture, GetImpactName() );
      mLaser.SetRenderType(THRenderType.Alpha);
      mLaser.SetVisible(false);
      mLaser.SetImpactColor(new Color(246, 0, 0));
    }
    public override void Shutdown()
    {
      mLaser.Shutdown();
      base.Shutdown();
    }
    public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
    {
    }
    public override bool RequiresUpdate()
    {
      return IsEquipped() || mLaserLerp>0;
    }

    public override void Unequip()
    {
      base.Unequip();
      // Zeroing the width makes the beam vanish immediately instead of fading. The pause goes
      // through the audio object's field, which the constructor also stored in mIonBeamSound.
      mWidth = 0;
      DalviLin.mGame.mAudio.mIonBeamSound.Pause();
      mSoundPlaying = false;
    }

    public override bool Update(float elapsedFrames,
                                bool canFire,
                                THCharacter character,
                                Vector2 position, 
                                Vector2 smoothedPosition, 
                                Vector2 velocity, 
                                float angle, 
                                float smoothedAngle,
                                SpriteEffects flip)
    {
      base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);
      THIndra indra = character as THIndra;

      float dt = elapsedFrames;

      mIsFiring = false;
      if (mEquipped && canFire)
      {
        mIsFiring = indra.mInput.ActionDown(mAction);
      }

      mMuzzlePos = position;

      if (mIsFiring)
      {
        mLaserLerp += dt * ACCELERATION;
        mWidth = mWeaponData.mWidth;
        mLaser.ToggleDamage(true);
      }
      else
      {
        mLaser.ToggleDamage(false);
        // Unlike the width, the charge resets instantly. For example, a width of 6 takes about 9
        // frames to fade (6 / 0.66) while the charge is already 0.
        mLaserLerp = 0;
        mWidth -= dt * DEELERATION;
      }

      mLaserLerp = MathHelper.Clamp(mLaserLerp, 0, 1);
      mWidth = Math.Max(mWidth, 0);

      if (mWidth > 0)
      {
        mLaser.SetVisible(true);

        UpdateLaser(dt, mMuzzlePos, angle, character);

        // A charge of 0 with a width above 0 means the beam is fading after release, so the sound
        // is paused during the fade.
        if (mLaserLerp == 0)
        {
          if (mSoundPlaying)
          {
            mIonBeamSound.Pause();
            mSoundPlaying = false;
          }
        }
        else if (!mSoundPlaying)
        {
          mIonBeamSound.Resume();
          mSoundPlaying = true;
        }
        if (mIsFiring)
        {
          // At charge 0 the pitch is 1.0, at 0.5 it is 0.25, and at 1 it is -0.5.
          mPitch = MathHelper.Lerp(1.0f, -0.5f, mLaserLerp);
        }
        mIonBeamSound.SetPitch(mPitch);
      }
      else
      {
        mLaser.SetVisible(false);
      }

      return mIsFiring;
    }

    internal void UpdateLaser(float elapsedFrames, Vector2 muzzlePos, float muzzleAngle, THCharacter character)
    {
      Matrix mat = Matrix.CreateRotationZ(muzzleAngle);

      float lerpAmount = mLaserLerp;

      Color coreColor = Color.Lerp(Color.LightGray, Color.White, lerpAmount);
      Color outerColor = Color.Lerp(Color.DarkGray, Color.White, lerpAmount);

      float scrollRate = MathHelper.Lerp(LASER_START_SCROLL_RATE, LASER_END_SCROLL_RATE, lerpAmount);
      float baseScaleTo = 0.01f;
      float maxScale;
      // Length grows with charge. For example, with GetLength() of 400 and charge 0.5, the length
      // is 0.01 + 0.5 × 399.99 ≈ 200. At charge 0, which happens only while fading, the beam keeps
      // full length.
      if (mLaserLerp > 0)
      {
        maxScale = MathHelper.Lerp(baseScaleTo, GetLength(), mLaserLerp);
      }
      else
      {
        maxScale = GetLength();
      }


      mLaser.SetStartPos(muzzlePos);
      // The end point is the muzzle plus the length along +X, rotated by the muzzle angle.
      mLaser.SetEndPos(muzzlePos + Vector2.Transform(new Vector2(maxScale, 0), mat));

      if (mLaserLerp <= 0)
      {
        mLaser.ShowImpact(false);
      }
      else
      {
        // The impact marker grows from half size at charge 0 to full size at charge 1.
        Vector2 impactScale = Vector2.Lerp(new Vector2(0.5f, 0.5f), new Vector2(1.0f, 1.0f), lerpAmount);
        mLaser.SetImpactScale(impactScale);
        mLaser.ShowImpact(true);
      }
      mLaser.SetScrollRate(scrollRate);
      mLaser.SetWidth(mWidth);
      mLaser.Update(elapsedFrames, character);

    }
    public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
    {
      // Matches Update's rule that a width of 0 means no beam.
      if (mWidth == 0)
      {
        return;
      }

      mLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
    }
  }

}
