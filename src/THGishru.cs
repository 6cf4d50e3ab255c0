/*
 * Implements a thrown, returning weapon. Fire only starts the hero's attack animation; Update
 * launches a THGishruProjectile when that animation reaches a frame flagged FIRE, and draws the
 * weapon sprite on the hero's hand until then. CanFire refuses a new throw while mLastProjectile
 * is set, and the projectile's Die calls back into OnCatch, which clears it. The projectile
 * reaches back into this class for the turbo sound and particle spawner, and GetDamage reads its
 * turbo flag. When a laser texture is configured, pressing Item1 while the projectile is in flight
 * runs a short lightning bolt from it through an expand, idle and contract cycle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    [THFactory(typeof(THGishru))]
    class THGishru : THWeapon
    {
        /// <summary>
        /// Phases of a lightning burst: Update moves OFF to EXPAND on input, then EXPAND to IDLE to
        /// CONTRACT and back to OFF.
        /// </summary>
        private enum THGishruLightningState
        {
            OFF,
            EXPAND,
            IDLE,
            CONTRACT
        }

        THHero mHero;
        THSprite mSprite;
        /// <summary>
        /// True while the held weapon sprite should follow the hero's "Weapon" attachment and be
        /// drawn; cleared once the FIRE frame is reached or the animation ends.
        /// </summary>
        bool mAttachSprite;
        THSoundEffect mTurboSound;

        THParticleSpawner mSpawner;

        /// <summary>
        /// Created only when a laser texture is configured; the lightning code in Update runs only
        /// when this is non-null.
        /// </summary>
        THLightningBolt[] mLightningBolts;
        THSoundEffect mLightningSound;
        float mLightningWidth;
        /// <summary>
        /// Frame counter for the current lightning phase: counts up during EXPAND, is set to 5 on
        /// entering CONTRACT and counts down to zero there.
        /// </summary>
        float mLightningFrames;
        float mLightningDegrees;
        /// <summary>
        /// Growth factor of the bolt from 0 to 1; UpdateLightning scales the bolt length from 0.01
        /// up to full length by it.
        /// </summary>
        float mLightningLerp;
        /// <summary>
        /// Enemy the bolt tracks; while set, the bolt's direction and length are recomputed each
        /// update to reach its current position.
        /// </summary>
        THNPC mLightningTargetEnemy;
        Vector2 mLightningTargetDir;
        THGishruLightningState mLightningState;

        const float LIGHTNING_DEGREES_PER_FRAME = 22.5f;
        const float LIGHTNING_START_SCROLL_RATE = 1;
        const float LIGHTNING_END_SCROLL_RATE = 1;
        /// <summary>
        /// Search radius for lightning targets; without a target the bolt is drawn at 80% of this,
        /// 51.2 units.
        /// </summary>
        const float LIGHTNING_LENGTH = 64;
        const float LIGHTNING_WIDTH = 13;
        const float LIGHTNING_EXPAND_FRAMES = 5;
        const float LIGHTNING_IDLE_FRAMES = 0;
        const float LIGHTNING_CONTRACT_FRAMES = 5;

        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("Gishru", Create);
            THWeaponFactory.AddDelegate("UlGishru", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THGishru(content, weaponData, spriteData, texture);
        }

        public THGishru(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            // The held weapon sprite starts hidden and paused; Update shows it and sets its frame
            // from the hero's attachment data while the throw animation plays.
            mSprite = new THSprite(mSpriteData, mSpriteTexture);
            mSprite.PlayAnimation(GetProjectileAnimation(), true);
            mSprite.SetVisible(false);
            mSprite.SetPaused(true);

            // A single unique turbo sound per weapon, which the projectile plays, moves and fades.
            mTurboSound = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("GishruTurbo", 1);

            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            string spawnerName;
            // The "UlGishru" variant, also registered in AddToFactory, uses its own turbo particle
            // effect.
            if (weaponData.mName == "UlGishru")
            {
                spawnerName = "UlGishruTurbo";
            }
            else
            {
                spawnerName = "GishruTurbo";
            }
            mSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData(spawnerName), DalviLin.mGame.GetSpriteEffect());
            // Emission stays at zero until the projectile turns turbo on; OnCatch sets it back to
            // zero.
            mSpawner.SetEmissionScale(0);

            if (GetLaserTexture() != null)
            {
                // Width starts at zero here and is set to LIGHTNING_WIDTH each time FireLightning
                // runs.
                mLightningWidth = 0;
                Texture2D laserTexture = content.Load<Texture2D>("Art/Textures/Effects/" + GetLaserTexture());
                mLightningBolts = new THLightningBolt[1];
                for (int i = 0; i < mLightningBolts.Length; i++)
                {
                    THLightningBolt lightning = new THLightningBolt(this, content, laserTexture, mLightningWidth, mSpriteData, mSpriteTexture);
                    lightning.SetVisible(false);
                    mLightningBolts[i] = lightning;
                }

                mLightningSound = DalviLin.mGame.mAudio.CreateSoundEffect("ElectricBurst4", 2);
            }
        }

        public override THProjectile CreateProjectile()
        {
            return new THGishruProjectile(this);
        }

        public override bool RequiresUpdate()
        {
            // Needs per-frame updates only while the throw animation runs or a projectile is in
            // flight.
            return base.RequiresUpdate() && (mIsAnimating || mLastProjectile != null);
        }

        public override void Shutdown()
        {
            // Bolts exist only for variants with a laser texture.
            if (mLightningBolts != null)
            {
                for (int i = 0; i < mLightningBolts.Length; i++)
                {
                    mLightningBolts[i].Shutdown();
                }
            }

            base.Shutdown();
        }

        internal THSoundEffect GetTurboSound()
        {
            return mTurboSound;
        }

        public THParticleSpawner GetSpawner()
        {
            return mSpawner;
        }

        internal override int GetDamage()
        {
            float mult = 1;
            // The cast relies on CreateProjectile producing THGishruProjectile instances; the
            // reference is null when nothing is in flight.
            THGishruProjectile gishruProjectile = (THGishruProjectile)mLastProjectile;
            if (gishruProjectile != null && gishruProjectile.IsTurbo())
            {
                // Turbo doubles the damage before truncation to int, e.g. a base of 7 gives 14.
                mult = 2;
            }
            return (int)(base.GetDamage() * mult);
        }

        internal override float GetDamageKnockbackSpeed()
        {
            THGishruProjectile gishruProjectile = (THGishruProjectile)mLastProjectile;
            // A returning projectile still deals damage but without knockback.
            if(gishruProjectile != null && gishruProjectile.GetState() == THGishruState.RETURNING)
            {
                return 0;
            }
            return base.GetDamageKnockbackSpeed();
        }

        public void OnCharacterSpriteFinished(THBaseSprite sprite, string animationName)
        {
            // Clears the callback first so the same finish is not reported again.
            sprite.SetOnFinishDelegate(null);
            FinishAnim();
        }

        private void FinishAnim()
        {
            mIsAnimating = false;
            // Restores normal animation speed on the hero sprite and tells the hero's current
            // state the attack is done; mHero must already have been set by Fire.
            mHero.mSprite.SetTimeStretch(1);
            mHero.GetCurrentState().OnAttackAnimFinished();
        }

        public override void Unequip()
        {
            base.Unequip();
            mIsAnimating = false;
            if (mHero != null)
            {
                mHero.mSprite.SetTimeStretch(1);
            }
            // Killing the projectile runs its Die, which calls OnCatch and clears mLastProjectile,
            // so CanFire is true again afterwards.
            if(mLastProjectile != null)
            {
                mLastProjectile.Die();
            }
        }

        internal override void Interrupt()
        {
            base.Interrupt();
            
            // Hides the held sprite and stops the throw animation state; a projectile already in
            // flight is left alone.
            mSprite.SetVisible(false);
            mIsAnimating = false;
            mIsFiring = false;
        }

        /// <summary>
        /// Called from THGishruProjectile.Die; resets the throw state so CanFire returns true
        /// again, and stops the turbo sound and particles.
        /// </summary>
        internal virtual void OnCatch()
        {
            mTurboSound.FadeOut();
            mLastProjectile = null;
            mSprite.SetVisible(false);
            mIsAnimating = false;
            mIsFiring = false;
            mSpawner.SetEmissionScale(0);
        }

        public override void TryToAcquireConsumable(THConsumableItem consumable)
        {
            // Lets the flying projectile pick up items: a consumable whose collision bounds
            // overlap the projectile's hit bounds is given to the gameplay hero.
            if (mLastProjectile != null)
            {
                THCollidable gishruBounds = mLastProjectile.GetSprite().GetWorldHitBounds();
                if (consumable.GetWorldCollisionBounds().Intersects(gishruBounds))
                {
                    consumable.OnAcquire(DalviLin.GetGameplay().GetHero());
                }
            }
        }

        public override bool CanFire()
        {
            // A new throw is allowed only when no projectile is referenced; OnCatch is what clears
            // the reference.
            return mLastProjectile == null;
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // Only stores the hero and starts the attack animation; the projectile itself is
            // launched from Update at the animation frame flagged FIRE.
            mHero = (THHero)character;
            
            // The delegate ends the animation through OnCharacterSpriteFinished when the hero's
            // sprite finishes.
            THSpriteDelegate onFinishDelegate = new THSpriteDelegate(OnCharacterSpriteFinished);
            PlayCharAnims(mHero, onFinishDelegate);
            
            mAttachSprite = true;
            mIsFiring = true;
            mIsAnimating = true;
        }

        #region Lightning
        /// <summary>
        /// Starts a lightning burst at the projectile's current position: resets the phase
        /// counters, arms and shows the bolts, and picks a target.
        /// </summary>
        private void FireLightning()
        {
            mLightningSound.Play(mLastProjectile.GetPosition());
            mLightningState = THGishruLightningState.EXPAND;
            mLightningFrames = 0;
            mLightningLerp = 0;
            mLightningWidth = LIGHTNING_WIDTH;
            mLightningTargetEnemy = null;
            for (int i = 0; i < mLightningBolts.Length; i++)
            {
                mLightningBolts[i].ToggleDamage(true);
                mLightningBolts[i].SetVisible(true);
                mLightningBolts[i].SetZigZagScale(1);
                mLightningBolts[i].SetWidth(mLightningWidth);
            }
            // Checks living enemy NPCs of the hero within LIGHTNING_LENGTH of the projectile; each
            // match overwrites the previous one, so the last match in the room's order becomes the
            // target.
            foreach (DalviLinObject gObject in DalviLin.GetGameplay().GetCurrentRoom().GetNPCs())
            {
                THNPC npc = gObject as THNPC;
                if (npc != null && npc.IsEnemy(mHero.GetAllegiance()) && !npc.IsDyingOrDead())
                {
                    Vector2 toNeme = gObject.GetPosition() - mLastProjectile.GetPosition();
                    float distanceToEnem = toNeme.Length();
                    toNeme.Normalize();
                    if (distanceToEnem < LIGHTNING_LENGTH)
                    {
                        mLightningTargetEnemy = npc;
                        mLightningTargetDir = toNeme;
                        mLightningDegrees = THUtil.GetAngleFromVector(toNeme);
                    }
                }
            }
            if (mLightningTargetEnemy == null)
            {
                // With no target the bolt is aimed 80 degrees past the last stored angle, so
                // repeated misses sweep it around the projectile.
                mLightningDegrees += 80;
                mLightningTargetDir = THUtil.GetVectorFromAngle(MathHelper.ToRadians(mLightningDegrees));
            }
        }

        /// <summary>
        /// Returns to OFF and hides the bolts; Update stops calling UpdateLightning once the state
        /// is OFF.
        /// </summary>
        private void EndLightning()
        {
            mLightningTargetEnemy = null;
            mLightningFrames = 0;
            mLightningLerp = 0;
            mLightningState = THGishruLightningState.OFF;
            for (int i = 0; i < mLightningBolts.Length; i++)
            {
                mLightningBolts[i].SetVisible(false);
            }
        }

        /// <summary>
        /// Positions and updates the bolts each frame from muzzlePos, which Update passes as the
        /// projectile position.
        /// </summary>
        internal void UpdateLightning(float elapsedFrames, Vector2 muzzlePos, THCharacter character)
        {
            // The same factor blends the scroll rate between its start and end constants.
            float lerp = mLightningLerp;

            Color.Lerp(Color.LightGray, Color.White, lerp);

            Color.Lerp(Color.DarkGray, Color.White, lerp);


            float startScrollRate = LIGHTNING_START_SCROLL_RATE;
            float endScrollRate = LIGHTNING_END_SCROLL_RATE;
            float midScrollRate = MathHelper.Lerp(startScrollRate, endScrollRate, lerp);

            float lightningLength = LIGHTNING_LENGTH;
            // Keeps looking for a target on every update until an enemy comes within range, using
            // the given character's allegiance.
            if (mLightningTargetEnemy == null)
            {
                foreach (DalviLinObject gObject in DalviLin.GetGameplay().GetCurrentRoom().GetNPCs())
                {
                    THNPC npc = gObject as THNPC;
                    if (npc != null && npc.IsEnemy(character.GetAllegiance()) && !npc.IsDyingOrDead())
                    {
                        Vector2 toNeme = gObject.GetPosition() - muzzlePos;
                        float distanceToEnem = toNeme.Length();
                        toNeme.Normalize();
                        if (distanceToEnem < lightningLength)
                        {
                            mLightningTargetEnemy = npc;
                        }
                    }
                }
            }
            if (mLightningTargetEnemy != null)
            {
                // Aims straight at the tracked enemy and stretches the bolt to exactly its current
                // distance.
                mLightningTargetDir = mLightningTargetEnemy.GetPosition() - muzzlePos;
                float distanceToTarget = mLightningTargetDir.Length();
                mLightningTargetDir.Normalize();
                lightningLength = distanceToTarget;
            }
            else
            {
                // Untargeted bolts reach 0.8 of LIGHTNING_LENGTH, 51.2 units, along
                // mLightningTargetDir.
                lightningLength *= .8f;
            }

            float startLength = 0.01f;
            float midLength;
            // At factor 0, as on the first update after FireLightning, the bolt is full length;
            // otherwise it grows from 0.01, e.g. 0.4 on a 51.2-unit untargeted bolt gives about
            // 20.5 units.
            if (mLightningLerp > 0)
            {
                midLength = MathHelper.Lerp(startLength, lightningLength, mLightningLerp);
            }
            else
            {
                midLength = lightningLength;
            }

            for (int i = 0; i < mLightningBolts.Length; i++)
            {
                mLightningBolts[i].SetStartPos(muzzlePos);
                mLightningBolts[i].SetEndPos(muzzlePos + mLightningTargetDir * midLength);
                mLightningBolts[i].SetScrollRate(midScrollRate);
                mLightningBolts[i].Update(elapsedFrames, character);
            }
        }

        #endregion

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            // Base update runs first every frame.
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            if (mIsAnimating)
            {
                THSprite heroSprite = (THSprite)character.GetSprite();
                // The animation ending covers both a throw that never reached its FIRE frame and
                // the normal finish.
                if (heroSprite.IsFinished())
                {
                    mIsFiring = false;
                    mAttachSprite = false;
                    mSprite.SetVisible(false);
                    FinishAnim();
                }
                else
                {
                    THFrameData charFrameData = heroSprite.GetCurrentFrame();
                    int frameIndex = heroSprite.GetKeyFrameIndex();
                    int prevFrameIndex = heroSprite.GetPreviousFrameIndex();
                    if (mAttachSprite)
                    {
                        // Places the held sprite so its "Handle" point sits on the hero's "Weapon"
                        // attachment, copying the hero's angle and flip and the frame the
                        // attachment names.
                        THAttachmentPointData attachment = heroSprite.GetAttachment("Weapon");
                        if (attachment != null)
                        {
                            Vector2 attachmentPos = heroSprite.ComputeAttachmentOffset(attachment);
                            Vector2 spritePos = heroSprite.GetPosition() + attachmentPos;
                            mSprite.SetFrameIndex(attachment.mSpriteIndex);
                            mSprite.SetAngle(heroSprite.GetAngle());
                            mSprite.SetFlip(heroSprite.GetFlip());
                            mSprite.SetVisible(true);

                            Vector2 handleOffset = mSprite.GetAttachmentOffset("Handle");
                            mSprite.SetPosition(spritePos - handleOffset);
                            mSprite.Update(elapsedFrames);
                        }

                    }

                    // Fires only on the update where the key frame changes to one flagged FIRE, so
                    // a flagged frame lasting several updates throws once; base.Fire creates the
                    // projectile.
                    if (frameIndex != prevFrameIndex && (charFrameData.mFrameFlags & THFrameFlags.FIRE) != 0)
                    {
                        base.Fire(character, "Weapon", character.GetAllegiance(), angle);
                        mAttachSprite = false;
                        mSprite.SetVisible(false);
                    }

                    // ACTION_END can clear the firing state before the animation ends, and Update
                    // returns that state to its caller.
                    if ((charFrameData.mFrameFlags & THFrameFlags.ACTION_END) != 0)
                    {
                        mIsFiring = false;
                    }
                }
            }

            // Lightning runs only while bolts exist and a projectile is in flight; otherwise the
            // state is forced back to OFF.
            if (mLightningBolts != null && mLastProjectile != null)
            {
                switch (mLightningState)
                {
                    case THGishruLightningState.OFF:
                        // Bursts start from an Item1 press via ActionDepressed and only from OFF,
                        // so no new burst starts until the current one has ended.
                        if (mHero.GetInput().ActionDepressed(THInputActions.Item1))
                        {
                            FireLightning();
                        }
                        break;
                    case THGishruLightningState.EXPAND:
                        mLightningFrames += elapsedFrames;
                        // Growth takes 5 frames: after 2 frames the factor is 0.4, and on reaching
                        // 5 it is pinned at 1.
                        mLightningLerp = mLightningFrames / 5;
                        if (mLightningFrames >= 5)
                        {
                            mLightningFrames = 0;
                            mLightningLerp = 1;
                            mLightningState = THGishruLightningState.IDLE;
                        }
                        break;
                    case THGishruLightningState.IDLE:
                        mLightningFrames += elapsedFrames;
                        // The counter is never negative here, so IDLE lasts one update before
                        // CONTRACT starts counting down from 5.
                        if (mLightningFrames >= 0)
                        {
                            mLightningFrames = 5;
                            mLightningState = THGishruLightningState.CONTRACT;
                        }
                        break;
                    case THGishruLightningState.CONTRACT:
                        mLightningFrames -= elapsedFrames;
                        // Shrinks back the same way: 3 frames into CONTRACT the counter is 2 and
                        // the factor 0.4.
                        mLightningLerp = mLightningFrames / 5;
                        if (mLightningFrames <= 0)
                        {
                            EndLightning();
                        }
                        break;

                }

                if (mLightningState != THGishruLightningState.OFF)
                {
                    // Bolts start at the projectile, so they travel with it.
                    UpdateLightning(elapsedFrames, mLastProjectile.GetPosition(), character);
                }
            }
            else
            {
                mLightningState = THGishruLightningState.OFF;
            }

            // True until ACTION_END or the animation's end; the caller treats it as the
            // still-firing state.
            return mIsFiring;
        }

        public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
        {
            if (mSprite != null)
            {
                // Bolts are drawn only while a burst is active.
                if (mLightningState != THGishruLightningState.OFF)
                {
                    for (int i = 0; i < mLightningBolts.Length; i++)
                    {
                        mLightningBolts[i].Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
                    }
                }

                if (mAttachSprite)
                {
                    // The held sprite gets its own Begin/End batch with the sprite effect's
                    // DefaultTechnique, point sampling and no culling, so this SpriteBatch must
                    // not already be inside Begin here.
                    Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();
                    spriteEffect.CurrentTechnique = spriteEffect.Techniques["DefaultTechnique"];
                    spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, spriteEffect);

                    mSprite.Draw(spriteBatch);
                    spriteBatch.End();
                }
            }
        }
    }
}
