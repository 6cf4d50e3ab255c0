/*
 * Base character model shared by heroes and NPCs. THCharacterState supplies overridable per-state
 * hooks, and THCharacter holds facing, allegiance, hit and hack points, glitch flags and
 * frame-counted damage timers. Update and UpdateVisualOnly scale elapsed frames by the time scale
 * before the base object sees them, and UpdateInternal counts the timers down toward zero on each
 * unpaused frame. Targeting builds opponent lists in one static scratch list shared by every
 * character. The collision helpers test a character's hurt bounds together with those of each
 * sprite attached to it. Glitch ties glitch flags, hack points, cooldown and visual effects
 * together.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Security.Policy;

namespace WelveRex 
{
    /// <summary>
    /// Frame counts and scales for character effects; Glitch uses GLITCH_COOLDOWN_FRAMES as its
    /// cooldown.
    /// </summary>
    class THCharacterFlags
    {
        public const float DAMAGE_FLASH_FRAMES = 20.0f;
        public const float STUN_IMMUNITY_FRAMES = 16.0f;
        public const float GLITCH_TIME_SCALE = 0.5f;
        public const float GLITCH_COOLDOWN_FRAMES = 120.0f;
    }

    /// <summary>
    /// Base for a character's behaviour states. Init binds the owner and returns the state, so
    /// creation and binding can be chained. Update returns the state to run next, so the base
    /// version, which returns itself, never changes state. The defaults allow firing and paralysis
    /// and request no aiming override.
    /// </summary>
    class THCharacterState
    {
        public THCharacter mCharacter;

        public virtual THCharacterState Init(THCharacter character)
        {
            mCharacter = character;
            return this;
        }

        /// <summary>
        /// Starts true and is only changed by subclasses; GetGrounded reports it.
        /// </summary>
        protected bool mGrounded = true;

        public virtual bool CanFire(THWeapon weapon)
        {
            return true;
        }

        internal virtual bool CanBeParalyzed()
        {
            return true;
        }

        internal virtual void OnAttackAnimFinished()
        {

        }

        public virtual THAimingDirs GetAimingDirOverride()
        {
            return THAimingDirs.NONE;
        }

        public virtual THCharacterState Update(float elapsedFrames)
        {
            return this;
        }

        /// <summary>
        /// Receives the state being switched to, or null when none is given.
        /// </summary>
        public virtual void OnExit(THCharacterState newState = null)
        {
            
        }

        public virtual void DebugDraw(SpriteBatch spriteBatch, THCamera camera)
        {
            
        }

        public bool GetGrounded()
        {
            return mGrounded;
        }
    }

    class THCharacter : DalviLinObject
    {
        /// <summary>
        /// In gameplay the seed is drawn from the current room's spawn random, so each character's
        /// random stream follows that room's spawn sequence. Outside gameplay every character is
        /// seeded with 0.
        /// </summary>
        public THCharacter(Vector2 position)
            : base(position)
        {
            mInitialized = true;
            int randSeed = 0;
            if (DalviLin.IsGameplay())
            {
                randSeed = DalviLin.GetGameplay().GetCurrentRoom().GetSpawnRandom().Next();
            }
            mRandom = new THFastRandom(randSeed);
        }

        /// <summary>
        /// Multiplier applied to elapsed frames in Update and UpdateVisualOnly; 1 runs at normal
        /// speed, 0.5 at half speed.
        /// </summary>
        protected float mTimeScale = 1;

        /// <summary>
        /// While set, SetFacing only records mRequestedFacing and leaves mFacing unchanged.
        /// </summary>
        protected bool mLockFacing;
        public THFacingDirs mFacing;
        public THFacingDirs mRequestedFacing;
        /// <summary>
        /// Allegiance is treated as bit flags, because IsEnemy compares values with a bitwise AND.
        /// </summary>
        protected THAllegiance mAllegiance = THAllegiance.FOE;
        /// <summary>
        /// These flash and stun timers count down in frames and are clamped at zero in
        /// UpdateInternal.
        /// </summary>
        protected float mDamageFlashFrames;
        protected float mDamageStunFrames;
        protected float mAttackStunFrames;
        protected float mStunImmunityFrames;
        /// <summary>
        /// Knockback state is exposed through IsInKnockback and GetKnockbackSpeed; no method in
        /// this class sets it.
        /// </summary>
        protected float mKnockbackFrames;
        protected float mKnockbackSpeed;
        protected Vector2 mKnockbackVelocity;
        protected bool mKnockback;


        protected bool mIsOnStairs;
        protected Vector2 mStairSlope;
        /// <summary>
        /// A nonzero value blocks Glitch; UpdateInternal counts it down to zero.
        /// </summary>
        protected float mHackCooldownFrames;
        /// <summary>
        /// Last glitch applied by SetGlitched. Clearing a glitch resets it to ADDRESS while that
        /// flag is still set, and to NONE otherwise.
        /// </summary>
        protected THGlitchType mLastGlitchType = THGlitchType.ADDRESS;
        protected int mLastHackLevel = 1;

        public int mHitPoints;
        public int mMaxHitPoints;
        public int mHackPoints;
        public int mMaxHackPoints;

        /// <summary>
        /// One list shared by all characters. GetPossibleOpponents() hands it out directly, so its
        /// contents are replaced by the next opponent query from any character and must not be
        /// kept.
        /// </summary>
        protected static List<THCharacter> mOpponentsScratch = new List<THCharacter>(32);

        /// <summary>
        /// Emote anchor relative to the character: the top center of the sprite's local visual
        /// bounds, raised 2 units, with X zeroed so the emote stays centered over the character's
        /// position. Without a sprite it falls back to 18 units up.
        /// </summary>
        internal Vector2 GetEmoteOffset()
        {
            if (mSprite != null)
            {
                var bounds = mSprite.GetLocalVisualBounds();
                var top = bounds.GetTopCenter();
                top.Y -= 2;
                top.X = 0;
                return top;
            }
            else
            {
                return new Vector2(0, -18);
            }
        }
        internal Vector2 GetEmotePosition()
        {
            return mPosition + GetEmoteOffset();
        }
        
        public bool mInitialized;
        /// <summary>
        /// Bit set of active glitch types, edited by SetGlitched and SetGlitchTypes.
        /// </summary>
        protected THGlitchType mGlitchTypes = 0;
        protected bool mVisible = true;

        public float mWhiteFade;
        protected THFastRandom mRandom;

        public  THFastRandom GetRandom()
        {
            return mRandom;
        }

        /// <summary>
        /// mIsDying is set before Die runs, so IsDying already reports true inside Die and its
        /// overrides.
        /// </summary>
        public virtual void BeginDeath()
        {
            mIsDying = true;
            Die();
        }

        public virtual string GetDamageImpactName()
        {            
            return null;
        }

        /// <summary>
        /// Ignored for characters that are already dead or dying, so death never begins twice
        /// through this path.
        /// </summary>
        public virtual void InstaKill()
        {
            if (mIsAlive && !IsDying())
            {
                BeginDeath();
            }
        }

        /// <summary>
        /// The request is always stored, but the actual facing changes only while facing is
        /// unlocked. LockFacing(false) later applies the last request.
        /// </summary>
        internal virtual void SetFacing(THFacingDirs facing)
        {
            if (!mLockFacing)
            {
                mFacing = facing;
            }
            mRequestedFacing = facing;
        }

        public void LockFacing(bool onoff)
        {
            mLockFacing = onoff;
            if (!onoff)
            {
                SetFacing(mRequestedFacing);
            }
        }

        public THFacingDirs GetFacing()
        {
            return mFacing;
        }

        public THFacingDirs GetRequestedFacing()
        {
            return mRequestedFacing;
        }

        internal void SetVisible(bool onoff)
        {
            mVisible = onoff;
        }

        internal bool GetVisible()
        {
            return mVisible;
        }

        /// <summary>
        /// Uses the sprite's EyePos attachment when a sprite exists. Otherwise it returns the
        /// character's position, and GetEyeOffset returns zero.
        /// </summary>
        internal virtual Vector2 GetEyePosition()
        {
            if (mSprite != null)
            {
                return mSprite.GetAttachmentPoint("EyePos");
            }

            return mPosition;
        }

        internal virtual Vector2 GetEyeOffset()
        {
            if (mSprite != null)
            {
                return mSprite.GetAttachmentOffset("EyePos");
            }

            return Vector2.Zero;
        }

        /// <summary>
        /// Horizontal aim in the current facing direction.
        /// </summary>
        internal virtual float GetEyeAngle()
        {
            return THUtil.GetAngleFromAimingAndFacing(THAimingDirs.H, mFacing);
        }

        public virtual Vector2 GetNosePosition()
        {
            return mPosition;
        }

        internal virtual Vector2 GetMouthPosition()
        {
            return mPosition;
        }

        internal virtual void SetIsOnStairs(bool onoff, Vector2 stairSlope)
        {
            mIsOnStairs = onoff;
            mStairSlope = stairSlope;

        }

        internal bool IsOnStairs()
        {
            return mIsOnStairs;
        }

        internal Vector2 GetStairSlope()
        {
            return mStairSlope;
        }

        internal float GetGlitchCooldown()
        {
            return mHackCooldownFrames;
        }

        internal void SetGlitchCooldown(float value)
        {
            mHackCooldownFrames = value;
        }

        internal void SetTimeScale(float timeScale)
        {
            mTimeScale = timeScale;
        }

        internal float GetTimeScale()
        {
            return mTimeScale;
        }

        public virtual int GetHackLevel()
        {
            return 0;

        }

        /// <summary>
        /// True when any bit of glitchType is set, so a combined mask matches if even one of its
        /// types is active.
        /// </summary>
        internal bool IsGlitched(THGlitchType glitchType)
        {
            return (mGlitchTypes & glitchType) != 0;
        }

        public THGlitchType GetGlitchTypes()
        {
            return mGlitchTypes;
        }

        public virtual int GetHardness()
        {
            return 0;
        }
        internal void SetGlitchTypes(THGlitchType types)
        {
            mGlitchTypes = types;
        }

        /// <summary>
        /// Setting ORs in the bits and records the type as last applied. Clearing removes only the
        /// given bits. mLastGlitchType then becomes ADDRESS if that bit remains and NONE otherwise,
        /// even when other glitch bits are still set.
        /// </summary>
        internal void SetGlitched(bool onoff, THGlitchType glitchType)
        {
            if (onoff)
            {
                mGlitchTypes |= glitchType;
                mLastGlitchType = glitchType;
            }
            else
            {
                mGlitchTypes &= ~glitchType;
                if (IsGlitched(THGlitchType.ADDRESS))
                {
                    mLastGlitchType = THGlitchType.ADDRESS;
                }
                else
                {
                    mLastGlitchType = THGlitchType.NONE;
                }
            }
        }

        internal void SetDamageFlashFrames( float frames )
        {
            mDamageFlashFrames = frames;
        }

        internal void SetDamageStunFrames(float frames)
        {
            mDamageStunFrames = frames;
        }

        internal void SetAttackStunFrames(float frames)
        {
            mAttackStunFrames = frames;
        }

        internal virtual THSoundEffect GetInvulnerableSound()
        {
            return DalviLin.mGame.mAudio.mMetalClang1Sound;
        }

        public virtual THAllegiance GetAllegiance()
        {
            return mAllegiance;
        }

        internal virtual bool CanBeBackStabbedBy(THCharacter attacker)
        {
            return false;
        }

        internal void SetWhiteFade(float fade)
        {
            mWhiteFade = fade;
        }

        public virtual void SetInputPaused(bool onoff)
        {

        }
        public virtual bool GetInputPaused()
        {
            return false;
        }

        /// <summary>
        /// Uses the requested facing rather than mFacing, so aiming follows the request while
        /// facing is locked. Requires mSprite.
        /// </summary>
        private float ComputeEffectiveAimingAngle()
        {
            return THUtil.GetAngleFromAimingAndFacing(mSprite.GetEffectiveAimingDir(), mRequestedFacing);
        }

        /// <summary>
        /// The base version returns the same value for both angles. Facing right draws the sprite
        /// unflipped; any other facing flips it vertically.
        /// </summary>
        protected virtual void ComputeAimingAngleAndFlip(out float effectiveAngle, out float analogAngle, out SpriteEffects flip)
        {
            effectiveAngle = ComputeEffectiveAimingAngle();
            analogAngle = effectiveAngle;
            if (mFacing == THFacingDirs.Right)
            {
                flip = SpriteEffects.None;
            }
            else
            {
                flip = SpriteEffects.FlipVertically;
            }
        }

        public virtual void GetAimingAngleAndFlip(out float effectiveAngle, out float analogAngle, out SpriteEffects flip)
        {
            ComputeAimingAngleAndFlip(out effectiveAngle, out analogAngle, out flip);
        }

        protected THCharacter mLastAttacker;
        internal THCharacter GetLastAttacker()
        {
            return mLastAttacker;
        }

        /// <summary>
        /// The base version records the attacker for GetTargetEnemy, deals no damage and returns
        /// NONE.
        /// </summary>
        public virtual THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            mLastAttacker = attacker;
            return THDamageResult.NONE;
        }

        /// <summary>
        /// Direction-aware overload; the base version ignores collisionDirs and forwards to the
        /// plain overload.
        /// </summary>
        public virtual THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults, THCollisionDirs collisionDirs)
        {
            return TakeDamage(weapon, attacker, ref collisionResults);
        }

        internal virtual void OnDamageDealt(THCharacter enemy)
        {

        }

        /// <summary>
        /// The result never exceeds mMaxHitPoints.
        /// </summary>
        public virtual void AddHitPoints(int hitPoints)
        {
            mHitPoints = Math.Min(mHitPoints + hitPoints, mMaxHitPoints);
        }

        /// <summary>
        /// Hit points floor at zero; for example, 5 hit points taking 8 damage leave 0.
        /// </summary>
        public virtual void SubtractHitPoints(int damage)
        {
            mHitPoints -= damage;
            if (mHitPoints < 0)
            {
                mHitPoints = 0;
            }
        }

        internal virtual void RestoreHitPoints()
        {
            mHitPoints = GetMaxHitPoints();
        }

        public virtual int GetHitPoints()
        {
            return mHitPoints;
        }

        public virtual int GetMaxHitPoints()
        {
            return mMaxHitPoints;
        }

        internal virtual int GetHackPoints()
        {
            return mHackPoints;
        }

        internal virtual int GetMaxHackPoints()
        {
            return mMaxHackPoints;
        }

        /// <summary>
        /// Fraction of the hack meter used up: 1 minus current over maximum. For example, 1 of 4
        /// points left gives 0.75. A zero maximum returns 0 instead of dividing by zero.
        /// </summary>
        public float GetHackAmount()
        {
            if (mMaxHackPoints > 0)
            {
                return (1.0f - ((float)mHackPoints / (float)mMaxHackPoints));
            }
            return 0.0f;
        }

        /// <summary>
        /// Fraction of health lost, clamped to 0..1; 30 of 40 hit points gives 0.25.
        /// </summary>
        public virtual float GetDamageAmount()
        {
            if (mMaxHitPoints > 0)
            {
                return MathHelper.Clamp(1.0f - ((float)mHitPoints / (float)mMaxHitPoints), 0, 1.0f);
            }
            return 0;
        }

        /// <summary>
        /// Inverse of GetDamageAmount with truncation: amount 0.25 and a maximum of 40 set 30 hit
        /// points.
        /// </summary>
        internal virtual void SetDamageAmount(float amount)
        {
            mHitPoints = (int)((1.0f - amount) * (float)mMaxHitPoints);
        }

        internal float GetDamageStunFrames()
        {
            return mDamageStunFrames;
        }

        internal float GetKnockbackSpeed()
        {
            return mKnockbackSpeed;
        }

        internal bool IsInKnockback()
        {
            return mKnockback;
        }

        /// <summary>
        /// Another allegiance counts as hostile when it shares no flag with this character's
        /// allegiance.
        /// </summary>
        public bool IsEnemy(THAllegiance allegience)
        {
            return ((GetAllegiance() & allegience) == 0);
        }

        /// <summary>
        /// Prefers the last attacker while it is targetable. Otherwise it scans possible opponents
        /// for the smallest squared distance, keeping the earlier one on ties, then clears the
        /// shared scratch list. Returns null when there is no opponent.
        /// </summary>
        public virtual THCharacter GetTargetEnemy()
        {
            THCharacter target = null;
            if (mLastAttacker != null && mLastAttacker.IsTargetable())
            {
                target = mLastAttacker;
            }
            else
            {
                GetPossibleOpponents(mOpponentsScratch);
                float nearestDistSq = float.MaxValue;
                THCharacter nearest = null;
                foreach (THCharacter opponent in mOpponentsScratch)
                {
                    float distSq = (opponent.GetPosition() - mPosition).LengthSquared();
                    if (distSq < nearestDistSq)
                    {
                        nearest = opponent;
                        nearestDistSq = distSq;
                    }
                }
                mOpponentsScratch.Clear();
                target = nearest;
            }
            return target;
        }

        public virtual List<THCharacter> GetPossibleOpponents()
        {
            GetPossibleOpponents(mOpponentsScratch);
            return mOpponentsScratch;
        }

        /// <summary>
        /// Clears and refills the given list. Heroes are added only when FRIEND is hostile to this
        /// character, and only if they are targetable and in the current room, compared by
        /// reference. NPCs must be alive, not dying or dead, not this character, hostile, and with
        /// positive threat. Every entry of the room's NPC list is cast to THNPC, so any other
        /// object type throws.
        /// </summary>
        protected void GetPossibleOpponents(List<THCharacter> opponents)
        {
            opponents.Clear();
            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
            if (IsEnemy(THAllegiance.FRIEND))
            {
                foreach (THHero hero in room.GetHeroes())
                {
                    if (hero.IsTargetable() && (object)hero.GetCurrentRoom() == (object)room)
                    {
                        opponents.Add(hero);
                    }
                }
            }
            List<DalviLinObject> npcs = room.GetNPCs();
            for (int i = 0; i < npcs.Count; ++i)
            {
                THNPC npc = (THNPC)npcs[i];
                if (npc.IsAlive() && !npc.IsDyingOrDead() && (object)npc != (object)this && IsEnemy(npc.GetAllegiance()) && npc.GetThreat() > 0)
                {
                    opponents.Add(npc);
                }
            }
        }

        /// <summary>
        /// Tests the main hurt bounds, then each attached sprite's. Because |= still evaluates
        /// every part after a hit, one character can append several results.
        /// </summary>
        public bool ComputeAOECharacterCollision(THAllegiance wielderAllegiance, THCollidable weaponBounds, List<THCollisionResults> resultsList)
        {
            bool hit = false;
            if (IsAlive() && !IsDying() && IsEnemy(wielderAllegiance))
            {
                hit = weaponBounds.ComputeAOECollision(GetWorldHurtBounds(), resultsList, this);
                if (mSprite != null)
                {
                    int attachedCount = mSprite.GetNumAttachedSprites();
                    for (int i = 0; i < attachedCount; ++i)
                    {
                        hit |= weaponBounds.ComputeAOECollision(mSprite.GetAttachedSprite(i).GetWorldHurtBounds(), resultsList, this);
                    }
                }
            }
            return hit;
        }

        /// <summary>
        /// maxDepth and collisionResults carry across calls, so a caller can run this over many
        /// characters and keep the deepest overlap. The result is tagged with this character only
        /// when one of its parts reports a hit.
        /// </summary>
        public virtual void ComputeDeepestEnemyCollision(THAllegiance wielderAllegiance, THCollidable weaponBounds, ref float maxDepth, ref THCollisionResults collisionResults)
        {
            if (IsAlive() && !IsDying() && IsEnemy(wielderAllegiance))
            {
                bool hit = weaponBounds.ComputeDeepestCollision(GetWorldHurtBounds(), ref maxDepth, ref collisionResults);
                if (mSprite != null)
                {
                    for (int i = 0; i < mSprite.GetNumAttachedSprites(); ++i)
                    {
                        hit |= weaponBounds.ComputeDeepestCollision(mSprite.GetAttachedSprite(i).GetWorldHurtBounds(), ref maxDepth, ref collisionResults);
                    }
                }
                if (hit)
                {
                    collisionResults.mCharacter = this;
                }
            }
        }

        /// <summary>
        /// Ray version of the area test: each hurt part of a living, hostile character adds its own
        /// hits to resultsList.
        /// </summary>
        public bool ComputeAOERayCharacterCollision(THAllegiance wielderAllegiance, THRay ray, List<THCollisionResults> resultsList)
        {
            bool hit = false;
            if (IsAlive() && !IsDying() && IsEnemy(wielderAllegiance))
            {
                hit = GetWorldHurtBounds().ComputeAOERayCollision(ref ray, resultsList, this);
                if (mSprite != null)
                {
                    int attachedCount = mSprite.GetNumAttachedSprites();
                    for (int i = 0; i < attachedCount; ++i)
                    {
                        hit |= mSprite.GetAttachedSprite(i).GetWorldHurtBounds().ComputeAOERayCollision(ref ray, resultsList, this);
                    }
                }
            }
            return hit;
        }

        /// <summary>
        /// Runs every part through ComputeDeepestRayCollision with the same ray and results, and
        /// returns whether any part hit.
        /// </summary>
        public virtual bool ComputeDeepestRayEnemyCollision(THAllegiance wielderAllegiance, ref THRay ray, ref THCollisionResults results)
        {
            bool hit = false;
            if (IsAlive() && !IsDying() && IsEnemy(wielderAllegiance))
            {
                hit = GetWorldHurtBounds().ComputeDeepestRayCollision(ref ray, ref results);
                if (mSprite != null)
                {
                    for (int i = 0; i < mSprite.GetNumAttachedSprites(); ++i)
                    {
                        hit |= mSprite.GetAttachedSprite(i).GetWorldHurtBounds().ComputeDeepestRayCollision(ref ray, ref results);
                    }
                }
            }
            return hit;
        }

        /// <summary>
        /// Refused while the hack cooldown runs, and for ADDRESS when it is already active.
        /// Otherwise it starts a 120-frame cooldown, refills hack points to the maximum, sets the
        /// glitch flag and spawns tile explosions, plus distortion when graphics detail is above 0.
        /// </summary>
        public virtual void Glitch(THGlitchType glitchType)
        {
            if (mHackCooldownFrames != 0)
            {
                return;
            }
            if (glitchType == THGlitchType.ADDRESS && IsGlitched(THGlitchType.ADDRESS))
            {
                return;
            }

            mHackCooldownFrames = THCharacterFlags.GLITCH_COOLDOWN_FRAMES;
            mHackPoints = mMaxHackPoints;
            SetGlitched(true, glitchType);
            DalviLin.mGame.mAudio.mGlitchDestructSound.Play(mPosition);

            THEffectsManager effects = DalviLin.GetGameplay().GetEffectsManager();
            RectangleF bounds = GetWorldHurtBounds().CreateBoundingRect();
            // Hurt bounds under 24 units in both width and height get one burst at the center.
            // Anything larger gets one burst per 16-by-16 area; for example, 48 by 32 gives 3
            // times 2, so six bursts at random points.
            if (bounds.Width < 24 && bounds.Height < 24)
            {
                Vector2 center = GetWorldHurtBounds().mCenter;
                // Hack level 1 or below uses the glitch tile burst; higher levels use the address
                // disruptor one.
                string explosionName = GetHackLevel() <= 1 ? "GlitchTileExplosion" : "AddressDisruptorTileExplosion";
                effects.StartExplosion(explosionName, center, null, null, THAllegiance.NONE);
                if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
                {
                    effects.StartExplosion("GlitchTileDistortion", center, null, null, THAllegiance.NONE);
                }
            }
            else
            {
                int tileCount = (int)(bounds.Width / 16 * (bounds.Height / 16));
                for (int i = 0; i < tileCount; ++i)
                {
                    // Burst positions come from the game's date-time random, not from the seeded
                    // mRandom.
                    float x = DalviLin.mGame.GetDateTimeRandom().Next(0, (int)bounds.Width);
                    float y = DalviLin.mGame.GetDateTimeRandom().Next(0, (int)bounds.Height);
                    Vector2 tilePosition = new Vector2(x, y) + bounds.Location;
                    string explosionName = GetHackLevel() <= 1 ? "GlitchTileExplosion" : "AddressDisruptorTileExplosion";
                    effects.StartExplosion(explosionName, tilePosition, null, null, THAllegiance.NONE);
                    if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
                    {
                        effects.StartExplosion("GlitchTileDistortion", tilePosition, null, null, THAllegiance.NONE);
                    }
                }
            }
        }

        /// <summary>
        /// Elapsed frames are scaled before the base update; for example, 2 frames at time scale
        /// 0.5 pass 1.
        /// </summary>
        public override void Update(float elapsedFrames)
        {
            base.Update(elapsedFrames * mTimeScale);
        }

        public override void UpdateVisualOnly(float elapsedFrames)
        {
            base.UpdateVisualOnly(elapsedFrames * mTimeScale);
        }

        /// <summary>
        /// Timers run only while unpaused, but the base update always runs.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (!mPaused)
            {
                // A dead or dying attacker is dropped, so GetTargetEnemy falls back to the nearest
                // opponent.
                if (mLastAttacker != null && (!mLastAttacker.IsAlive() || mLastAttacker.IsDying()))
                {
                    mLastAttacker = null;
                }

                mDamageFlashFrames = Math.Max(mDamageFlashFrames - elapsedFrames, 0);
                mDamageStunFrames = Math.Max(mDamageStunFrames - elapsedFrames, 0);
                mStunImmunityFrames = Math.Max(mStunImmunityFrames - elapsedFrames, 0);

                // While attack stun remains, the damage flash lasts at least as long. For example,
                // attack stun 10, flash 4 and one elapsed frame leave both at 9.
                mAttackStunFrames -= elapsedFrames;
                if (mAttackStunFrames < 0)
                {
                    mAttackStunFrames = 0;
                }
                else
                {
                    mDamageFlashFrames = Math.Max(mAttackStunFrames, mDamageFlashFrames);
                }

                mHackCooldownFrames = Math.Max(mHackCooldownFrames - elapsedFrames, 0);
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
