/*
 * Implements the common behaviour of every map NPC, configured entirely by a THNPCData record. The
 * constructor loads the sprite, sounds, animation aliases and melee weapon, and gives the NPC an
 * index from a room-wide spawn counter. Incoming hits flow through TakeDamage into ApplyDamage,
 * which may start BeginDeath. That leads either to an immediate Die or to a timed dying phase
 * ticked in UpdateInternal. Hacking damage drains hack points, and applied hacks become either
 * instant effects or stacked status effects updated each frame. Drawing picks one shader technique
 * per frame in BeginNPCDraw, and persistent NPCs write their state to the current save.
 */
namespace WelveRex
{
  using System;
  using System.Collections.Generic;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Content;
  using Microsoft.Xna.Framework.Graphics;

  internal class THNPC : THCharacter
  {
    // Variables
    protected THNPCData mNPCData;
    /// <summary>
    /// Non-null only when the NPC came from a map object and its data is flagged persistent.
    /// </summary>
    protected THNPCSaveData mNPCSaveData; // only used for persistent NPCs
    protected THMapObject mMapObject;

    protected THWeapon mMeleeWeapon;
    private THSkewerList mMeleeSkewerList;

    protected THSoundEffect mHurtSound;
    private Dictionary<string, THSoundEffect> mAdditionalSounds;
    private Dictionary<string, string> mAnimations;
    protected bool mHasTurnAnim;

    protected float mDeathTicks;
    protected float mDeathExplosionTicks;

    protected bool mShowOutline = false;

    protected int mNPCIndex;

    private THGlitchVisual mGlitchVisual;

    protected List<THHackEffect> mStatusHacks;
    protected HashSet<THHackEffectType> mStatusHackTypes;
    private List<THHackEffect> mStatusHacksToRemove;

    protected List<THHero> mMountedHeroes;

    protected THFastRandom mDropRandom = null;

    protected string mItemBagDrop;

    /// <summary>
    /// Shared across all NPCs; each constructor takes the current value as its index and increments
    /// it, and ResetSpawnCount starts the count over.
    /// </summary>
    internal static int mNPCsSpawnedInRoom = 0;

    private static Vector3 mGlitchCellColor = new Vector3(0.9f, 0.75f, 0.99f);
    private static Vector3 mGlitchOutlineColor = new Vector3(0.4f, 0, 0.8f);

    /// <summary>
    /// Colour given in 0-255 bytes and converted to a 0-1 vector for the outline shader parameter.
    /// </summary>
    private static Vector4 mTargetOutlineColor = new Color(209, 50, 255, 255).ToVector4();

    // Constructor
    public THNPC(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject = null)
      : base(position)
    {
      // Save data is looked up by the map object's ID; if none exists a new record is created and
      // stored immediately, so later lookups and OnRoomExit find it.
      if (mapObject != null)
      {
        mMapObject = mapObject;
        if (npcData.mPersistent)
        {
          mNPCSaveData = DalviLin.mGame.GetCurrentSave().GetNPCSaveData(mapObject.mID);
          if (mNPCSaveData == null)
          {
            mNPCSaveData = new THNPCSaveData(mapObject.mName, mapObject.mID);
            DalviLin.mGame.GetCurrentSave().UpdateNPCSaveData(mNPCSaveData);
          }
        }

        mItemBagDrop = mapObject.GetProperty("ItemBagDrop");
      }

      // Seeding a separate generator from mRandom gives item drops their own random stream.
      mDropRandom = new THFastRandom(mRandom.Next());

      mNPCData = npcData;
      mAllegiance = npcData.mAllegiance;
      mHitPoints = npcData.mHitPoints;
      mMaxHitPoints = npcData.mHitPoints;
      mHackPoints = npcData.mHackPoints;
      mMaxHackPoints = npcData.mHackPoints;
      // Sprite sources are tried in order: multi-sprite XML, then a packed sprite sheet, then a
      // Spine path. If none is set, mSprite keeps whatever value it already had.
      if (!string.IsNullOrEmpty(npcData.mMultiSpriteXML))
      {
        mSprite = new THMultiSprite(content, npcData.mMultiSpriteXML, "Content/Art/Sprites/Packed/" + npcData.mProxySpriteSheet);
      }
      else if (!string.IsNullOrEmpty(npcData.mSpriteSheet))
      {
        mSprite = new THSprite(content, "Content/Art/Sprites/Packed/" + npcData.mSpriteSheet, this.GetColorScheme());
      }
      else if (!string.IsNullOrEmpty(npcData.mSpinePath))
      {
        mSprite = new THSpineSprite(content, npcData.mSpinePath, npcData.mSpineIsBinary);
      }
      if (mSprite != null)
      {
        mSprite.SetPosition(position);
      }

      if (mNPCData.mMeleeWeapon != null)
      {
        mMeleeWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mNPCData.mMeleeWeapon.mName);
      }

      mMeleeSkewerList = new THSkewerList(10, -1, 6.0f);

      if (!string.IsNullOrEmpty(npcData.mHurtSound))
      {
        mHurtSound = DalviLin.mGame.mAudio.CreateSoundEffect(npcData.mHurtSound, 4);
      }

