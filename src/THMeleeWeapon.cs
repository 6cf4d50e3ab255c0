/*
 * Runs a melee weapon whose hit sprite mirrors the wielding hero's animation frame by frame and
 * applies damage to tiles, NPCs and, for hostile or neutral wielders, heroes. Fire starts a swing
 * (or a ground pound when jumping with Down held), Update keeps the weapon sprite in step with the
 * hero and runs collision whenever the weapon key frame changes, and FinishAnim ends the swing
 * when the hero animation ends or changes to one with no matching weapon animation. For the Indra
 * hero with the charge upgrade, Update also counts how long the attack action is held. On release
 * it turns that count into a 0–1 charge level, schedules a shot and flags it as charged so the
 * following Fire keeps that level. The charge level then scales damage, detonation size, the
 * charge projectile and the shader glow in DrawCharacter until FinishAnim clears it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

/***
 * THMeleeWeapon
 * Melee weapon class
 * 
 * 
 **/
namespace WelveRex
{
    [THFactory(typeof(THMeleeWeapon))]
    class THMeleeWeapon : THWeapon
    {
        /// <summary>
        /// Multiplies the base damage while the ground pound is in the air or landing; with a base
        /// of 10 the result is (int)13.3 = 13.
        /// </summary>
        private const float GROUND_POUND_DAMAGE_MULTIPLIER = 1.33f;
        /// <summary>
        /// Damage multiplier at full charge; GetDamage blends from 1 to this by mChargeLerp.
        /// </summary>
        internal const float CHARGE_DAMAGE_MULTIPLIER = 2f;
        /// <summary>
        /// Explosion scale at full charge, blended from 1 by mChargeLerp in GetDetonationScale.
        /// </summary>
        internal const float CHARGE_DETONATION_SCALE = 1.5f;
        /// <summary>
        /// Held frames at which charging begins: the charge sound starts here and releasing at or
        /// past this count fires a charged attack.
        /// </summary>
        internal const float STROBE_BEGIN = 30f;
        /// <summary>
        /// Held frames at which the charge-ready sound plays; releasing here or later gives
        /// mChargeLerp of 1 because (60 - 30) / 30 = 1.
        /// </summary>
        internal const float STROBE_END = 60f;
        internal const float STROBE_RATE_MIN = 0.0025f;
        internal const float STROBE_RATE_MAX = 0.5f;

        //data
        internal THSprite mSprite;
        /// <summary>
        /// Hero that last fired or updated this weapon; FinishAnim and the delegates use it, so it
        /// must be set before a swing can finish.
        /// </summary>
        private THHero mHero;
        /// <summary>
        /// Hero animation name the weapon animation was built from; Update compares it each frame
        /// to spot a switch of the hero's animation during a swing.
        /// </summary>
        private string mBaseAnimationName;
        /// <summary>
        /// Set once a tile is wounded or destroyed in the current swing; with mTilesRepelled it
        /// stops the plain-tile ray test for the rest of that swing.
        /// </summary>
        private bool mTilesDamaged;
        /// <summary>
        /// Set once the plain-tile ray test has hit, so the push back and repel effect happen once
        /// per swing; Fire clears both flags.
        /// </summary>
        private bool mTilesRepelled;
        /// <summary>
        /// mIsAnimating as of the previous Update; a difference from the current value forces a
        /// collision check on the first frame of a swing.
        /// </summary>
        private bool mWasAnimating;
        /// <summary>
        /// True only when the weapon data names a ground pound animation; gates the ground pound
        /// branch in Fire.
        /// </summary>
        private bool mHasGroundPound;
        /// <summary>
        /// True from the start of a ground pound until DoGroundPound lands it; while set, the swing
        /// is not ended by the hero sprite finishing or by an ACTION_END frame.
        /// </summary>
        private bool mIsGroundPounding;
        /// <summary>
        /// True from landing until FinishAnim; keeps the ground pound damage bonus during the
        /// landing animation.
        /// </summary>
        private bool mGroundPoundExploding;
        private THSoundEffect mGroundPoundSound;
        /// <summary>
        /// Frames the attack action has been held, counted in Update; non-zero blocks other items
        /// from firing.
        /// </summary>
        private float mChargeFrames;
        /// <summary>
        /// Charge level from 0 to 1 for the current swing, derived from mChargeFrames on release
        /// and cleared by FinishAnim.
        /// </summary>
        private float mChargeLerp;
        /// <summary>
        /// Set on a charged release so the following Fire keeps mChargeLerp instead of zeroing it;
        /// Fire clears it again.
        /// </summary>
        private bool mNextAttackIsCharged;
        /// <summary>
        /// Set on a charged release when the save has the charge projectile upgrade; consumed by
        /// the first FIRE frame of the swing.
        /// </summary>
        private bool mFireChargeProjectile;
        /// <summary>
        /// Frames elapsed in the current swing; drives the pulse of the charge shader in
        /// DrawCharacter.
        /// </summary>
        private float mFrameCount;
        /// <summary>
        /// Secondary weapons built in Init from names in the weapon data; each is updated alongside
        /// this weapon and fired on FIRE frames.
        /// </summary>
        private THWeapon mFullHealthProjectileWeapon;
        private THWeapon mChargeProjectileWeapon;
        private THSoundEffect mChargeReadySound;
        private THSoundEffect mChargeSound;
        private THSoundEffect mChargeReleaseSound;

