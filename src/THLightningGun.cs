/*
 * A continuous lightning weapon with the same charge and width cycle as a held beam. Holding the
 * action enables damage and raises mLightningLerp by 0.05 per frame. Releasing it zeroes the
 * charge and thins the bolt by 1.0 per frame. Each frame, UpdateLightning aims the bolt along the
 * muzzle angle but bends it to the nearest living enemy in front of the muzzle within range, which
 * also changes its zigzag and width. A tip sprite sits at the bolt's end whenever the bolt reports
 * no surface contact. The looping sound pauses and resumes as the charge crosses 0.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
  class THLightningGun : THWeapon
  {
    private THSoundEffect mLightningGunSound;
    private bool mSoundPlaying;
    public THLightningBolt mLightningBolt;
    /// <summary>
    /// Plays "LightningGunTip" at the bolt's end point. It is hidden when the bolt touches a
    /// surface or is gone.
    /// </summary>
    public THSprite mTipSprite;

    private const float ACCELERATION = 0.05f;
    private const float DEELERATION = 1.00f;
    private const float LASER_START_SCROLL_RATE = 1.0f;
    private const float LASER_END_SCROLL_RATE = 1.0f;
    private const float LASER_START_BASE_SCALE = 1.0f;
    private const float LASER_END_BASE_SCALE = 0.4f;
    private const float LASER_LERP_POWER = 8.0f;
    private const float PUSHBACK_MULTIPLIER = 0.25f;
    private float mLightningLerp = 0;
    private float mWidth;
    private Vector2 mMuzzlePos = Vector2.Zero;

    public THLightningGun(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
      : base(content, weaponData, spriteData, texture)
    {
      mLightningGunSound = DalviLin.mGame.mAudio.mLightningGunSound;
      // Volume is set once here. Update changes only the pause state.
      mLightningGunSound.SetVolume(0.5f);
      mLightningGunSound.SetLooped(true);
      mLightningGunSound.Pause();

      mWidth = 0;
      Texture2D lightningTexture = content.Load<Texture2D>("Art/Textures/Effects/" + GetLaserTexture());

      mLightningBolt = new THLightningBolt(this, content, lightningTexture, mWidth, spriteData, texture, GetImpactName());
      mLightningBolt.SetVisible(false);
      mTipSprite = new THSprite(mSpriteData, mSpriteTexture);
      mTipSprite.PlayAnimation("LightningGunTip", true);
      mTipSprite.SetVisible(false);
    }
    public override void Shutdown()
    {
      mLightningBolt.Shutdown();
      base.Shutdown();
    }
    public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
    {
    }
    public override bool RequiresUpdate()
    {
      return IsEquipped() || mLightningLerp > 0;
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
        mLightningLerp += dt * ACCELERATION;
        mWidth = mWeaponData.mWidth;
        mLightningBolt.ToggleDamage(true);
      }
      else
      {
        mLightningBolt.ToggleDamage(false);
        // The charge resets at once while the width fades. For example, a width of 8 disappears
        // after 8 frames at 1.0 per frame.
        mLightningLerp = 0;
        mWidth -= dt * DEELERATION;
      }

      mLightningLerp = MathHelper.Clamp(mLightningLerp, 0, 1);
      mWidth = Math.Max(mWidth, 0);

      if (mWidth > 0)
      {
        mLightningBolt.SetVisible(true);
        UpdateLightning(dt, mMuzzlePos, angle, character);

        // Visibility is decided after UpdateLightning, so it uses this frame's contact result and
        // end point.
        if (mLightningBolt.GetSurfaceContact())
        {
          mTipSprite.SetVisible(false);
        }
        else
        {
          mTipSprite.SetVisible(true);
          Vector2 tipPos = mLightningBolt.GetEndPos();
          mTipSprite.SetPosition(tipPos);
          mTipSprite.Update(elapsedFrames);
        }

        // A charge of 0 with a width above 0 means the bolt is fading after release, so the sound
        // is paused during the fade.
        if (mLightningLerp == 0)
        {
          if (mSoundPlaying)
          {
            mLightningGunSound.Pause();
            mSoundPlaying = false;
          }
        }
        else if (!mSoundPlaying)
        {
          mLightningGunSound.Resume();
          mSoundPlaying = true;
        }
      }
      else
      {
        mLightningBolt.SetVisible(false);
        mTipSprite.SetVisible(false);
      }

      return mIsFiring;
    }

    internal void UpdateLightning(float elapsedFrames, Vector2 muzzlePos, float muzzleAngle, THCharacter character)
    {
      Matrix mat = Matrix.CreateRotationZ(muzzleAngle);

      float lerpAmount = mLightningLerp;

      Color coreColor = Color.Lerp(Color.LightGray, Color.White, lerpAmount);
      Color outerColor = Color.Lerp(Color.DarkGray, Color.White, lerpAmount);

      float scrollRate = MathHelper.Lerp(LASER_START_SCROLL_RATE, LASER_END_SCROLL_RATE, lerpAmount);
      // Starts as the weapon's range and shrinks to each closer qualifying enemy. After the loop
      // it holds the distance to the nearest one.
      float maxScale = GetLength();

      Vector2 dir = new Vector2(1.0f, 0);
      dir = Vector2.Transform(dir, mat);

      Vector2 adjustedDir = dir;
      // These are the untargeted defaults: a gentle zigzag and 75% width. A matched enemy switches
      // them to full zigzag and full width.
      mLightningBolt.SetZigZagScale(0.15f);
      mLightningBolt.SetWidth(mWidth * 0.75f);

      //Deflect the bolt towards the nearest enemy in front of the muzzle
      foreach (DalviLinObject npc in DalviLin.GetGameplay().GetCurrentRoom().GetNPCs())
      {
        THNPC enemy = npc as THNPC;

        // Only THNPC instances that are hostile to the wielder's allegiance and not dying or dead
        // can attract the bolt.
        if (enemy != null && enemy.IsEnemy(character.GetAllegiance()) && !enemy.IsDyingOrDead())
        { 
          Vector2 npcDelta = npc.GetPosition() - muzzlePos;
          float distance = npcDelta.Length();
          // The length is read before Normalize, so the distance stays the true distance.
          npcDelta.Normalize();
          
          // Only enemies in the half-plane the muzzle faces qualify, since a dot product of 0 or
          // more means within 90° of the aim. For example, aiming along (1,0) at an enemy whose
          // direction is (-0.6,0.8) gives -0.6, so that enemy is skipped. Strict < keeps the
          // earlier enemy on equal distances.
          if (Vector2.Dot(npcDelta, dir) >= 0 && distance < maxScale)
          {
            maxScale = distance;
            adjustedDir = npcDelta;
            mLightningBolt.SetZigZagScale(1);
            mLightningBolt.SetWidth(mWidth);
          }
        }
      }

      float baseScaleTo = 0.01f;

      {
        float scale;
        if (mLightningLerp > 0)
        {
          // The bolt extends from 0.01 toward the target distance as the charge rises. At charge
          // 0, while fading, it keeps full length.
          scale = MathHelper.Lerp(baseScaleTo, maxScale, mLightningLerp); 
        }
        else
        {
          scale = maxScale;
        }

        mLightningBolt.SetStartPos(muzzlePos);
        // Uses adjustedDir, which points at a matched enemy rather than along the muzzle angle.
        mLightningBolt.SetEndPos(muzzlePos + adjustedDir*scale);
      }

      if (mLightningLerp <= 0)
      {
        mLightningBolt.ShowImpact(false);
      }
      else
      {
        Vector2 impactScale = Vector2.Lerp(new Vector2(0.5f, 0.5f), new Vector2(1.0f, 1.0f), lerpAmount);
        mLightningBolt.SetImpactScale(impactScale);
        mLightningBolt.ShowImpact(true);
      }
      mLightningBolt.SetScrollRate(scrollRate);
      mLightningBolt.Update(elapsedFrames, character);

    }
    public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
    {
      if (mWidth == 0)
      {
        return;
      }

      mLightningBolt.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);

      //Draw the tip of the gun
      if (mTipSprite.GetVisible())
      {
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetSpriteEffect(), null);
        mTipSprite.Draw(spriteBatch);
        spriteBatch.End();
      }
    }
  }
}