      if (mNPCData.mAdditionalSounds != null && mNPCData.mAdditionalSounds.Count > 0)
      {
        mAdditionalSounds = new Dictionary<string, THSoundEffect>();
        foreach (THSoundEffectEntryData entry in mNPCData.mAdditionalSounds)
        {
          THSoundEffect sfx = DalviLin.mGame.mAudio.CreateSoundEffect(entry.mFileName, entry.mMaxInstances);
          // Keyed by entry name; a duplicate name overwrites the earlier sound.
          mAdditionalSounds[entry.mName] = sfx;
        }
      }

      if (mNPCData.mAnimations != null && mNPCData.mAnimations.Count > 0)
      {
        mAnimations = new Dictionary<string, string>();

        foreach (THNPCAnimationEntry entry in mNPCData.mAnimations)
        {
          // Maps an animation type to the clip name; later duplicates win. mHasTurnAnim is only
          // set when the list is non-empty.
          mAnimations[entry.mType] = entry.mName;
        }

        // set turn animation info
        mHasTurnAnim = mAnimations.ContainsKey("Turn");
      }

      mNPCIndex = mNPCsSpawnedInRoom;
      ++mNPCsSpawnedInRoom;
    }

    internal virtual string GetColorScheme()
    {
      return mNPCData.mColorScheme;
    }

    public override void OnRoomEnter(THRoom room)
    {
      // Caches the death explosion, and the distortion only at graphics detail above zero,
      // matching the conditions under which Die later starts them.
      if (!string.IsNullOrEmpty(mNPCData.mDeathExplosion))
      {
        DalviLin.GetGameplay().GetEffectsManager().CacheExplosion(mNPCData.mDeathExplosion);
      }

      if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0 && !string.IsNullOrEmpty(mNPCData.mDeathDistortion))
      {
        DalviLin.GetGameplay().GetEffectsManager().CacheExplosion(mNPCData.mDeathDistortion);
      }

