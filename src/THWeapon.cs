using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Base of every weapon and tool. On its own it is a plain projectile weapon: Fire launches
    /// mNumProjectiles projectiles from the weapon's projectile cache at the muzzle, with the
    /// muzzle flash and fire sound; the collision and damage helpers are shared by the projectiles,
    /// lasers, explosions and the weapon classes derived from it.
    /// </summary>
    class THWeapon
    {
        /// <summary>
        /// Fraction of the character animation time stretch taken off per level of melee speed.
        /// </summary>
        internal const float MELEE_SPEED_PERCENT_PER_LEVEL = 0.1f;

        // Scratch lists shared by all weapons; every user clears them before and after use.
        internal static List<THCollisionResults> mCollisionResultsScratch = new List<THCollisionResults>();
        internal static List<int> mHitTileList = new List<int>();

        #region Fields
        public THWeaponData mWeaponData;
        public THSpriteData mSpriteData;
        public Texture2D mSpriteTexture;

        protected bool mEquipped;
        protected THInputActions mAction;
        protected bool mIsFiring;
        protected bool mIsAnimating;
        protected bool mFiredThisFrame;
        protected THProjectile mLastProjectile;

        // Mask of the tile damage flags this weapon can damage (see THCollisionTile.GetDamageableBy)
        protected uint mDamageTypes;

        protected THSkewerList mSkewerList;
        protected float mRepelFrames;

        protected THSoundEffect mFireSoundEffect;
        protected THSoundEffect mImpactLoopSoundEffect;
        protected THSoundEffect mDamageLoopSoundEffect;
        #endregion

        #region Construction
        public THWeapon(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            mWeaponData = weaponData;
            mSpriteData = spriteData;
            mSpriteTexture = texture;

            mDamageTypes = 0;
            if (weaponData.mDamageTypes != null)
            {
                foreach (THWeaponData.THDamageType damageType in weaponData.mDamageTypes)
                {
                    // Each damage type is the tile flag bit of the tiles it damages.
                    mDamageTypes |= (uint)damageType;
                }
            }

            mSkewerList = new THSkewerList(this);

            if (!string.IsNullOrEmpty(weaponData.mFireSoundName))
            {
                mFireSoundEffect = DalviLin.mGame.mAudio.CreateSoundEffect(weaponData.mFireSoundName, 4);
            }
            if (!string.IsNullOrEmpty(weaponData.mImpactLoopSoundName))
            {
                mImpactLoopSoundEffect = CreateLoopSoundEffect(weaponData.mImpactLoopSoundName);
            }
            if (!string.IsNullOrEmpty(weaponData.mDamageLoopSoundName))
            {
                mDamageLoopSoundEffect = CreateLoopSoundEffect(weaponData.mDamageLoopSoundName);
            }
        }

        // Loop sounds start paused; the weapon resumes and pauses them as it hits.
        private THSoundEffect CreateLoopSoundEffect(string name)
        {
            THSoundEffect sound = DalviLin.mGame.mAudio.CreateSoundEffect(name, 1);
            sound.SetLooped(true);
            sound.Play();
            sound.Pause();
            return sound;
        }

        /// <summary>
        /// Called once all weapons are loaded, so a weapon may look up the other weapons it uses.
        /// </summary>
        internal virtual void Init()
        {
        }

        public virtual void Shutdown()
        {
            if (mImpactLoopSoundEffect != null)
            {
                mImpactLoopSoundEffect.Stop();
            }
            if (mDamageLoopSoundEffect != null)
            {
                mDamageLoopSoundEffect.Stop();
            }
            mLastProjectile = null;
        }
        #endregion

        #region Equip
        internal virtual void Equip(THInputActions action)
        {
            mEquipped = true;
            mAction = action;
        }

        public virtual void Unequip()
        {
            mEquipped = false;
            mIsFiring = false;
        }

        public virtual bool CanUnequip()
        {
            return true;
        }

        internal bool IsEquipped()
        {
            return mEquipped;
        }

        internal THInputActions GetAction()
        {
            return mAction;
        }
        #endregion

        #region Firing
        public virtual bool CanFire()
        {
            return true;
        }

        internal virtual bool CanLetOtherItemsFire()
        {
            return true;
        }

        internal void SetFiredThisFrame(bool onoff)
        {
            mFiredThisFrame = onoff;
        }

        internal bool IsFiring()
        {
            return mIsFiring;
        }

        internal bool IsAttacking()
        {
            return mIsAnimating;
        }

        internal bool HasCharAnims()
        {
            return mWeaponData.mHasCharAnims;
        }

        internal bool IsInAttackAnim()
        {
            return HasCharAnims() && mIsAnimating;
        }

        internal virtual bool CanChangeState()
        {
            return !IsInAttackAnim();
        }

        internal virtual bool CanChangeFacing()
        {
            return false;
        }

        /// <summary>
        /// Hero states that a character attack animation keeps the hero out of.
        /// </summary>
        internal virtual THHeroStates ExcludedHeroStates()
        {
            return THHeroStates.NONE;
        }

        /// <summary>
        /// Stops an attack in progress, when another item is used or the hero is interrupted.
        /// </summary>
        internal virtual void Interrupt()
        {
        }

        // Fires with the NPC's own allegiance from its first muzzle.
        public virtual void Fire(THCharacter character, float angle)
        {
            Fire(character, "Muzzle0", character.GetAllegiance(), angle);
        }

        // Fires from the named attachment point of the character's sprite.
        public virtual void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            Fire(character, character.GetSprite(), muzzleName, allegiance, angle);
        }

        // Fires from the named attachment point of the given sprite.
        internal void Fire(THCharacter character, THBaseSprite weaponSprite, string muzzleName, THAllegiance allegiance, float angle)
        {
            Vector2 position = weaponSprite.GetAttachmentPoint(muzzleName);
            Fire(character, weaponSprite, position, muzzleName, allegiance, angle);
        }

        // Fires from a world position; the sprite, if any, only carries the muzzle flash.
        internal void Fire(THCharacter character, Vector2 position, THBaseSprite weaponSprite, THAllegiance allegiance, float angle)
        {
            Fire(character, weaponSprite, position, null, allegiance, angle);
        }

        /// <summary>
        /// Launches mNumProjectiles projectiles spread evenly over mProjectileSpreadAngle degrees
        /// around the given angle. A projectile is skipped when the cache's next one is still in
        /// flight; mLastProjectile keeps the last one launched.
        /// </summary>
        public virtual void Fire(THCharacter character, THBaseSprite weaponSprite, Vector2 position, string muzzleName, THAllegiance allegiance, float angle)
        {
            THEffectsManager effectsManager = DalviLin.GetGameplay().GetEffectsManager();

            // Caches are dropped on room or area exit, so the cache is made again when needed.
            effectsManager.CacheProjectiles(this);

            int numProjectiles = mWeaponData.mNumProjectiles;
            float spread = MathHelper.ToRadians(mWeaponData.mProjectileSpreadAngle);
            float firstAngle = angle;
            float step = 0.0f;
            if (numProjectiles > 1)
            {
                firstAngle = angle - spread * 0.5f;
                step = spread / (numProjectiles - 1);
            }

            for (int i = 0; i < numProjectiles; i++)
            {
                THProjectile projectile = effectsManager.FireProjectile(this, character, allegiance, position, firstAngle + step * i);
                if (projectile != null)
                {
                    mLastProjectile = projectile;
                }
            }

            string muzzleFlash = GetMuzzleFlashName();
            if (muzzleFlash != null)
            {
                THSpriteExplosion explosion;
                if (weaponSprite != null && muzzleName != null)
                {
                    explosion = effectsManager.StartExplosion(muzzleFlash, position, this, character, weaponSprite, muzzleName, allegiance);
                }
                else
                {
                    explosion = effectsManager.StartExplosion(muzzleFlash, position, this, character, allegiance);
                }
                if (explosion != null)
                {
                    explosion.SetOverallScale(GetMuzzleFlashScale());
                    explosion.GetSprite().SetAngle(angle);
                }
            }

            if (mFireSoundEffect != null)
            {
                mFireSoundEffect.Play(position);
            }

            if (mWeaponData.mCameraShake)
            {
                DalviLin.GetGameplay().GetCamera().StartShake(mWeaponData.mShakeWaveLength, mWeaponData.mShakeAmplitude, mWeaponData.mShakeDuration);
            }
        }

        public virtual THProjectile CreateProjectile()
        {
            return new THProjectile(this);
        }

        internal THProjectile GetLastProjectile()
        {
            return mLastProjectile;
        }

        public virtual void OnProjectileAgeDeath()
        {
        }

        /// <summary>
        /// Plays the character attack animation that fits the hero's state, at the weapon's time
        /// stretch (faster with melee speed for melee weapons).
        /// </summary>
        internal void PlayCharAnims(THHero hero, THSpriteDelegate onFinishDelegate)
        {
            string animationName;
            THHeroStates state = hero.GetStateType();
            if (state == THHeroStates.JUMP)
            {
                animationName = GetCharacterJumpingAnimation();
            }
            else if (state == THHeroStates.CROUCH || state == THHeroStates.CROUCHWALK)
            {
                animationName = GetCharacterCrouchingAnimation();
            }
            else
            {
                animationName = GetCharacterStandingAnimation();
            }

            if (string.IsNullOrEmpty(animationName))
            {
                return;
            }

            float stretch = mWeaponData.mCharacterAnimTimeStretch;
            if (mWeaponData.mType == THWeaponType.MELEE)
            {
                stretch -= DalviLin.mGame.GetCurrentSave().GetEffectiveMeleeSpeed() * MELEE_SPEED_PERCENT_PER_LEVEL;
            }
            hero.mSprite.SetTimeStretch(stretch);
            hero.mSprite.PlayAnimation(animationName, true);
            hero.mSprite.SetOnFinishDelegate(onFinishDelegate);
        }
        #endregion

        #region Update
        public virtual bool RequiresUpdate()
        {
            return mEquipped;
        }

        internal void Update(float elapsedFrames)
        {
            mSkewerList.Update(elapsedFrames);
            if (mRepelFrames > 0)
            {
                mRepelFrames -= elapsedFrames;
            }
        }

        /// <summary>
        /// Returns whether the weapon is firing this frame.
        /// </summary>
        public virtual bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            Update(elapsedFrames);
            return mIsFiring;
        }

        internal virtual void OnRoomExit()
        {
            mSkewerList.Clear();
            mLastProjectile = null;
        }

        internal virtual void OnBreachEnter()
        {
        }

        internal virtual void OnBreachExit()
        {
        }

        public virtual void TryToAcquireConsumable(THConsumableItem consumable)
        {
        }

        internal virtual void OnHackingSuccess(THNPC npc)
        {
            npc.Glitch(mWeaponData.mGlitchType);
        }
        #endregion

        #region Draw
        public virtual void DrawBG(SpriteBatch spriteBatch, THCamera camera)
        {
        }

        public virtual void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
        {
        }

        public virtual void DrawPreFG(SpriteBatch spriteBatch, THCamera camera)
        {
        }

        public virtual void DrawFG(SpriteBatch spriteBatch, THCamera camera)
        {
        }
        #endregion

        #region Collision and damage
        /// <summary>
        /// Whether a hit on the given part of a character does damage: invulnerable parts repel,
        /// and hacking weapons repel off characters that cannot be hacked.
        /// </summary>
        internal bool CanDamageCharacter(THSpriteCollisionFlags targetFlags, THCharacter character)
        {
            if ((targetFlags & THSpriteCollisionFlags.INVULNERABLE) != 0)
                return false;
            if (mWeaponData.mHackDamage > 0.0f && !character.IsHackable())
                return false;
            return true;
        }

        /// <summary>
        /// Damages the deepest enemy hit by the bounds: the NPCs of the current room, and the
        /// heroes when the wielder is not a friend. The hit is returned in results.
        /// </summary>
        internal THDamageResult ComputeCharacterCollisionAndDamage(THCharacter wielder, THAllegiance wielderAllegiance, THCollidable bounds, ref THCollisionResults results)
        {
            if ((bounds.mCollisionFlags & THSpriteCollisionFlags.DISABLED) != 0)
                return THDamageResult.NONE;

            float maxDepth = 0.0f;
            results.mCharacter = null;
            List<DalviLinObject> npcs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
            for (int i = 0; i < npcs.Count; i++)
            {
                THNPC npc = npcs[i] as THNPC;
                if (npc != null && npc != wielder)
                {
                    npc.ComputeDeepestEnemyCollision(wielderAllegiance, bounds, ref maxDepth, ref results);
                }
            }
            if (wielderAllegiance == THAllegiance.FOE || wielderAllegiance == THAllegiance.NEUTRAL)
            {
                List<THHero> heroes = DalviLin.GetGameplay().GetCurrentRoom().GetHeroes();
                for (int i = 0; i < heroes.Count; i++)
                {
                    if (heroes[i] != wielder)
                    {
                        heroes[i].ComputeDeepestEnemyCollision(wielderAllegiance, bounds, ref maxDepth, ref results);
                    }
                }
            }

            if (results.mCharacter == null)
                return THDamageResult.NONE;

            return DamageOrRepel(wielder, ref results);
        }

        /// <summary>
        /// Damages every enemy the bounds touch, once per damage period each.
        /// </summary>
        internal THDamageResult ComputeAOECharacterCollisionAndDamage(THCharacter wielder, THAllegiance wielderAllegiance, THCollidable bounds)
        {
            if ((bounds.mCollisionFlags & THSpriteCollisionFlags.DISABLED) != 0)
                return THDamageResult.NONE;

            return ComputeAOECollisionAndDamage(wielder, wielderAllegiance, bounds, default(THRay), false);
        }

        /// <summary>
        /// Damages every enemy the ray passes through, once per damage period each.
        /// </summary>
        internal THDamageResult ComputeAOERayCharacterCollisionAndDamage(THCharacter wielder, THAllegiance wielderAllegiance, THRay ray)
        {
            return ComputeAOECollisionAndDamage(wielder, wielderAllegiance, default(THCollidable), ray, true);
        }

        // Collides the bounds, or the ray when useRay, with every living character but the wielder
        // (with the heroes only for a foe or neutral wielder), then damages or repels every
        // character added to the scratch list.
        private THDamageResult ComputeAOECollisionAndDamage(THCharacter wielder, THAllegiance wielderAllegiance, THCollidable bounds, THRay ray, bool useRay)
        {
            mCollisionResultsScratch.Clear();
            List<DalviLinObject> npcs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
            for (int i = 0; i < npcs.Count; i++)
            {
                THNPC npc = npcs[i] as THNPC;
                if (npc != null && npc != wielder && !npc.IsDyingOrDead())
                {
                    if (useRay)
                        npc.ComputeAOERayCharacterCollision(wielderAllegiance, ray, mCollisionResultsScratch);
                    else
                        npc.ComputeAOECharacterCollision(wielderAllegiance, bounds, mCollisionResultsScratch);
                }
            }
            if (wielderAllegiance == THAllegiance.FOE || wielderAllegiance == THAllegiance.NEUTRAL)
            {
                List<THHero> heroes = DalviLin.GetGameplay().GetCurrentRoom().GetHeroes();
                for (int i = 0; i < heroes.Count; i++)
                {
                    if (heroes[i] != wielder && !heroes[i].IsDyingOrDead())
                    {
                        if (useRay)
                            heroes[i].ComputeAOERayCharacterCollision(wielderAllegiance, ray, mCollisionResultsScratch);
                        else
                            heroes[i].ComputeAOECharacterCollision(wielderAllegiance, bounds, mCollisionResultsScratch);
                    }
                }
            }

            return DamageOrRepelScratch(wielder);
        }

        /// <summary>
        /// Finds the nearest enemy along the ray; results keeps the intersection and the character.
        /// </summary>
        internal bool ComputeDeepestRayEnemyCollision(THCharacter wielder, THAllegiance wielderAllegiance, ref THRay ray, ref THCollisionResults results)
        {
            bool hit = false;
            List<DalviLinObject> npcs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
            for (int i = 0; i < npcs.Count; i++)
            {
                THNPC npc = npcs[i] as THNPC;
                if (npc != null && npc != wielder && npc.ComputeDeepestRayEnemyCollision(wielderAllegiance, ref ray, ref results))
                {
                    results.mCharacter = npc;
                    hit = true;
                }
            }
            if (wielderAllegiance == THAllegiance.FOE || wielderAllegiance == THAllegiance.NEUTRAL)
            {
                List<THHero> heroes = DalviLin.GetGameplay().GetCurrentRoom().GetHeroes();
                for (int i = 0; i < heroes.Count; i++)
                {
                    if (heroes[i] != wielder && heroes[i].ComputeDeepestRayEnemyCollision(wielderAllegiance, ref ray, ref results))
                    {
                        results.mCharacter = heroes[i];
                        hit = true;
                    }
                }
            }
            return hit;
        }

        // Damages or repels every character in the scratch list.
        private THDamageResult DamageOrRepelScratch(THCharacter wielder)
        {
            THDamageResult damageResult = THDamageResult.NONE;
            for (int i = 0; i < mCollisionResultsScratch.Count; i++)
            {
                THCollisionResults collision = mCollisionResultsScratch[i];
                THDamageResult result = DamageOrRepel(wielder, ref collision);
                if (result != THDamageResult.NONE)
                {
                    PlayImpact(collision.mCollisionPos, result, wielder, collision.mCharacter);
                }
                damageResult |= result;
            }
            mCollisionResultsScratch.Clear();
            return damageResult;
        }

        private THDamageResult DamageOrRepel(THCharacter wielder, ref THCollisionResults collision)
        {
            if (CanDamageCharacter(collision.mTargetFlags, collision.mCharacter))
            {
                return SkewerCharacter(wielder, ref collision);
            }

            // mRepelFrames limits how often the invulnerable sound plays while repelled
            if (mRepelFrames <= 0)
            {
                if (collision.mCharacter.GetInvulnerableSound() != null)
                {
                    collision.mCharacter.GetInvulnerableSound().Play(collision.mCharacter.GetPosition());
                }
                mRepelFrames = mWeaponData.mDamagePeriod;
            }
            return THDamageResult.REPELLED;
        }

        internal THDamageResult SkewerCharacter(THCharacter wielder, ref THCollisionResults collision)
        {
            return mSkewerList.SkewerCharacter(this, collision.mCharacter, wielder, ref collision, collision.mCollisionDirs);
        }

        internal THDamageResult SkewerTile(int tileIndex)
        {
            return mSkewerList.SkewerTile(this, tileIndex);
        }

        /// <summary>
        /// Damages the damageable tiles the bounds touch, once per damage period each.
        /// </summary>
        internal THDamageResult SkewerTilesInBounds(THCollidable bounds)
        {
            return DamageHitTiles(bounds, default(THRay), false, true);
        }

        /// <summary>
        /// Damages the damageable tiles along the ray, once per damage period each.
        /// </summary>
        internal THDamageResult SkewerTilesInRay(THRay ray)
        {
            return DamageHitTiles(default(THCollidable), ray, true, true);
        }

        /// <summary>
        /// Damages every damageable tile the bounds touch, each time it is called.
        /// </summary>
        internal THDamageResult DamageTilesInBounds(THCollidable bounds)
        {
            return DamageHitTiles(bounds, default(THRay), false, false);
        }

        // Fills mHitTileList with the damageable tiles the bounds (or the ray when useRay) touch,
        // then skewers (when skewer) or damages every hit tile that does not handle damage as an NPC.
        private THDamageResult DamageHitTiles(THCollidable bounds, THRay ray, bool useRay, bool skewer)
        {
            THDamageResult damageResult = THDamageResult.NONE;
            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            mHitTileList.Clear();
            bool hit;
            if (useRay)
                hit = THRectanglePhysics.ComputeAOERayIntersection(ref ray, tileMapGroup, false, mDamageTypes, mHitTileList);
            else
                hit = THRectanglePhysics.ComputeStaticCollidableToFlaggedTileCollision(tileMapGroup, bounds, mDamageTypes, mHitTileList);
            if (hit)
            {
                for (int i = 0; i < mHitTileList.Count; i++)
                {
                    if (!tileMapGroup.GetHandlesDamageAsNPC(mHitTileList[i]))
                    {
                        if (skewer)
                            damageResult |= SkewerTile(mHitTileList[i]);
                        else
                            damageResult |= DalviLin.GetGameplay().GetCurrentRoom().DamageTile(mHitTileList[i], this);
                    }
                }
            }
            mHitTileList.Clear();
            return damageResult;
        }

        /// <summary>
        /// Starts the impact effect that fits the result: the damage impact on a wound, the repel
        /// impact on a repel, else the plain impact. Returns whether an effect was started.
        /// </summary>
        internal bool PlayImpact(Vector2 position, THDamageResult damageResult, THCharacter attacker, THCharacter damagedCharacter)
        {
            string impactName = GetImpactName();
            if ((damageResult & THDamageResult.WOUNDED_OR_DIED) != 0 && GetDamageImpactName() != null)
            {
                impactName = GetDamageImpactName();
            }
            else if ((damageResult & THDamageResult.REPELLED) != 0 && GetRepelImpactName() != null)
            {
                impactName = GetRepelImpactName();
            }

            THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(impactName, position, this, attacker);
            if (explosion != null)
            {
                explosion.SetOverallScale(GetDetonationScale());
            }
            return explosion != null;
        }
        #endregion

        #region Weapon data
        // Power upgrade level that most per-level values scale with; NPC weapons have none.
        private float GetLevel()
        {
            if (mWeaponData.mOwnerType == THOwnerType.NPC)
                return 0.0f;
            if (mWeaponData.mType == THWeaponType.MELEE)
                return DalviLin.mGame.GetCurrentSave().GetEffectiveMeleePower();
            return DalviLin.mGame.GetCurrentSave().GetEffectiveRangedPower();
        }

        // Speed upgrade level that the cool down scales with; NPC weapons have none.
        private float GetSpeedLevel()
        {
            if (mWeaponData.mOwnerType == THOwnerType.NPC)
                return 0.0f;
            if (mWeaponData.mType == THWeaponType.MELEE)
                return DalviLin.mGame.GetCurrentSave().GetEffectiveMeleeSpeed();
            return DalviLin.mGame.GetCurrentSave().GetEffectiveRangedSpeed();
        }

        internal THWeaponType GetWeaponType()
        {
            return mWeaponData.mType;
        }

        internal uint GetDamageTypeMask()
        {
            return mDamageTypes;
        }

        internal virtual int GetDamage()
        {
            float damage = mWeaponData.mDamage + GetLevel() * mWeaponData.mDamagePerLevel;
            // The enemy damage multiplier is applied by the hero that takes the damage.
            if (mWeaponData.mOwnerType == THOwnerType.NPC)
            {
                return (int)damage;
            }
            return (int)(damage * DalviLin.mGame.GetPCDamageMultiplier());
        }

        internal int GetHackingDamage()
        {
            return (int)(mWeaponData.mHackDamage + GetLevel() * mWeaponData.mHackDamagePerLevel);
        }

        public virtual float GetDamagePeriod()
        {
            return mWeaponData.mDamagePeriod;
        }

        internal bool CausesStun()
        {
            return mWeaponData.mCausesStun;
        }

        internal float GetDamageStunFrames()
        {
            return mWeaponData.mDamageStunFrames;
        }

        internal virtual float GetDamageKnockbackSpeed()
        {
            return mWeaponData.mDamageKnockbackSpeed;
        }

        internal float GetInvincibilityDurationScale()
        {
            return mWeaponData.mInvincibilityDurationScale;
        }

        internal int GetMaxSkewer()
        {
            return mWeaponData.mMaxSkewer;
        }

        public virtual Vector2 GetWielderPushBack()
        {
            return Vector2.Zero;
        }

        internal float GetCoolDown()
        {
            float coolDown = mWeaponData.mCoolDown - GetSpeedLevel() * mWeaponData.mCoolDownPerLevel;
            if (mWeaponData.mOwnerType != THOwnerType.NPC)
            {
                coolDown *= DalviLin.mGame.GetCurrentSave().GetCheatValues().mPCWeaponCooldown;
            }
            return Math.Max(0.0f, coolDown);
        }

        public virtual float GetLength()
        {
            return mWeaponData.mLength + GetLevel() * mWeaponData.mLengthPerLevel;
        }

        internal float GetWidth()
        {
            return mWeaponData.mWidth + GetLevel() * mWeaponData.mWidthPerLevel;
        }

        public virtual float GetProjectileSpeed()
        {
            if (mWeaponData.mOwnerType == THOwnerType.NPC)
            {
                return mWeaponData.mProjectileSpeed;
            }
            float speed = mWeaponData.mProjectileSpeed + GetSpeedLevel() * mWeaponData.mProjectileSpeedPerLevel;
            speed = Math.Min(speed, mWeaponData.mMaxProjectileSpeed);
            return speed * DalviLin.mGame.GetCurrentSave().GetCheatValues().mPCProjectileSpeed;
        }

        internal void SetProjectileSpeed(float speed)
        {
            mWeaponData.mProjectileSpeed = speed;
        }

        internal float GetGravity()
        {
            return mWeaponData.mGravity;
        }

        internal void SetGravity(float gravity)
        {
            mWeaponData.mGravity = gravity;
        }

        internal float GetProjectileAngularVelocity()
        {
            return mWeaponData.mAngularVelocity + GetLevel() * mWeaponData.mAngularVelocityPerLevel;
        }

        internal bool ProjectileHasLifeSpan()
        {
            return mWeaponData.mProjectileLifeSpan >= 0.0f;
        }

        internal float GetProjectileLifeSpan()
        {
            return mWeaponData.mProjectileLifeSpan + GetLevel() * mWeaponData.mProjectileLifeSpanPerLevel;
        }

        internal bool IsProjectileDamageable()
        {
            return mWeaponData.mProjectileDamageable;
        }

        internal THRenderLayer GetProjectileRenderLayer()
        {
            return mWeaponData.mProjectileRenderLayer;
        }

        internal string GetProjectileAnimation()
        {
            return mWeaponData.mProjectileAnimation;
        }

        internal Vector4 GetProjectileTint()
        {
            return mWeaponData.mProjectileTint;
        }

        internal Vector2 GetProjectileScale()
        {
            return mWeaponData.mProjectileScale + GetLevel() * mWeaponData.mProjectileScalePerLevel;
        }

        public virtual Vector2 GetDetonationScale()
        {
            return mWeaponData.mDetonationScale + GetLevel() * mWeaponData.mDetonationScalePerLevel;
        }

        internal float GetParticleAdditionalLifeSpan()
        {
            return mWeaponData.mParticleAdditionalLifeSpan + GetLevel() * mWeaponData.mParticleLifeSpanPerLevel;
        }

        internal Vector2 GetParticleAdditionalScale()
        {
            return new Vector2(mWeaponData.mParticleAdditionalScale) + GetLevel() * mWeaponData.mParticleScalePerLevel;
        }

        internal string GetMuzzleFlashName()
        {
            return mWeaponData.mMuzzleFlash;
        }

        internal Vector2 GetMuzzleFlashScale()
        {
            return mWeaponData.mMuzzleFlashScale + GetLevel() * mWeaponData.mMuzzleFlashScalePerLevel;
        }

        internal string GetImpactName()
        {
            return mWeaponData.mImpact;
        }

        internal string GetDamageImpactName()
        {
            return mWeaponData.mDamageImpact;
        }

        internal string GetRepelImpactName()
        {
            return mWeaponData.mRepelImpact;
        }

        internal string GetImpactDistortionName()
        {
            return mWeaponData.mImpactDistortion;
        }

        internal string GetProjectileDeathExplosionName()
        {
            return mWeaponData.mProjectileDeathExplosion;
        }

        internal string GetLaserTexture()
        {
            return mWeaponData.mLaserTexture;
        }

        internal string GetAnimation()
        {
            return mWeaponData.mAnimation;
        }

        internal string GetCharacterStandingAnimation()
        {
            return mWeaponData.mCharacterStandingAnimation;
        }

        internal string GetCharacterCrouchingAnimation()
        {
            return mWeaponData.mCharacterCrouchingAnimation;
        }

        internal string GetCharacterJumpingAnimation()
        {
            return mWeaponData.mCharacterJumpingAnimation;
        }

        internal THSoundEffect GetFireSoundEffect()
        {
            return mFireSoundEffect;
        }

        internal THSpriteData GetSpriteData()
        {
            return mSpriteData;
        }

        internal Texture2D GetSpriteTexture()
        {
            return mSpriteTexture;
        }
        #endregion
    }
}