        /// <summary>
        /// Registers Create under each of these five weapon names so the weapon factory builds a
        /// THMeleeWeapon for any of them.
        /// </summary>
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("Iceaxe", new THWeaponCreationDelegate(Create));
            THWeaponFactory.AddDelegate("BronzeAxe", new THWeaponCreationDelegate(Create));
            THWeaponFactory.AddDelegate("CopperDagger", new THWeaponCreationDelegate(Create));
            THWeaponFactory.AddDelegate("Doubleaxe", new THWeaponCreationDelegate(Create));
            THWeaponFactory.AddDelegate("SickleSword", new THWeaponCreationDelegate(Create));
        }

        public static THWeapon Create(ContentManager content,
                THWeaponData weaponData,
                THSpriteData spriteData,
                Texture2D texture)
        {
            return new THMeleeWeapon(content, weaponData, spriteData, texture);
        } //end Create()

        /// <summary>
        /// Horizontal push on the wielder from hitting a plain tile; zeroed at the start of each
        /// Update and reported only while animating.
        /// </summary>
        private Vector2 mWielderPushBack = Vector2.Zero;

        /// <summary>
        /// The weapon sprite starts hidden and paused and is only shown when Fire or DoGroundPound
        /// finds an animation matching the hero's.
        /// </summary>
        public THMeleeWeapon(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture) { 
            mSprite = new THSprite(mSpriteData, mSpriteTexture);
            mSprite.SetVisible(false);
            mSprite.SetPaused(true);
            if (!string.IsNullOrEmpty(weaponData.mCharacterGroundPoundAnimation))
            {
                mHasGroundPound = true;
                // Only weapons that can ground pound create the ground pound sound, so
                // mGroundPoundSound is null otherwise and DoGroundPound relies on mHasGroundPound
                // having been set.
                mGroundPoundSound = DalviLin.mGame.mAudio.CreateSoundEffect("GroundPound", 2);
            }
        } //end constructor