      base.OnRoomEnter(room);
    }

    internal static void ResetSpawnCount()
    {
      mNPCsSpawnedInRoom = 0;
    }

    // returns NPC name
    internal override string GetName()
    {
      return mNPCData.mName;
    }

    internal int GetNPCIndex()
    {
      return mNPCIndex;
    }

    public override string GetDamageImpactName()
    {
      return mNPCData.mDamageImpact;
    }

    // returns custom NPC data structure
    public THNPCData GetNPCData()
    {
      return mNPCData;
    }

    // return melee weapon
    public THWeapon GetMeleeWeapon()
    {
      return mMeleeWeapon;
    }

    // returns threat priority number
    public float GetThreat()
    {
      return mNPCData.mThreatLevel;
    }

    // returns damage modifier
    public override int GetHardness()
    {
      return mNPCData.mHardness;
    }

    public override int GetHackLevel()
    {
      return mNPCData.mHackLevel;
    }

    // plays a character specific sound
    internal void PlayAdditionalSound(string name, Vector2 position, float pitch = 1.0f)
    {
      if (mAdditionalSounds != null && mAdditionalSounds.ContainsKey(name))
      {
        mAdditionalSounds[name].Play(position, pitch);
      }
    }

    // returns a character specific secondary sound (like stream audio)
    public THSoundEffect GetAdditionalSound(string name)
    {
      if (mAdditionalSounds != null && mAdditionalSounds.ContainsKey(name))
      {
        return mAdditionalSounds[name];
      }

      return null;
    }

    // returns a custom animation name depending on the string
    internal string GetAnimation(string animationType)
    {
      if (mAnimations != null && mAnimations.ContainsKey(animationType))
      {
        return mAnimations[animationType];
      }

      return null;
    }

    internal bool HasAnimation(string animationType)
    {
      return (mAnimations != null && mAnimations.ContainsKey(animationType)) ? true : false;
    }

    public virtual Effect GetEffect()
    {
      return DalviLin.GetGameplay().GetNPCEffect();
    }

    internal virtual THDamageResult ApplyDamage(int damage, THCharacter attacker)
    {
      // Non-positive damage changes nothing and returns NONE. Otherwise it flashes for 20 frames,
      // which BeginNPCDraw divides by 20 to fade the flash from 1 to 0.
      if (damage > 0)
      {
        mDamageFlashFrames = 20;
        SubtractHitPoints(damage);

        if (GetHitPoints() <= 0)
        {
          // enemy died
          BeginDeath();
          return THDamageResult.DIED;
        }
        else
        {
          // enemy wounded
          return THDamageResult.WOUNDED;
        }
      }

      return THDamageResult.NONE;
    }

    // do damage from weapon
    public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
    {
      // The hurt sound uses the weapon's unreduced damage, so it plays even if the hard-mode
      // reduction later brings damage to zero.
      base.TakeDamage(weapon, attacker, ref collisionResults);

      int damage = weapon.GetDamage();
      if (damage > 0)
      {
        if (mHurtSound != null)
        {
          mHurtSound.Play(mPosition);
        }
      }

      // reduce the damage from friendly attackers on hard difficulty
      if (attacker != null)
      {
        if (attacker.GetAllegiance() == THAllegiance.FRIEND)
        {
          if (DalviLin.mGame.GetCurrentSave().mDifficulty == THDifficultySetting.HARD)
          {
            // Truncating cast: 5 becomes 4 (from 4.5) and 1 becomes 0, which makes ApplyDamage
            // return NONE.
            damage = (int)(damage * .9f);
          }
        }
      }

      THDamageResult result = ApplyDamage(damage, attacker);

      // A killing hit returns before stun, knockback or hacking damage are applied.
      if (result == THDamageResult.DIED)
      {
        return result;
      }

      if (result == THDamageResult.WOUNDED)
      {
        mDamageFlashFrames = 20;

        if (weapon.CausesStun())
        {
          float stunMultiplier = (1.0f - mNPCData.mStunResistance);

          // reset knockback
          if (mStunImmunityFrames <= 0.0f)
          {
            // Example: 30 stun frames and 0.5 resistance give 15 stun and knockback frames, and
            // immunity of max(15, 16) = 16 frames, so stun cannot be reapplied until immunity runs
            // out.
            mDamageStunFrames = weapon.GetDamageStunFrames() * stunMultiplier;
            mKnockbackFrames = mDamageStunFrames;
            mStunImmunityFrames = Math.Max(mDamageStunFrames, 16.0f);

            float knockbackMultiplier = (1.0f - mNPCData.mKnockbackResistance);
            mKnockbackSpeed = weapon.GetDamageKnockbackSpeed() * knockbackMultiplier;
            // A new knockback starts if it has speed or none is active. It pushes from the hit
            // position toward the hurt-bounds center.
            if (mKnockbackSpeed > 0.0f || !mKnockback)
            {
              mKnockback = true;
              Vector2 hitDir = GetWorldHurtBounds().mCenter - collisionResults.mCollisionPos;
              hitDir.Normalize();
              mKnockbackVelocity = hitDir * mKnockbackSpeed;
            }
          }
        }
      }

      int hackAmount = weapon.GetHackingDamage();
      // Hack damage applies to wounded and unharmed hits alike while the post-hack cooldown is
      // zero. Reaching zero clamps the points and lets the weapon finish the hack; otherwise a
      // hack sound plays at a pitch lerped between 0.5 and 1.5.
      if (mHackCooldownFrames == 0 && hackAmount > 0)
      {
        mHackPoints -= hackAmount;

        mLastGlitchType = weapon.mWeaponData.mGlitchType;
        mLastHackLevel = weapon.mWeaponData.mHackLevel;

        if (mHackPoints <= 0)
        {
          mHackPoints = 0;

          weapon.OnHackingSuccess(this);
        }
        else
        {
          THSoundEffect sfx = DalviLin.mGame.mAudio.mHackDamageSound;
          if (sfx != null)
          {
            float pitch = MathHelper.Lerp(0.5f, 1.5f, DalviLin.mGame.GetDateTimeRandom().NextFloat());
            sfx.Play(GetWorldHurtBounds().mCenter, pitch);
          }
        }
      }

      return result;
    }

    internal void UpdateFlyingKnockback(float elapsedFrames, bool clampX = false, bool clampY = false)
    {
      // Update passes elapsedFrames multiplied by GetSpeedFactor to the base update; dividing here
      // cancels that, so knockback travel does not depend on the NPC's speed factor.
      elapsedFrames = elapsedFrames / GetSpeedFactor();

      Vector2 knockbackVelocity = mKnockbackVelocity;

      // A clamped axis is zeroed in the velocity before collision, and the old coordinate is
      // restored afterwards, pinning the NPC on that axis.
      if (clampY == true)
      {
        knockbackVelocity.Y = 0;
      }
      if (clampX == true)
      {
        knockbackVelocity.X = 0;
      }

      THCollisionResults actualCR;
      THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), GetPosition(), GetLocalCollisionBounds(), knockbackVelocity, elapsedFrames, false, out actualCR);

      if (clampY == true)
      {
        actualCR.mNewPosition.Y = mPosition.Y;
      }
      if (clampX == true)
      {
        actualCR.mNewPosition.X = mPosition.X;
      }

      mKnockbackVelocity = actualCR.mNewVelocity; // use actualCR.mNewVelocity because there might be some collision absorption
      SetPosition(actualCR.mNewPosition);

      // The countdown runs only while alive; once it reaches zero, knockback ends.
      if (mIsAlive == true)
      {
        mKnockbackFrames -= elapsedFrames;

        if (mKnockbackFrames <= 0.0f)
        {
          mKnockbackFrames = 0.0f;
          mKnockback = false;
        }
      }
    }

    internal void UpdateFlyingNonCollidableKnockback(float elapsedFrames, bool clampX = false, bool clampY = false)
    {
      elapsedFrames = elapsedFrames / GetSpeedFactor();

      Vector2 knockbackVelocity = mKnockbackVelocity;

      if (clampY == true)
      {
        knockbackVelocity.Y = 0;
      }
      if (clampX == true)
      {
        knockbackVelocity.X = 0;
      }

      // Moves straight by velocity with no collision. The clamped velocity is stored back, so a
      // clamped axis stays zero on later frames.
      mPosition = mPosition + (knockbackVelocity * elapsedFrames);
      mKnockbackVelocity = knockbackVelocity;
      SetPosition(mPosition);

      if (mIsAlive == true)
      {
        mKnockbackFrames = mKnockbackFrames - elapsedFrames;

        if (mKnockbackFrames <= 0.0f)
        {
          mKnockbackFrames = 0.0f;
          mKnockback = false;
        }
      }
    }

    internal virtual void UpdateWalkingKnockback(float elapsedFrames, bool ignorePlatforms = false)
    {
      elapsedFrames = elapsedFrames / GetSpeedFactor();

      Vector2 knockbackVelocity = mKnockbackVelocity;

      // add gravity
      float gravityDelta = 0.75f;
      // Gravity of 0.75 per frame with a cap of 5 makes knocked-back walkers arc downward.
      knockbackVelocity.Y += gravityDelta * elapsedFrames;

      if (knockbackVelocity.Y > 5.0f)
      {
        knockbackVelocity.Y = 5.0f;
      }

      THCollisionResults actualCR;
      THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), GetPosition(), GetLocalCollisionBounds(), knockbackVelocity, elapsedFrames, false, ignorePlatforms, out actualCR);

      mKnockbackVelocity = actualCR.mNewVelocity; // use actualCR.mNewVelocity because there might be some collision absorption
      SetPosition(actualCR.mNewPosition);

      if (mIsAlive == true)
      {
        mKnockbackFrames -= elapsedFrames;

        if (mKnockbackFrames <= 0.0f)
        {
          mKnockbackFrames = 0.0f;

          Vector2 endPosition = mPosition;
          bool needUpdate = false;

          int clampPlatformHeight = -1;
          // When the countdown expires, knockback ends only on a frame with bottom contact where
          // ElevateToTerrain succeeds. An airborne NPC keeps falling under knockback, at frames 0,
          // until it lands.
          if ((actualCR.mCollisionDirs & THCollisionDirs.Bottom) != 0)
          {
            DalviLin.mGame.mAudio.mThudSound.Play(mPosition);

            needUpdate = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref endPosition, GetLocalCollisionBounds().CreateBoundingRect(), false, false, out clampPlatformHeight);
          }

          if (needUpdate)
          {
            mKnockback = false;
            SetPosition(endPosition);
          }
        }
      }
    }

    public override void BeginDeath()
    {
      // Runs once per life. With a positive death duration the NPC enters the timed dying phase;
      // zeroing mDeathExplosionTicks makes the first UpdateInternal pass spawn an explosion at
      // once. Otherwise it dies immediately.
      if (mIsDying == false && mIsAlive == true)
      {
        mHitPoints = 0;

        if (mNPCData.mDeathDuration > 0.0f)
        {
          mIsDying = true;
          mDeathTicks = mNPCData.mDeathDuration;
          mDeathExplosionTicks = 0.0f;
        }
        else
        {
          Die();
        }
      }
    }

    internal virtual void DoDeathShatter()
    {
      Effect fx = DalviLin.GetGameplay().GetNPCEffect();
      THSpriteShatterData shatterData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteShatterData(mNPCData.mDeathShatter);
      THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
      // Repeats the shatter as many times as the shatter data requests.
      for (int i = 0; i < shatterData.GetNumIterations(); ++i)
      {
        THSpriteShatter.DoSpriteShatter(particleManager, shatterData, mSprite, fx, mNPCData.mDoDamageGlow);
      }
    }

    public override void Die()
    {
      Die(true);
    }

    public virtual void Die(bool enableItemDrop)
    {
      // Guards against a second death, for example a timed death finishing after a DETONATE hack.
      if (mIsAlive == false)
      {
        return;
      }

      mHitPoints = 0;

      // set proper annihilted flags
      if (mNPCData.mPersistent && mNPCSaveData != null)
      {
        // Marks a persistent NPC dead in the save so it can be recorded as gone.
        mNPCSaveData.mIsAlive = false;
        DalviLin.mGame.GetCurrentSave().UpdateNPCSaveData(mNPCSaveData);
      }

      base.Die();

      // compute death center
      Vector2 deathCenter = GetWorldCollisionBounds().mCenter;

      if (!string.IsNullOrEmpty(mNPCData.mDeathShatter))
      {
        DoDeathShatter();
      }

      // Only instant deaths get the single explosion here; timed deaths spawned theirs during the
      // dying phase.
      if (mNPCData.mDeathDuration == 0.0f)
      {
        if (!string.IsNullOrEmpty(mNPCData.mDeathExplosion))
        {
          DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mNPCData.mDeathExplosion, deathCenter, null, null);
        }
      }

      if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
      {
        if (!string.IsNullOrEmpty(mNPCData.mDeathDistortion))
        {
          DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mNPCData.mDeathDistortion, deathCenter, null, null);
        }
      }

      if (enableItemDrop)
      {
        CreateItemDrop();
      }

      // play death stream
      THSoundEffect deathSound = GetAdditionalSound("Death");
      if (deathSound != null)
      {
        deathSound.Play(mPosition);
      }
    }

    internal virtual void OnSubNPCDied(THSubNPC subNPC)
    {
    }

    public override void Glitch(THGlitchType glitchType)
    {
      base.Glitch(glitchType);

      // Every glitch is recorded in the save by NPC name, whatever its type.
      DalviLin.mGame.GetCurrentSave().AddGlitchedNPC(mNPCData.mName);

      if (glitchType == THGlitchType.ADDRESS)
      {
        if (!string.IsNullOrEmpty(mNPCData.mGlitchNPC))
        {
          // An ADDRESS glitch with a configured replacement adds a corrupted NPC to the room. It
          // marks this one not alive without calling Die, so no drops, save update or death
          // effects occur.
          THNPC corruptNPC = DalviLin.GetGameplay().GetNPCFactory().CorruptNPC(this);

          DalviLin.GetGameplay().GetCurrentRoom().AddNPC(corruptNPC);

          mIsAlive = false;
        }

        if (!string.IsNullOrEmpty(mNPCData.mGlitchVisual))
        {
          THGlitchManager glitchManager = DalviLin.GetGameplay().GetCurrentRoom().GetGlitchManager();
          mGlitchVisual = glitchManager.CreateGlitchVisual(mNPCData.mGlitchVisual);
        }
      }
    }

    internal virtual void ApplyHack(THHackEffect hack)
    {
      DalviLin.mGame.GetCurrentSave().AddHack(hack.mData.mType);
      // A zero duration marks an instant effect; anything else becomes a status effect.
      if (hack.mDuration == 0) // instant effect
      {
        ApplyInstantHack(hack);
      }
      else // status effect
      {
        ApplyStatusHack(hack);
      }

      // Each hack starts a 120-frame cooldown, during which TakeDamage deals no hack damage, and
      // refills the hack points.
      mHackCooldownFrames = 120.0f;
      mHackPoints = mMaxHackPoints;

      DalviLin.mGame.mAudio.mGlitchDestructSound.Play(mPosition);

      RectangleF bounds = GetWorldHurtBounds().CreateBoundingRect();

      // play tile damage explosions
      if (bounds.Width < 24 && bounds.Height < 24)
      {
        Vector2 position = GetWorldHurtBounds().mCenter;
        DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchTileExplosion", position, null, null);
        if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
        {
          DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchTileDistortion", position, null, null);
        }
      }
      else
      {
        // Small targets get one explosion at the center. Larger ones get one per 16x16 cell,
        // truncated: bounds of 48x32 give 3*2 = 6 explosions at random points inside.
        int maxExplosions = (int)(bounds.Width / 16.0f * (bounds.Height / 16.0f));
        for (int i = 0; i < maxExplosions; ++i)
        {
          Vector2 rPosition = new Vector2(DalviLin.mGame.GetDateTimeRandom().Next(0, (int)bounds.Width), DalviLin.mGame.GetDateTimeRandom().Next(0, (int)bounds.Height));
          rPosition += bounds.Location;
          DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchTileExplosion", rPosition, null, null);
          if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
          {
            DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchTileDistortion", rPosition, null, null);
          }
        }
      }
    }

    // applies an immediate one-time hack that doesn't have a status (ie. despawn)
    protected virtual void ApplyInstantHack(THHackEffect hack)
    {
      hack.OnApply(this);

      switch (hack.mData.mType)
      {
        case THHackEffectType.DETONATE:
          // DETONATE kills with item drops enabled.
          Die(true);
          break;
        default:
          break;
      }
    }

    // applies a status hack (ie. corruption)
    protected virtual void ApplyStatusHack(THHackEffect hack)
    {
      // The three collections are created together on first use, so later code may test
      // mStatusHackTypes alone for null.
      if (mStatusHacks == null)
      {
        mStatusHacks = new List<THHackEffect>();
        mStatusHacksToRemove = new List<THHackEffect>();
        mStatusHackTypes = new HashSet<THHackEffectType>();
      }
      else
      {
        // can't stack with any other status hacks
        if (mStatusHackTypes.Contains(hack.mData.mType))
        {
          return;
        }
      }

      switch (hack.mData.mType)
      {
        case THHackEffectType.SLOW:
          {
            SetTimeScale(0.5f); // slow this puppy down by half
          }
          break;
        case THHackEffectType.HASTE:
          {
            SetTimeScale(2.0f); // speed this puppy up by twice
          }
          break;
        case THHackEffectType.ALLEGIANCE:
          {
            mAllegiance = THAllegiance.FRIEND;
            // Clearing mLastAttacker keeps a previous attacker reference from carrying over to the
            // now-friendly NPC.
            mLastAttacker = null; // reset to prevent curability
          }
          break;
      }

      hack.OnApply(this);

      mStatusHacks.Add(hack);

      // add to our quick hash set for faster checks
      mStatusHackTypes.Add(hack.mData.mType);
    }

    // called to stop hack amounts or energy absorption
    internal virtual void CancelHackAttempt()
    {
    }

    // returns true if the NPC has a specific hack applied to it
    internal bool HasStatusHack(THHackEffectType type)
    {
      if (mStatusHackTypes == null)
      {
        return false;
      }

      return mStatusHackTypes.Contains(type);
    }

    internal virtual bool CanApplyHack(THHackEffectType type)
    {
      return true;
    }

    // returns the specific status hack on the NPC, or null if it doesn't have one
    internal THHackEffect GetStatusHack(THHackEffectType type)
    {
      if (mStatusHackTypes == null)
      {
        return null;
      }

      if (mStatusHackTypes.Contains(type))
      {
        for (int i = 0; i < mStatusHacks.Count; ++i)
        {
          if (mStatusHacks[i].mData.mType == type)
          {
            return mStatusHacks[i];
          }
        }
      }

      return null;
    }

    private void RemoveHackEffect(THHackEffect hack)
    {
      // remove from hash set
      mStatusHackTypes.Remove(hack.mData.mType);

      mStatusHacks.Remove(hack);

      hack.OnRemove(this);

      switch (hack.mData.mType)
      {
        case THHackEffectType.SLOW:
          {
            // Only SLOW resets the time scale on removal.
            SetTimeScale(1.0f); // restore back to normal time scale
          }
          break;
      }
    }

    // updates all status hacks on the NPC
    protected virtual void UpdateStatusHacks(float elapsedFrames)
    {
      if (mStatusHacks != null)
      {
        foreach (THHackEffect hack in mStatusHacks)
        {
          if (hack.Update(elapsedFrames) == false)
          {
            // Expired hacks are gathered into a second list and removed after the loop, because
            // removing from mStatusHacks inside its own foreach would throw.
            mStatusHacksToRemove.Add(hack);
          }
        }

        foreach (THHackEffect hack in mStatusHacksToRemove)
        {
          RemoveHackEffect(hack);
        }

        mStatusHacksToRemove.Clear();
      }
    }

    /* for ease of use with custom hacks */
    public override bool IsHackable()
    {
      if (!mNPCData.mHackable)
      {
        return false;
      }
     
      int hackInfoCount = mNPCData.mHackInfo.Count;
      // The NPC stops being hackable once the number of active status hacks equals the number of
      // mHackInfo entries.
      if (mStatusHacks != null && mStatusHacks.Count == hackInfoCount)
      {
        return false;
      }

      return true;
    }

    // returns drop chance of this enemy
    public virtual float GetHealthDropChance()
    {
      return mNPCData.mHealthDropChance;
    }

    public virtual float GetNanoDropChance()
    {
      return mNPCData.mHealthDropChance * 0.5f;
    }

    internal int GetHealthDropPoints()
    {
      return mNPCData.mHealthDropPoints;
    }

    internal void CreateItemDrop()
    {
      CreateItemDrop(false);
    }

    internal void CreateItemDrop(bool force)
    {
      // No drops of any kind are made unless the save reports GetHasAmashilama.
      if (!DalviLin.mGame.GetCurrentSave().GetHasAmashilama())
      {
        return;
      }

      // spawn item bag if it has one
      if (mItemBagDrop != null)
      {
        THItemBag itemBag = DalviLin.mGame.GetItemFactory().CreateItemBag(mItemBagDrop);
        if (itemBag != null)
        {
          THCollidable worldHitBounds = GetWorldHurtBounds();
          // The bag's spawn radius is half the largest hurt-bounds extent, with a floor of 16:
          // extents 10 and 6 give max(10, 6, 16) = 16, so the radius is 8.
          float maxSize = Math.Max(Math.Max(worldHitBounds.mExtents.X, worldHitBounds.mExtents.Y), 16);
          float radius = maxSize * 0.5f;
          itemBag.SpawnContents(DalviLin.GetGameplay().GetContent(), GetWorldCollisionBounds().mCenter, radius);
        }
      }

      float healthDropRate;
      if (force)
      {
        healthDropRate = 1.0f;
      }
      else
      {
        healthDropRate = GetHealthDropChance();

        // A hero at or below a quarter of max health quadruples the health chance, before the
        // difficulty multiplier.
        if ((float)DalviLin.GetGameplay().GetHero().GetHitPoints() / DalviLin.GetGameplay().GetHero().GetMaxHitPoints() <= 0.25f)
        {
          healthDropRate *= 4.0f;
        }

        healthDropRate *= DalviLin.mGame.GetCurrentSave().GetHealthDropPercentDifficultyMultiplier();
      }

      float nanoDropRate = GetNanoDropChance();
      // A zero nano maximum disables nano drops and avoids dividing by zero in the ratio test.
      if (DalviLin.mGame.GetCurrentSave().GetMaxNanoPoints() == 0)
      {
        nanoDropRate = 0.0f;
      }
      else if ((float)DalviLin.mGame.GetCurrentSave().GetNanoPoints() / DalviLin.mGame.GetCurrentSave().GetMaxNanoPoints() <= 0.25f)
      {
        nanoDropRate *= 2.0f;
      }

      float dropRand = mDropRandom.NextFloat();

      // One roll picks between adjacent bands: health below healthDropRate, nano up to the sum of
      // both rates. Example: 0.4 and 0.05 make a roll of 0.42 a nano drop. With force the health
      // rate is 1, so any roll below 1 takes the health branch.
      if (dropRand < healthDropRate)
      {
        // Drop points of 0 mean none; a positive value is used as-is; a negative value derives the
        // count from hit points: 7 HP gives 7/2 = 3 health drops, or 7/3 = 2 nano drops.
        if (mNPCData.mHealthDropPoints == 0)
        {
          return;
        }

        int healthDrops;
        if (mNPCData.mHealthDropPoints > 0)
        {
          healthDrops = mNPCData.mHealthDropPoints;
        }
        else
        {
          healthDrops = mNPCData.mHitPoints / 2;
        }

        DalviLin.mGame.GetItemFactory().CreateDrops(healthDrops, GetWorldHurtBounds().CreateBoundingRect(), "HealthDrop");

      }
      else if(dropRand < healthDropRate + nanoDropRate)
      {
        if (mNPCData.mNanoDropPoints == 0)
        {
          return;
        }

        int nanoDrops;
        if (mNPCData.mNanoDropPoints > 0)
        {
          nanoDrops = mNPCData.mNanoDropPoints;
        }
        else
        {
          nanoDrops = mNPCData.mHitPoints / 3; // divide by 3 for nano bc they're more useful
        }

        DalviLin.mGame.GetItemFactory().CreateDrops(nanoDrops, GetWorldHurtBounds().CreateBoundingRect(), "NanoDrop");
      }
    }

    internal virtual bool IsMountable()
    {
      return mNPCData.mMountable;
    }

    public virtual void OnHeroMount(THHero hero)
    {
      // The list is created on first mount and never holds the same hero twice; GetMountedHeroes
      // returns null if nobody has ever mounted.
      if (mMountedHeroes == null)
      {
        mMountedHeroes = new List<THHero>();
      }

      if (!mMountedHeroes.Contains(hero))
      {
        mMountedHeroes.Add(hero);
      }
    }

    public virtual void OnHeroDismount(THHero hero)
    {
      if (mMountedHeroes != null && mMountedHeroes.Contains(hero))
      {
        mMountedHeroes.Remove(hero);
      }
    }

    internal List<THHero> GetMountedHeroes()
    {
      return mMountedHeroes;
    }

    public override void OnRoomExit(THRoom room)
    {
      if (mNPCData.mPersistent)
      {
        // Writes the persistent record back on leaving the room.
        DalviLin.mGame.GetCurrentSave().UpdateNPCSaveData(mNPCSaveData);
      }

      base.OnRoomExit(room);
    }

    public virtual float GetSpeedFactor()
    {
      return mNPCData.mSpeedFactor;
    }

    // called every frame with delta seconds
    public override void Update(float elapsedFrames)
    {
      if (mIsAlive && !IsDying() && !mPaused)
      {
        // Status hacks tick only while alive, not dying and not paused. They use unscaled time,
        // while the base update receives time scaled by the speed factor.
        UpdateStatusHacks(elapsedFrames);
      }
      
      base.Update(elapsedFrames * GetSpeedFactor());
    }

    protected void ComputeMeleeDamage(THWeapon meleeWeapon, THBaseSprite sprite, THCollidable worldHitBounds, List<THCharacter> opponents)
    {
      foreach (THCharacter opponent in opponents)
      {
        float collisionDepth = 0.0f;
        THCollisionResults collisionNormal = new THCollisionResults();

        // Depth and normal are fresh for each opponent but shared by ref across the main and
        // attached hit bounds, so the deepest contact among them is the one used.
        bool hitTest = worldHitBounds.ComputeDeepestCollision(opponent.GetWorldCollisionBounds(), ref collisionDepth, ref collisionNormal);

        if (sprite != null)
        {
          for (int i = 0; i < sprite.GetNumAttachedSprites(); ++i)
          {
            THBaseSprite attachedSprite = sprite.GetAttachedSprite(i);

            if (attachedSprite.HasHitBounds())
            {
              hitTest |= attachedSprite.GetWorldHitBounds().ComputeDeepestCollision(opponent.GetWorldCollisionBounds(), ref collisionDepth, ref collisionNormal);
            }
          }
        }

        if (hitTest)
        {
          if (meleeWeapon.CanDamageCharacter(collisionNormal.mTargetFlags, opponent))
          {
            THCollisionDirs enterDirection = THCollisionDirs.None;

            // The side flags are set from the NPC's position relative to the opponent: an opponent
            // further right is entered from its Left, one further down from its Top. Ties count as
            // Right or Bottom.
            if (mPosition.X < opponent.GetPosition().X)
            {
              enterDirection |= THCollisionDirs.Left;
            }
            else
            {
              enterDirection |= THCollisionDirs.Right;
            }

            if (mPosition.Y < opponent.GetPosition().Y)
            {
              enterDirection |= THCollisionDirs.Top;
            }
            else
            {
              enterDirection |= THCollisionDirs.Bottom;
            }

            // enemies always have unlimited skewers
            THDamageResult dr = mMeleeSkewerList.SkewerCharacter(meleeWeapon, opponent, this, ref collisionNormal, enterDirection);
            if (dr != THDamageResult.NONE)
            {
              OnDamageDealt(opponent);
            }
          }
        }
      }
    }

    protected override void UpdateInternal(float elapsedFrames)
    {
      if (mIsAlive && !IsDying())
      {
        if (!mPaused && mMeleeWeapon != null && HasHitBounds())
        {
          // perform melee attack
          THCollidable worldHitBounds = GetWorldHitBounds();

          // The skewer list advances every active frame before hit testing.
          mMeleeSkewerList.Update(elapsedFrames);

          List<THCharacter> opponents = GetPossibleOpponents();

          // the melee skewerlist is preventing multiple hits, while non-hostile projectiles
          // could be stacked to write a custom melee class that fires multiple projectiles
          ComputeMeleeDamage(mMeleeWeapon, mSprite, worldHitBounds, opponents);
        }
      }
      else
      {
        // dying orb bomb
        if (IsDying() && mDeathTicks > 0.0f)
        {
          // When the timer reaches zero Die is called, and the explosion check below can still
          // fire on that same frame.
          mDeathTicks -= elapsedFrames;
          if (mDeathTicks <= 0.0f)
          {
            Die();
          }

          // spawn random death explosions during death cycle
          mDeathExplosionTicks -= elapsedFrames;
          if (mDeathExplosionTicks < 0.0f)
          {
            // Adding the period rather than resetting keeps a steady cadence: with period 5 and
            // one frame per update, explosions follow every 5 frames after the immediate first
            // one.
            mDeathExplosionTicks += mNPCData.mDeathExplosionPeriod;

            if (!string.IsNullOrEmpty(mNPCData.mDeathExplosion))
            {
              Rectangle bounds = (Rectangle)GetVisualBounds();
              float x = DalviLin.mGame.GetDateTimeRandom().Next(bounds.Left, bounds.Right);
              float y = DalviLin.mGame.GetDateTimeRandom().Next(bounds.Top, bounds.Bottom);
              Vector2 testPosition = new Vector2(x, y);
              DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mNPCData.mDeathExplosion, testPosition, null, null);
            }
          }
        }
      }

      base.UpdateInternal(elapsedFrames);
    }

    internal void EnableOutline(bool onoff)
    {
      mShowOutline = onoff;
    }

    internal float GetPulseRate()
    {
      return mNPCData.mPulseRate;
    }

    internal virtual Vector4 ComputePulseColor()
    {
      Vector4 color = mNPCData.mPulseColor;
      // A zero pulse colour means no pulse. Otherwise the 0-255 colour is scaled by the audio
      // pulse value and divided by 255, and GetPulseRate is inverted for the call.
      if (mNPCData.mPulseColor != Vector4.Zero)
      {
        // mNPCIndex + 0.5 is passed as the third argument, so each NPC spawned in the room gets a
        // distinct value.
        float pulseValue = DalviLin.mGame.mAudio.GetPulseValue(1.0f / GetPulseRate(), 1.5f, mNPCIndex + 0.5f);
        color = mNPCData.mPulseColor * pulseValue * (1.0f / 255.0f);
      }

      return color;
    }

    protected void BeginNPCDraw(Effect effect)
    {
      THGraphics.SetEffectParameter(effect, "PulseColor", ComputePulseColor());

      float damageGlow = 0.0f;

      // Damage glow is nonzero only for NPCs that opt in, and is clamped to 0..1.
      if (mNPCData.mDoDamageGlow == true)
      {
        damageGlow = GetDamageAmount();
        damageGlow = MathHelper.Clamp(damageGlow, 0.0f, 1.0f);
      }

      // texture glitch effects
      if (mGlitchVisual != null)
      {
        effect.CurrentTechnique = effect.Techniques["GlitchTechnique"];

        Texture2D texture = GetTexture();
        THGraphics.SetEffectParameter(effect, "NPCTextureSize", new Vector2(texture.Width, texture.Height));
        THGraphics.SetEffectParameter(effect, "ObjectPosition", mPosition);
        THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(mDamageFlashFrames / 20.0f, damageGlow, GetHackAmount(), 0.0f));
        THGraphics.SetEffectParameter(effect, "GlitchCellColor", mGlitchCellColor);
        THGraphics.SetEffectParameter(effect, "GlitchOutlineColor", mGlitchOutlineColor);

        mGlitchVisual.BeginDrawCommon(mNPCIndex, effect);
      }
      else if (mShowOutline)
      {
        effect.CurrentTechnique = effect.Techniques["OutlineTechnique"];

        // blur shader
        Texture2D texture = GetTexture();
        THGraphics.SetEffectParameter(effect, "NPCTextureSize", new Vector2(texture.Width, texture.Height));
        THGraphics.SetEffectParameter(effect, "ObjectPosition", mPosition);
        THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(mDamageFlashFrames / 20.0f, damageGlow, GetHackAmount(), 0.0f));
        THGraphics.SetEffectParameter(effect, "GlitchCellColor", mGlitchCellColor);
        THGraphics.SetEffectParameter(effect, "GlitchOutlineColor", mGlitchOutlineColor);

        THGraphics.SetEffectParameter(effect, "OutlineColor", mTargetOutlineColor);
      }
      else if (GetHackAmount() > 0.0f)
      {
        effect.CurrentTechnique = effect.Techniques["GlitchDamageTechnique"];

        Texture2D texture = GetTexture();
        THGraphics.SetEffectParameter(effect, "NPCTextureSize", new Vector2(texture.Width, texture.Height));
        THGraphics.SetEffectParameter(effect, "ObjectPosition", mPosition);
        THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(mDamageFlashFrames / 20.0f, damageGlow, GetHackAmount(), 0.0f));
        THGraphics.SetEffectParameter(effect, "GlitchCellColor", mGlitchCellColor);
        THGraphics.SetEffectParameter(effect, "GlitchOutlineColor", mGlitchOutlineColor);
      }
      else if (mDamageFlashFrames > 0.0f)
      {
        effect.CurrentTechnique = effect.Techniques["DamageTechnique"];

        // (X = damage flash, Y = normal or damage glow, Z = effects, W = unused
        THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(mDamageFlashFrames / 20.0f, damageGlow, 0.0f, 0.0f));
      }
      else
      {
        THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(0, damageGlow, 0, 0));

        effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
      }
    }

    protected void EndNPCDraw()
    {
      // Pairs with the BeginDrawCommon call made in BeginNPCDraw for glitched NPCs.
      if (mGlitchVisual != null)
      {
        mGlitchVisual.EndDrawCommon();
      }
    }

    // called every frame to draw the object's assets
    public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
    {
      if (mIsAlive && mSprite != null && mSprite.GetVisible())
      {
        // The technique and parameters must be set before Begin, because the effect passed to
        // Begin is used when the batch is submitted.
        BeginNPCDraw(effect);

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect, null);

        foreach (EffectPass pass in effect.CurrentTechnique.Passes)
        {
          // Deferred mode queues these sprite draws, and the batch is submitted when End is
          // called.
          mSprite.Draw(spriteBatch);
          pass.Apply();
        }

        spriteBatch.End();

        EndNPCDraw();
      }
    }
  }
}