        /// <summary>
        /// Resolves the secondary projectile weapons by name through the gameplay weapon factory,
        /// so it must run before Update or Fire use them; names left empty leave those weapons
        /// null.
        /// </summary>
        internal override void Init()
        {
            base.Init();
            if (!string.IsNullOrEmpty(mWeaponData.mFullHealthProjectile))
            {
                mFullHealthProjectileWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponData.mFullHealthProjectile);
            }
            if (!string.IsNullOrEmpty(mWeaponData.mChargeProjectile))
            {
                mChargeProjectileWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponData.mChargeProjectile);
            }
            mChargeSound = DalviLin.mGame.mAudio.CreateSoundEffect("WeaponCharge", 1);
            // The charge sound is looped and paused so Update can start it with Play and Resume
            // once the hold passes STROBE_BEGIN and Stop it on release.
            mChargeSound.SetLooped(true);
            mChargeSound.Pause();
            mChargeReadySound = DalviLin.mGame.mAudio.CreateSoundEffect("ZipTurboReady", 1);
            mChargeReleaseSound = DalviLin.mGame.mAudio.CreateSoundEffect("ChargeRelease", 1);
        }

        /// <summary>
        /// Ground pound takes priority over charge: a charged ground pound gets only the 1.33
        /// bonus. With mChargeLerp 0.5 and base 10, Lerp(1, 2, 0.5) = 1.5 gives 15; the cast
        /// truncates toward zero.
        /// </summary>
        internal override int GetDamage()
        {
            if (mIsGroundPounding || mGroundPoundExploding)
            {
                return (int)(base.GetDamage() * GROUND_POUND_DAMAGE_MULTIPLIER);
            }
            if (mChargeLerp > 0)
            {
                return (int)(base.GetDamage() * MathHelper.Lerp(1f, CHARGE_DAMAGE_MULTIPLIER, mChargeLerp));
            }
            return base.GetDamage();
        }

        /// <summary>
        /// Reports the push set by the plain-tile hit only during a swing, so a stale value is
        /// never reported after the swing ends.
        /// </summary>
        public override Vector2 GetWielderPushBack()
        {
                if (mIsAnimating)
                    return mWielderPushBack;

            return Vector2.Zero;
        }

        public override bool RequiresUpdate()
        {
            return base.RequiresUpdate();
        }

        /// <summary>
        /// Unregisters itself before finishing so the hero sprite does not call back into this
        /// weapon when a later animation ends.
        /// </summary>
        public void OnCharacterSpriteFinished(THBaseSprite sprite, string animationName)
        {
            sprite.SetOnFinishDelegate(null);
            FinishAnim();
        } //end OnCharacterSpriteFinished()

        /// <summary>
        /// Unregisters itself and restores normal time stretch without ending the swing, unlike
        /// OnCharacterSpriteFinished.
        /// </summary>
        public void OnGroundPoundAnimFinished(THBaseSprite sprite, string animationName)
        {
            sprite.SetOnFinishDelegate(null);
            mHero.mSprite.SetTimeStretch(1);
        }

        /// <summary>
        /// Ends a swing: hides the weapon sprite, restores the hero's time stretch, tells the hero
        /// state the attack animation is done and clears the ground pound landing flag, charge
        /// level and swing frame count.
        /// </summary>
        private void FinishAnim()
        {
            mSprite.SetVisible(false);
            mIsAnimating = false;
            mHero.mSprite.SetTimeStretch(1);
            mHero.GetCurrentState().OnAttackAnimFinished();
            mGroundPoundExploding = false;
            mChargeLerp = 0;
            mFrameCount = 0;
        }

        /// <summary>
        /// Other items may fire only when the base allows it and the action is not being held for a
        /// charge.
        /// </summary>
        internal override bool CanLetOtherItemsFire()
        {
            return base.CanLetOtherItemsFire() && mChargeFrames == 0;
        }

        /// <summary>
        /// Unequipping drops any swing, ground pound and charge in progress and zeroes the charge
        /// display on Indra.
        /// </summary>
        public override void Unequip()
        {
            base.Unequip();
            mIsAnimating = false;
            mSprite.SetVisible(false);
            mIsGroundPounding = false;
            // The charge sound is created in Init, so this guards against unequipping before Init
            // has run.
            if (mChargeSound != null)
                mChargeSound.Stop();
            mChargeFrames = 0;
            DalviLin.GetGameplay().GetIndra().SetWeaponChargeFrames(0);
        }

        /// <summary>
        /// Interrupt stops the swing without calling FinishAnim, so the hero state is not told the
        /// attack finished. mHero is null until the first Fire or Update, hence the guard.
        /// </summary>
        internal override void Interrupt()
        {
            base.Interrupt();
            if (mHero != null)
                mHero.mSprite.SetTimeStretch(1);
            mSprite.SetVisible(false);
            mIsAnimating = false;
            mIsFiring = false;
            DalviLin.GetGameplay().GetIndra().SetWeaponChargeFrames(0);
        }

        /// <summary>
        /// Refines an impact point against the hit character by casting the melee ray into it. When
        /// the ray finds the character, the point is start + direction * intersection distance,
        /// e.g. start (10, 0), direction (1, 0) and distance 4 give (14, 0); otherwise the given
        /// position is returned unchanged.
        /// </summary>
        internal Vector2 ComputeImpactPosition(THAllegiance wielderAllegiance, THCharacter hitCharacter,
                Vector2 impactPos, ref THRay impactRay)
        {
            THCollisionResults collisionResults = new THCollisionResults();
            // Seeds the deepest-intersection search with the largest float before the character
            // fills in its result.
            collisionResults.SetDeepestIntersectionPoint(float.MaxValue);
            if (hitCharacter.ComputeDeepestRayEnemyCollision(wielderAllegiance, ref impactRay, ref collisionResults))
            {
                impactPos = impactRay.mStartPoint + impactRay.mDirection * collisionResults.mIntersectionPoint;
            }
            return impactPos;
        }

        /// <summary>
        /// At mChargeLerp 0.5 the scale is Lerp(1, 1.5, 0.5) = 1.25 times the base scale; uncharged
        /// swings keep the base scale.
        /// </summary>
        public override Vector2 GetDetonationScale()
        {
            float scale = MathHelper.Lerp(1f, CHARGE_DETONATION_SCALE, mChargeLerp);
            return base.GetDetonationScale() * scale;
        }

        /// <summary>
        /// Two paths: if the melee bounds overlap tiles carrying this weapon's damage types, each
        /// overlapped tile is skewered and gets a hit or repel effect; otherwise, once per swing,
        /// the head-to-tail ray is tested against solid tiles to produce a repel effect and a push
        /// back. Returns the OR of all results.
        /// </summary>
        internal THDamageResult ComputeMeleeTileCollisionAndDamage(THCharacter wielder,
                THCollidable bounds, ref THRay impactRay)
        {
            THDamageResult damageResult = THDamageResult.NONE;

            // A disabled hit box on the current frame means no tile contact at all this frame.
            if ((bounds.mCollisionFlags & THSpriteCollisionFlags.DISABLED) != 0)
                return damageResult;

            THTileMapGroup currentTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            THCollisionTile[] collisionTiles = currentTileMapGroup.GetCollisionTiles();

            //apply bounds to skewered tiles
            THWeapon.mHitTileList.Clear();
            if (THRectanglePhysics.ComputeStaticCollidableToFlaggedTileCollision(currentTileMapGroup, bounds,
                    mDamageTypes, THWeapon.mHitTileList))
            {
                for (int i = 0; i < THWeapon.mHitTileList.Count; i++)
                {
                    int tileIndex = THWeapon.mHitTileList[i];
                    // Tiles that handle damage as NPCs are skipped here; they are hit through the
                    // character path instead.
                    if (!currentTileMapGroup.GetHandlesDamageAsNPC(tileIndex))
                    {
                        THDamageResult dmgResult = SkewerTile(tileIndex);
                        Vector2 impactPos;
                        RectangleF r = currentTileMapGroup.GetBounds(tileIndex);
                        Vector2 normal;
                        // The impact point is where the melee ray enters the tile, so effects
                        // appear on the blade's path; when the ray misses the tile the effect is
                        // placed at its centre.
                        float? intersection = THRectanglePhysics.ComputeRayIntersection(ref impactRay, r,
                            collisionTiles[tileIndex], currentTileMapGroup, tileIndex, false, out normal);
                        if (intersection != null)
                        {
                            impactPos = impactRay.mStartPoint + impactRay.mDirection * intersection.Value;
                        }
                        else
                        {
                            //fallback to tile center
                            impactPos = r.Center;
                        }
                        // Wounded or destroyed tiles get the damage impact effect and mark the
                        // swing so the plain-tile test below is skipped on later frames.
                        if ((dmgResult & THDamageResult.WOUNDED_OR_DIED) != 0)
                        {
                            mTilesDamaged = true;
                            THSpriteExplosion spriteExplosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                                GetDamageImpactName(), impactPos, this, wielder);
                            if (spriteExplosion != null)
                                spriteExplosion.SetOverallScale(GetDetonationScale());
                        }
                        else if ((dmgResult & THDamageResult.REPELLED) != 0)
                        {
                            THSpriteExplosion spriteExplosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                                GetRepelImpactName(), impactPos, this, wielder);
                            if (spriteExplosion != null)
                                spriteExplosion.SetOverallScale(GetDetonationScale());
                        }
                        damageResult |= dmgResult;
                    }
                }
            }
            else if (!mTilesDamaged && !mTilesRepelled)
            {
                //ray intersection test
                THCollisionResults collisionResults = new THCollisionResults();
                collisionResults.SetDeepestIntersectionPoint(float.MaxValue);
                if (THRectanglePhysics.ComputeDeepestRayIntersection(ref impactRay, currentTileMapGroup,
                        false, true, false,
                        mDamageTypes, ref collisionResults, false, true))
                {
                    if (!currentTileMapGroup.GetHandlesDamageAsNPC(collisionResults.mTileIndex))
                    {
                        mTilesRepelled = true;
                        damageResult |= THDamageResult.HIT_PLAIN_TILE;
                        // Pushes the wielder 2 units away from the hit, e.g. a hit at x 90 with
                        // the wielder at x 100 gives (2, 0), moving the wielder right.
                        if (collisionResults.mCollisionPos.X < wielder.GetPosition().X)
                            mWielderPushBack = new Vector2(2, 0);
                        else
                            mWielderPushBack = new Vector2(-2, 0);
                        THSpriteExplosion spriteExplosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                            GetRepelImpactName(), collisionResults.mCollisionPos, this, wielder);
                        if (spriteExplosion != null)
                            spriteExplosion.SetOverallScale(GetDetonationScale());
                    }
                }
            }

            return damageResult;
        } //end ComputeMeleeTileCollisionAndDamage()

        /// <summary>
        /// Collects overlaps between the melee bounds and every live NPC other than the wielder
        /// into the shared scratch list. It then damages or repels each one, and for hostile or
        /// neutral wielders also damages overlapping live heroes. Returns the OR of all results.
        /// </summary>
        internal THDamageResult ComputeMeleeCharacterCollisionAndDamage(THCharacter wielder,
                THAllegiance wielderAllegiance,
                THCollidable bounds, ref THRay impactRay)
        {
            THDamageResult damageResult = THDamageResult.NONE;

            if ((bounds.mCollisionFlags & THSpriteCollisionFlags.DISABLED) != 0)
                return damageResult;

            // The scratch list is a static shared by all weapons, so it is emptied before
            // collecting and again before returning.
            THWeapon.mCollisionResultsScratch.Clear();

            //check for character collisions
            List<DalviLinObject> npcs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
            for (int i = 0; i < npcs.Count; i++)
            {
                THNPC npc = npcs[i] as THNPC;
                if (npc != null && npc != wielder && !npc.IsDyingOrDead())
                {
                    npc.ComputeAOECharacterCollision(wielderAllegiance, bounds, THWeapon.mCollisionResultsScratch);
                }
            }

            //damage or repel the hit characters
            for (int i = 0; i < THWeapon.mCollisionResultsScratch.Count; i++)
            {
                THCollisionResults collision = THWeapon.mCollisionResultsScratch[i];

                // The repel branch starts from HIT_PLAIN_TILE, so a repelled character reports
                // both HIT_PLAIN_TILE and REPELLED; the damage branch overwrites it with the
                // skewer result.
                THDamageResult dmgResult = THDamageResult.HIT_PLAIN_TILE;
                Vector2 impactPos = collision.mCollisionPos;

                if (CanDamageCharacter(collision.mTargetFlags, collision.mCharacter))
                {
                    //apply bounds to characters
                    impactPos = ComputeImpactPosition(wielderAllegiance, collision.mCharacter,
                            impactPos, ref impactRay);
                    dmgResult = SkewerCharacter(wielder, ref collision);
                    // A zero result means the skewer had no effect, so no impact effect is played.
                    if (dmgResult != 0)
                        PlayImpact(impactPos, dmgResult, wielder, collision.mCharacter);
                }
                else
                {
                    dmgResult |= THDamageResult.REPELLED;
                    // Repel feedback is throttled: after one repel, mRepelFrames is set to the
                    // damage period and no more sounds or effects play until it drops to zero,
                    // though REPELLED is still reported each frame.
                    if (mRepelFrames <= 0)
                    {
                        impactPos = ComputeImpactPosition(wielderAllegiance, collision.mCharacter,
                                impactPos, ref impactRay);
                        // Weapons with hack damage play the glitch repel sound with a random value
                        // in [-1, 1), from NextDouble() * 2 - 1; other weapons play the
                        // character's invulnerable sound if it has one.
                        if (mWeaponData.mHackDamage > 0f)
                            DalviLin.mGame.mAudio.mGlitchRepelSound.Play(collision.mCharacter.GetPosition(),
                                (float)(DalviLin.mGame.GetDateTimeRandom().NextDouble()) * 2 - 1);
                        else if (collision.mCharacter.GetInvulnerableSound() != null)
                            collision.mCharacter.GetInvulnerableSound().Play(collision.mCharacter.GetPosition());
                        PlayImpact(impactPos, dmgResult, wielder,
                                collision.mCharacter);
                        mRepelFrames = mWeaponData.mDamagePeriod;
                    }
                }

                damageResult |= dmgResult;
            } //end char loop

            //check PVP if this weapon is FOE or NEUTRAL
            if (wielderAllegiance == THAllegiance.FOE || wielderAllegiance == THAllegiance.NEUTRAL)
            {
                List<THHero> heroes = DalviLin.GetGameplay().GetCurrentRoom().GetHeroes();
                for (int heroIndex = 0; heroIndex < heroes.Count; heroIndex++)
                {
                    THHero hitHero = heroes[heroIndex];
                    if (hitHero != wielder && !hitHero.IsDyingOrDead() && bounds.ComputeAOECollision(hitHero.GetWorldHurtBounds(),
                        THWeapon.mCollisionResultsScratch, hitHero))
                    {
                        // The hero's collision is taken as the last entry of the scratch list,
                        // after any NPC collisions collected earlier in this call.
                        THCollisionResults heroCollision = THWeapon.mCollisionResultsScratch[THWeapon.mCollisionResultsScratch.Count - 1];
                        THCollisionDirs hitDir = THCollisionDirs.None;
                        // The hit direction comes from where the bounds centre sits relative to
                        // the hero: a centre left of and above the hero gives Left | Top.
                        if (bounds.mCenter.X < hitHero.GetPosition().X)
                        {
                            hitDir |= THCollisionDirs.Left;
                        }
                        else
                        {
                            hitDir |= THCollisionDirs.Right;
                        }
                        if (bounds.mCenter.Y < hitHero.GetPosition().Y)
                        {
                            hitDir |= THCollisionDirs.Top;
                        }
                        else
                        {
                            hitDir |= THCollisionDirs.Bottom;
                        }
                        damageResult |= hitHero.TakeDamage(this, wielder, ref heroCollision,
                            hitDir);
                    }
                }
            }

            THWeapon.mCollisionResultsScratch.Clear();

            return damageResult;
        } //end ComputeMeleeCharacterCollisionAndDamage()

        /// <summary>
        /// Starts a swing. It resets the per-swing tile flags, skewer list and frame count, keeps
        /// or clears the charge level depending on mNextAttackIsCharged, and either begins a ground
        /// pound or plays the hero's attack animation. It then shows the weapon sprite if it has an
        /// animation matching the hero's current one.
        /// </summary>
        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            mTilesDamaged = false;
            mTilesRepelled = false;
            mSkewerList.Clear();

            mFrameCount = 0;

            base.Fire(character, muzzleName, allegiance, angle);

            // The cast requires the wielder to be a hero.
            mHero = (THHero)character;

            // Only a shot scheduled by a charged release keeps its charge level; any other Fire
            // starts uncharged.
            if (!mNextAttackIsCharged)
            {
                mChargeLerp = 0;
                mChargeFrames = 0;
            }
            else
            {
                mChargeReleaseSound.Play(character.GetSprite().GetAttachmentPoint("Weapon"));
            }
            mNextAttackIsCharged = false;

            // A ground pound needs all of: ground pound animation data, the hero in its jump
            // state, Down held and the save's ground pound unlock. If already ground pounding,
            // nothing new is played.
            if (mHasGroundPound)
            {
                THHeroStates heroState = mHero.GetStateType();
                if (heroState == THHeroStates.JUMP)
                {
                    if (mHero.GetInput().ActionDown(THInputActions.Down) &&
                            mHero.GetSaveData().GetHasGroundPound())
                    {
                        // The JUMP state type is taken to mean the current state object is a
                        // THHeroJumpState.
                        THHeroJumpState jumpState = (THHeroJumpState)mHero.GetCurrentState();
                        if (jumpState.GetSubState() != THJumpSubState.GROUNDPOUND)
                        {
                            jumpState.BeginGroundPound(this);
                            mIsGroundPounding = true;

                            float stretch = mWeaponData.mCharacterAnimTimeStretch;
                            // Each level of effective melee speed lowers the time stretch by
                            // MELEE_SPEED_PERCENT_PER_LEVEL from the weapon's own value.
                            stretch -= DalviLin.mGame.GetCurrentSave().GetEffectiveMeleeSpeed() * MELEE_SPEED_PERCENT_PER_LEVEL;
                            mHero.mSprite.SetTimeStretch(stretch);

                            mHero.mSprite.PlayAnimation(mWeaponData.mCharacterGroundPoundAnimation,
                                true);
                        }
                    }
                    else
                    {
                        //play usual animation
                        PlayCharAnims(mHero, new THSpriteDelegate(OnCharacterSpriteFinished));
                    }
                }
                else
                {
                    //play usual animation
                    PlayCharAnims(mHero, new THSpriteDelegate(OnCharacterSpriteFinished));
                }
            }
            else
            {
                //play usual animation
                PlayCharAnims(mHero, new THSpriteDelegate(OnCharacterSpriteFinished));
            }

            THAimingSprite sprite = (THAimingSprite)character.GetSprite();
            // The weapon animation name is the hero's current animation name with the weapon's
            // animation suffix appended; if the weapon sprite has no such animation it stays
            // hidden while the swing still runs.
            mBaseAnimationName = sprite.GetCurrentAnimation().GetName();
            string animName = mBaseAnimationName + mWeaponData.mAnimation;
            if (mSprite.HasAnimation(animName))
            {
                mSprite.SetVisible(true);
                mSprite.SetPosition(character.GetPosition());
                mSprite.PlayAnimation(animName, true);
            }

            mIsFiring = true;
            mIsAnimating = true;
            // Clearing mWasAnimating makes the first Update of the swing run a collision check
            // even if the key frame has not changed.
            mWasAnimating = false;
        } //end Fire()

        /// <summary>
        /// Lands a ground pound: ends the airborne phase, plays the landing animation on the hero
        /// at normal speed with OnCharacterSpriteFinished to end the swing, and restarts the weapon
        /// as firing with the damage bonus kept by mGroundPoundExploding. The sound and damage wave
        /// come from the weapon's ImpactPos attachment when a landing animation exists, otherwise
        /// from the hero's position.
        /// </summary>
        internal void DoGroundPound()
        {
            mIsGroundPounding = false;
            mGroundPoundExploding = true;
            // mIsFiring is briefly cleared and then set again below once the landing animation is
            // in place.
            mIsFiring = false;
            THAimingSprite sprite = (THAimingSprite)mHero.GetSprite();
            sprite.SetTimeStretch(1);
            sprite.PlayAnimation("GroundPoundLand", true);
            sprite.SetOnFinishDelegate(new THSpriteDelegate(OnCharacterSpriteFinished));

            Vector2 smokePos = mHero.GetPosition();
            string animName = "GroundPoundLand" + mWeaponData.mAnimation;
            if (mSprite.HasAnimation(animName))
            {
                mSprite.SetVisible(true);
                mSprite.SetPosition(mHero.GetPosition());
                mSprite.PlayAnimation(animName, true);
                smokePos = mSprite.GetAttachmentPoint("ImpactPos");
            }

            mIsFiring = true;
            mIsAnimating = true;
            mWasAnimating = false;
            mGroundPoundSound.Play(smokePos);

            DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GroundPoundDamagewave",
                smokePos, this, mHero, mHero.GetAllegiance());
        } //end DoGroundPound()

        /// <summary>
        /// Runs every frame. It handles Indra's charge input, updates the secondary weapons, keeps
        /// the weapon sprite in step with the hero's animation, fires projectiles on FIRE frames,
        /// and runs tile and character collision whenever the weapon key frame changes. Returns
        /// whether the weapon is still firing.
        /// </summary>
        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition,
               Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            THIndra indra = null;
            mHero = (THHero)character;
            if (mHero.GetHeroType() == THHeroType.Indra)
            {
                indra = (THIndra)mHero;
            }

            mWielderPushBack = Vector2.Zero;

            // Previous hold count, used to detect crossing STROBE_BEGIN and STROBE_END this frame.
            float lastFrameCount = mChargeFrames;

            if (mChargeProjectileWeapon != null)
            {
                mChargeProjectileWeapon.Update(elapsedFrames, canFire, character,
                    position, smoothedPosition, velocity, angle, smoothedAngle, flip);
            }

            // indra is null for other hero types, so the charge handling below runs only for the
            // Indra hero type.
            if (indra != null && indra.GetPaused() && !DalviLin.GetGameplay().GetIsInAnyRoomTransition())
            {
                mChargeFrames = 0;
                mChargeLerp = 0;
            }

            if (indra != null && indra.GetSaveData().GetHasMeleeCharge())
            {
                // Releasing after at least STROBE_BEGIN frames of holding fires a charged attack.
                // Example: released at 45 frames gives (45 - 30) / 30 = 0.5; at 90 frames it gives
                // 2, clamped to 1.
                if (mChargeFrames >= STROBE_BEGIN && indra.GetInput().ActionReleased(mAction) &&
                    indra.CanFire(this))
                {
                    mChargeLerp = (mChargeFrames - STROBE_BEGIN) / STROBE_BEGIN;
                    mChargeLerp = MathHelper.Clamp(mChargeLerp, 0f, 1f);
                    mNextAttackIsCharged = true;

                    // The shot is only scheduled here; the later Fire sees mNextAttackIsCharged
                    // and keeps mChargeLerp.
                    indra.ScheduleFireWeapon(this);

                    mChargeFrames = 0;
                    indra.SetWeaponChargeFrames(0);

                    //if we're charged enough, set it up for next time
                    mFireChargeProjectile = indra.GetSaveData().GetHasMeleeChargeProjectile();

                    mChargeSound.Stop();

                    // Returning here skips the rest of this frame's work, including the animation
                    // and collision steps below.
                    return mIsFiring;
                }

                // Holding the action adds this frame's elapsed frames; any frame without it resets
                // the count, so a release before STROBE_BEGIN gives a normal attack.
                if (indra.GetInput().ActionDown(mAction))
                {
                    mChargeFrames += elapsedFrames;
                    indra.SetWeaponChargeFrames(mChargeFrames);
                }
                else
                {
                    mChargeFrames = 0;
                    indra.SetWeaponChargeFrames(0);
                }

                if (mChargeFrames >= STROBE_BEGIN)
                {
                    // The looped charge sound starts on the frame the count first reaches
                    // STROBE_BEGIN and afterwards only follows the character's position.
                    if (lastFrameCount < STROBE_BEGIN)
                    {
                        mChargeSound.Play(character.GetPosition());
                        mChargeSound.Resume();
                    }
                    else
                    {
                        mChargeSound.SetPosition(character.GetPosition());
                    }

                    if (lastFrameCount < STROBE_END && mChargeFrames >= STROBE_END)
                        mChargeReadySound.Play();
                }
                else if (mChargeFrames == 0 && lastFrameCount >= STROBE_BEGIN)
                {
                    mChargeSound.Stop();
                }
            }

            if (mFullHealthProjectileWeapon != null)
            {
                mFullHealthProjectileWeapon.Update(elapsedFrames, canFire, character,
                    position, smoothedPosition, velocity, angle, smoothedAngle, flip);
            }

            if (mIsAnimating)
            {
                mFrameCount += elapsedFrames;

                THAimingSprite sprite = (THAimingSprite)character.GetSprite();
                // If the hero's animation changed mid-swing, the weapon switches to the matching
                // animation; if there is none, the swing ends at once.
                string baseAnimationName = sprite.GetCurrentAnimation().GetName();
                if (mBaseAnimationName != baseAnimationName)
                {
                    mBaseAnimationName = baseAnimationName;
                    string animName = mBaseAnimationName + mWeaponData.mAnimation;
                    if (mSprite.HasAnimation(animName))
                    {
                        mSprite.PlayAnimation(animName, false);
                    }
                    else
                    {
                        mIsFiring = false;
                        FinishAnim();
                    }
                }
                else if (sprite.IsFinished() && !mIsGroundPounding)
                {
                    mIsFiring = false;
                    FinishAnim();
                }

                // Checked again because the branches above may have just called FinishAnim.
                if (mIsAnimating)
                {
                    THFrameData frame = sprite.GetCurrentFrame();
                    int frameIndex = sprite.GetKeyFrameIndex();
                    float keyFrames = sprite.GetFrameCount();
                    // The weapon sprite copies the hero's key frame, frame count, position, angle
                    // and flip so its hit boxes line up with the hero pose.
                    mSprite.SetFrameIndex(frameIndex);
                    mSprite.SetFrameCount(keyFrames);
                    mSprite.SetPosition(character.GetPosition());
                    mSprite.SetAngle(sprite.GetAngle());
                    mSprite.SetFlip(sprite.GetFlip());
                    mSprite.Update(elapsedFrames);

                    // FIRE frames act only on the update where the key frame index changes, so
                    // each FIRE frame triggers once.
                    if (frameIndex != sprite.GetPreviousFrameIndex() &&
                            (frame.mFrameFlags & THFrameFlags.FIRE) != 0)
                    {
                        if (mFullHealthProjectileWeapon != null)
                        {
                            // The full-health projectile fires only for Indra with the upgrade and
                            // no damage taken. When a full-health weapon exists, the charge
                            // projectile is never fired.
                            if (character.GetDamageAmount() == 0 && indra != null && indra.GetSaveData().GetHasFullHealthProjectile())
                            {
                                mFullHealthProjectileWeapon.Fire(character, "Weapon", character.GetAllegiance(), angle);
                            }
                        }
                        else if (mChargeProjectileWeapon != null)
                        {
                            if (mFireChargeProjectile)
                            {
                                mChargeProjectileWeapon.Fire(character, "Weapon", character.GetAllegiance(), angle);
                                THProjectile chargeProjectile = mChargeProjectileWeapon.GetLastProjectile();
                                if (chargeProjectile != null)
                                {
                                    // The charge projectile is scaled by charge level, e.g.
                                    // mChargeLerp 0.5 gives Lerp(0.5, 1, 0.5) = 0.75.
                                    float projectileScale = MathHelper.Lerp(0.5f, 1f, mChargeLerp);
                                    chargeProjectile.GetSprite().SetScale(new Vector2(projectileScale, projectileScale));
                                }

                                mFireChargeProjectile = false;
                            }
                        }

                        if (mChargeLerp > 0)
                        {
                            Vector2 weaponPos = sprite.GetAttachmentPoint("Weapon");
                            string impactName = "BronzeAxeChargeFlash";
                            if (string.IsNullOrEmpty(impactName))
                                impactName = GetImpactName();
                            THSpriteExplosion spriteExplosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                                impactName, weaponPos, this, character);
                            if (spriteExplosion != null)
                            {
                                spriteExplosion.GetSprite().SetAngle(angle);
                                // The weapon's pulse colour is divided by 255 before being used as
                                // the flash tint.
                                spriteExplosion.SetTint(mWeaponData.mPulseColor / 255);
                            }
                        }
                    }
                    // An ACTION_END frame stops damage for the rest of the animation and restores
                    // the hero's time stretch, except while ground pounding.
                    if ((frame.mFrameFlags & THFrameFlags.ACTION_END) != 0 && !mIsGroundPounding)
                    {
                        mIsFiring = false;
                        character.mSprite.SetTimeStretch(1);
                    }
                } //end mIsAnimating (might've just changed)

                // Collision runs only while firing, so frames after ACTION_END play out without
                // dealing damage.
                if (mIsFiring)
                {
                    THCollidable meleeBounds = mSprite.GetWorldHitBounds();

                    if ((meleeBounds.mCollisionFlags & THSpriteCollisionFlags.DISABLED) == 0)
                    {
                        // Collision is checked on the first frame of a swing and whenever the
                        // weapon key frame changes, not every update, so a hit box held over
                        // several updates is tested once.
                        if (mWasAnimating != mIsAnimating ||
                                mSprite.GetKeyFrameIndex() != mSprite.GetPreviousFrameIndex())
                        {
                            //repel any gishrus that are returning
                            if (indra != null)
                            {
                                foreach (THGishru gishru in indra.GetGishrus())
                                {
                                    THProjectile gishruProjectile = gishru.GetLastProjectile();
                                    if (gishruProjectile != null)
                                    {
                                        THGishruProjectile gishru2 = (THGishruProjectile)gishruProjectile;
                                        if (gishru2.GetState() == THGishruState.RETURNING &&
                                                !gishru2.IsTurbo())
                                        {
                                            Vector2 gishruImpactPos = Vector2.Zero;
                                            if (meleeBounds.ComputeIntersection(gishru2.GetSprite().GetWorldHitBounds(),
                                                    ref gishruImpactPos))
                                            {
                                                gishru2.Fire(indra, indra.GetAllegiance(), gishruProjectile.GetPosition(),
                                                        angle);
                                                THSpriteExplosion spriteExplosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                                                    GetRepelImpactName(), gishruProjectile.GetPosition() + gishruImpactPos,
                                                    this, indra);
                                                if (spriteExplosion == null)
                                                    break;
                                                spriteExplosion.SetOverallScale(GetDetonationScale());
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            Vector2 meleeHead = mSprite.GetAttachmentPoint("MeleeHead");
                            Vector2 meleeTail = mSprite.GetAttachmentPoint("MeleeTail");
                            // The ray from the MeleeTail to the MeleeHead attachment point places
                            // impact effects along the blade.
                            THRay ray = new THRay(meleeTail, meleeHead);

                            //damage tiles
                            ComputeMeleeTileCollisionAndDamage(character, meleeBounds, ref ray);

                            //damage characters
                            ComputeMeleeCharacterCollisionAndDamage(character, character.GetAllegiance(),
                                meleeBounds, ref ray);
                        }
                        // The shared scratch list is cleared even on frames where no collision
                        // check ran.
                        THWeapon.mCollisionResultsScratch.Clear();
                    }
                }
            } //end if (mIsAnimating)

            // Recorded after collision so the next update can tell whether a swing has just
            // started.
            mWasAnimating = mIsAnimating;

            return mIsFiring;
        } //end Update()

        /// <summary>
        /// Draws the weapon sprite in its own immediate sprite batch with the game's sprite effect,
        /// switching to the charge technique when the swing is charged.
        /// </summary>
        public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
        {
            if (mSprite != null && mIsAnimating)
            {
                Effect effect = DalviLin.mGame.GetSpriteEffect();
                if (mChargeLerp == 0)
                {
                    effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                }
                else
                {
                    effect.CurrentTechnique = effect.Techniques["WeaponChargeTechnique"];
                    // (cos(pi + frames) * 0.5) + 0.5 pulses between 0 and 1, starting at 0 when
                    // mFrameCount is 0, with a period of about 6.28 frames. Scaling by mChargeLerp
                    // makes a half charge peak at 0.5.
                    float value = (float)(Math.Cos(MathHelper.Pi + mFrameCount) * 0.5f) + 0.5f;
                    THGraphics.SetEffectParameter(effect, "WeaponCharge", value * mChargeLerp);
                }

                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None,
                    RasterizerState.CullNone, effect);
                mSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
        } //end DrawCharacter()
    } //end class THMeleeWeapon
} //end namespace WelveRex
