/*
 * Drives a held hacking beam. While the weapon's action is held, Update ramps a particle vortex
 * around the hero. After a fixed build-up, a cone of particles flows toward a chosen hackable NPC,
 * which is outlined; once the cone passes half strength, the NPC is shown in the hacking HUD and
 * skewered through the base weapon's skewer list. FindTargetObject picks the best-aligned NPC in
 * range, FindNextTargetObject cycles targets on the item-select action, and SetTarget is where the
 * outline is switched. Releasing calls EndAnimsAndSwarm, which drops the target and silences the
 * looped buzz while the cone drains over later frames. OnHackingSuccess resets the ramps, pushes a
 * THHackingState and blocks retargeting until a fresh build-up completes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THHackingRay))]
    internal class THHackingRay : THWeapon
    {
        /// <summary>
        /// Set from the character passed to each Update and cast to THHero, so the wielder is
        /// assumed to be a hero.
        /// </summary>
        private THHero mHero = null;

        /// <summary>
        /// Placed at the target's hurt-bounds center in Update; DrawFG draws it only while a target
        /// exists and cone strength exceeds 0.5.
        /// </summary>
        public THSprite mTipSprite = null;

        /// <summary>
        /// Per-frame gains. At 0.05 the vortex goes from 0 to full in 20 frames of holding. At
        /// 0.025 the cone needs 40 frames after build-up to reach full, and 20 to pass the 0.5
        /// hacking threshold.
        /// </summary>
        private const float VORTEX_ACCELERATION = 0.05f;
        private const float CONE_ACCELERATION = 0.025f;
        private const float CONE_DECELERATION = 0.025f;

        private const float LIGHTNING_DECELERATION = 1.0f;
        private const float LIGHTNING_SCROLL_RATE = 2.0f;

        /// <summary>
        /// Default ring radii. The outer one also offsets the beam origin from the hero center, and
        /// minus 4 it sets the cone's starting radius.
        /// </summary>
        private const float VORTEX_RADIUS_OUTSIDE = 24.0f;
        private const float VORTEX_RADIUS_INSIDE = 16.0f;

        /// <summary>
        /// Smaller ring used when the weapon data is named ArmMushhusDrone.
        /// </summary>
        private const float VORTEX_RADIUS_OUTSIDE_DRONE = 16.0f;
        private const float VORTEX_RADIUS_INSIDE_DRONE = 10f;

        /// <summary>
        /// Frames of continuous holding before the cone starts growing. While the action is not
        /// held, build-up drains by one per frame.
        /// </summary>
        private const float BUILDUP_FRAMES = 45.0f;

        /// <summary>
        /// Spawner data names looked up in CreateSpawners; the constructor may first append Drone
        /// to each.
        /// </summary>
        private string mVortexSpawnerName = "HackingRayVortex";
        private string mConeSpawnerName = "HackingRayCone";
        private string mSparksSpawnerName = "HackingRayConeRandomSparks";

        private float mVortexRadiusOutside = VORTEX_RADIUS_OUTSIDE;
        private float mVortexRadiusInside = VORTEX_RADIUS_INSIDE;

        /// <summary>
        /// Both are clamped to 0..1 in every Update. mVortexLerp drives vortex emission and buzz
        /// volume. mAttractLerp drives cone and spark emission and gates hacking at 0.5.
        /// </summary>
        private float mVortexLerp = 0;
        private float mAttractLerp = 0;

        private THSoundEffect mInsectBuzzSound = null;
        private THParticleSpawner mVortexSpawner = null;
        private THCircularVortexParticlePlugin mVortexPlugin = null;
        private THParticleSpawner mConeSpawner = null;
        private THParticleSpawner mConeSparkSpawner = null;
        private THConeAttractorParticlePlugin mConePlugin = null;
        private THMoveToPointParticlePlugin mMoveToPointPlugin = null;
        private bool mSoundPlaying = false;

        /// <summary>
        /// The current outlined target. Change it only through SetTarget, so the previous NPC's
        /// outline is switched off.
        /// </summary>
        private THNPC mTargetObject = null;
        /// <summary>
        /// The point the cone and sparks are pulled toward. It is the target's hurt-bounds center,
        /// or the beam's full-range end when no NPC is targeted.
        /// </summary>
        private Vector2 mTargetPos = Vector2.Zero;
        private float mBuildUpFrames = 0;
        /// <summary>
        /// Set after a successful hack. While it is true, Update skips all targeting and hacking
        /// until build-up reaches BUILDUP_FRAMES again.
        /// </summary>
        private bool mMaintainPreviousTargetUntilBuildup = false;

        /// <summary>
        /// Registers nothing here; THHackingTool registers the ArmMushhus and ArmMushhusDrone names
        /// with the weapon factory.
        /// </summary>
        public static new void AddToFactory()
        {
        }

        public static new THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THHackingRay(content, weaponData, spriteData, texture);
        }

        public THHackingRay(
            ContentManager content, 
            THWeaponData weaponData, 
            THSpriteData spriteData, 
            Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            // The looped buzz starts paused. Update resumes it only once the vortex has some
            // strength.
            mInsectBuzzSound = DalviLin.mGame.mAudio.mInsectBuzzSound2;
            mInsectBuzzSound.SetLooped(true);
            mInsectBuzzSound.Pause();

            // The drone variant swaps in the Drone spawner data and a 16/10 ring instead of 24/16.
            // This must come before CreateSpawners, which reads both.
            if (weaponData.mName == "ArmMushhusDrone")
            {
                mVortexSpawnerName += "Drone";
                mConeSpawnerName += "Drone";
                mSparksSpawnerName += "Drone";

                mVortexRadiusOutside = VORTEX_RADIUS_OUTSIDE_DRONE;
                mVortexRadiusInside = VORTEX_RADIUS_INSIDE_DRONE;
            }

            CreateSpawners(content);

            mTipSprite = new THSprite(mSpriteData, mSpriteTexture);
            mTipSprite.PlayAnimation("LightningGunTip", true);
        }

        public virtual void CreateSpawners(ContentManager content)
        {
            // Allocates three spawners from the particle manager: a vortex ring around the hero, a
            // cone narrowing from the ring toward mTargetPos, and sparks emitted from live cone
            // particles.
            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            mVortexSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData(mVortexSpawnerName), DalviLin.mGame.GetSpriteEffect());
            THParticleBuffer vortexBuffer = mVortexSpawner.GetBuffer();

            // One random-values plugin instance is attached as a post-spawn step to both the
            // vortex buffer and the cone buffer.
            THRandomValuesParticlePlugin randomValues = new THRandomValuesParticlePlugin();
            vortexBuffer.AddPostSpawnPlugin(randomValues);

            mVortexPlugin = new THCircularVortexParticlePlugin(
                240.0f,
                0.5f,
                1.0f,
                VORTEX_RADIUS_OUTSIDE);
            // Replaces the default outer radius passed to the constructor with the possibly
            // drone-sized ring.
            mVortexPlugin.SetRadiusOutside(mVortexRadiusOutside);
            mVortexPlugin.SetRadiusInside(mVortexRadiusInside);
            vortexBuffer.AddPreUpdatePlugin(mVortexPlugin);
    

            mConeSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData(mConeSpawnerName), DalviLin.mGame.GetSpriteEffect());
            THParticleBuffer coneBuffer = mConeSpawner.GetBuffer();
            coneBuffer.AddPostSpawnPlugin(randomValues);

            mConePlugin = new THConeAttractorParticlePlugin(
                240.0f,
                0.5f,
                1.0f,
                VORTEX_RADIUS_OUTSIDE);
            // The cone begins 4 inside the outer ring (20 by default, 12 for the drone) and
            // narrows to an outer 6 and inner 2 at the attract point. It runs both on spawn and
            // before each update.
            mConePlugin.SetRadiusBeginOutside(mVortexRadiusOutside - 4);
            mConePlugin.SetRadiusBeginInside(mVortexRadiusInside);
            mConePlugin.SetRadiusEndOutside(6);
            mConePlugin.SetRadiusEndInside(2);
            coneBuffer.AddPostSpawnPlugin(mConePlugin);
            coneBuffer.AddPreUpdatePlugin(mConePlugin);


            mConeSparkSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData(mSparksSpawnerName), DalviLin.mGame.GetSpriteEffect());
            THParticleBuffer coneSparkBuffer = mConeSparkSpawner.GetBuffer();

            // Sparks are spawned from particles of the cone buffer. Each takes a quarter of its
            // parent's velocity, aligned to that velocity, and is then pulled each update toward
            // the point Update sets.
            THSpawnFromParentParticlePlugin spawnFromParent = new THSpawnFromParentParticlePlugin(coneBuffer);
            spawnFromParent.SetVelocityInherit(0.25f);
            spawnFromParent.SetVelocityAligned(true);

            coneSparkBuffer.AddPostSpawnPlugin(spawnFromParent);

            mMoveToPointPlugin = new THMoveToPointParticlePlugin(3.0f);
            coneSparkBuffer.AddPreUpdatePlugin(mMoveToPointPlugin);
        }

        public override void Shutdown()
        {
            base.Shutdown();
        }

        public override bool RequiresUpdate()
        {
            // Only equipped instances ask to be updated.
            return mEquipped;
        }

        public override void Unequip()
        {
            base.Unequip();

            // Resets vortex strength. Cone strength and build-up are not reset here.
            mIsAnimating = false;
            mVortexLerp = 0;
        }

        internal override void Interrupt()
        {
            base.Interrupt();
        }

        internal override bool CanChangeFacing()
        {
            return true;
        }

        internal override bool CanChangeState()
        {
            return true;
        }

        public override bool CanUnequip()
        {
            // Unequipping is refused while the action was held on the last Update.
            return !mIsFiring;
        }

        internal override THHeroStates ExcludedHeroStates()
        {
            return THHeroStates.NONE;
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // Only marks firing. Update recomputes mIsFiring from input every frame, so this lasts
            // until the next Update.
            mIsFiring = true;
        }

        private void EndAnimsAndSwarm()
        {
            // Clears the target through SetTarget so its outline goes off, and stops vortex
            // emission and the buzz. Cone and spark emission are left alone and fade as
            // mAttractLerp drains in Update.
            DalviLin.GetGameplay().GetHUD().GetHackingRayUI().Hide();

            mIsFiring = false;
            mVortexLerp = 0;

            SetTarget(null);

            mVortexSpawner.SetEmissionScale(0);

            if (mSoundPlaying)
            {
                mInsectBuzzSound.SetVolume(0);
                mInsectBuzzSound.Pause();
                mSoundPlaying = false;
            }
        }

        internal override void OnHackingSuccess(THNPC npc)
        {
            base.OnHackingSuccess(npc);

            // All three ramps are zeroed, so the next hold has to rebuild the full 45-frame
            // build-up. During that build-up the maintain flag set below blocks retargeting and
            // hacking.
            mVortexLerp = 0;
            mAttractLerp = 0;
            mBuildUpFrames = 0;
            EndAnimsAndSwarm();

            mMaintainPreviousTargetUntilBuildup = true;

            DalviLin.mGame.mAudio.mHackSuccessSound.Play();

            // Hands the hacked NPC and this weapon to a new UI state.
            THHackingState state = new THHackingState(npc, this);
            DalviLin.mGame.AddUIState(state);
        }

        /// <summary>
        /// Scans the room's NPCs for one that is alive, hackable and has no glitch cooldown, with
        /// its hurt-bounds center inside range, preferring the largest dot product with the firing
        /// direction. Range shrinks to each accepted candidate's distance, so a later NPC replaces
        /// the pick only if it is both nearer and better aligned. With range 100, A at distance 80
        /// and dot 0.5 is taken, B at 60 and dot 0.9 replaces it, and C at 70 with dot 1.0 is
        /// rejected.
        /// </summary>
        private bool FindTargetObject(
            Vector2 firingPosition, 
            Vector2 firingDirection, 
            out THNPC targetObject)
        {
            bool foundObject = false;

            float range = GetLength();

            targetObject = null;

            float dotClosest = float.MinValue;

            List<DalviLinObject> objectList = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();

            foreach(DalviLinObject gameObj in objectList)
            {
                THNPC n = gameObj as THNPC;
                if (n != null && !n.IsDyingOrDead() && n.IsHackable() && n.GetGlitchCooldown() <= 0.0f)
                {
                    THCollidable bounds = gameObj.GetWorldHurtBounds();
                    Vector2 offset = bounds.mCenter - firingPosition;

                    float lightDist = offset.Length();

                    // The offset is normalized after its length is taken, so the dot product is
                    // the cosine of the angle to the aim.
                    offset.Normalize();

                    if (lightDist < range)
                    {
                        float dot = Vector2.Dot(offset, firingDirection);
                        if (dot > dotClosest)
                        {
                            dotClosest = dot;
                            range = lightDist;
                            targetObject = n;
                            foundObject = true;
                        }
                    }
                }
            }

            return foundObject;
        }

        /// <summary>
        /// Cycles to the next valid NPC in room-list order, ignoring aim direction. It starts after
        /// the current target's index and walks Count entries with wraparound: with four NPCs and
        /// the target at index 2, it tries 3, 0, 1 and then 2 itself. The first NPC that is alive,
        /// hackable, cooled down and in range wins. If none qualifies, targetObject stays the
        /// current target and false is returned.
        /// </summary>
        private bool FindNextTargetObject(
            THNPC currentTargetObject,
            Vector2 firingPosition,
            Vector2 firingDirection,
            out THNPC targetObject)
        {
            bool foundObject = false;

            float range = GetLength();

            targetObject = currentTargetObject;

            List<DalviLinObject> objects = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
            int currentTargetIndex = -1;
            // If the target appears more than once, the last matching index is kept.
            for (int i = 0; i < objects.Count; ++i)
            {
                if (objects[i] == currentTargetObject)
                {
                    currentTargetIndex = i;
                }
            }

            // If the current target is no longer in the list, fall back to an aimed search.
            if (currentTargetIndex == -1)
            {
                return FindTargetObject(firingPosition, firingDirection, out targetObject);
            }

            int iter = (currentTargetIndex + 1) % objects.Count;

            for (int i = 0; i < objects.Count; ++i)
            {
                THNPC n = objects[iter] as THNPC;
                if (n != null && !n.IsDyingOrDead() && n.IsHackable() && n.GetGlitchCooldown() <= 0.0f)
                {
                    Vector2 dest = n.GetWorldHurtBounds().mCenter;
                    Vector2 offset = dest - firingPosition;

                    if (offset.Length() < range)
                    {
                        targetObject = n;
                        foundObject = true;
                        break;
                    }
                }
                iter = (iter + 1) % objects.Count;
            }

            return foundObject;
        }

        private void SetTarget(THNPC target)
        {
            // Moves the outline from the old target to the new one. A null target only clears it.
            if (mTargetObject != null)
            {
                mTargetObject.EnableOutline(false);
            }

            mTargetObject = target;

            if (target != null)
            {
                target.EnableOutline(true);
            }
        }

        public override bool Update(
            float elapsedFrames,
            bool canFire,
            THCharacter character,
            Vector2 position,
            Vector2 smoothedPosition,
            Vector2 velocity,
            float angle, 
            float smoothedAngle,
            SpriteEffects flip)
        {
            // Returns whether the action is held this frame. Hacking starts only after 45 frames
            // of build-up plus 20 frames of cone growth, which is 65 frames of continuous holding.
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            mHero = (THHero)character;

            bool wasFiring = mIsFiring;

            mHero.mInput.ActionReleased(GetAction());

            // Firing is recomputed each frame, so canFire being false forces it off even while the
            // action is held.
            mIsFiring = false;
            if (canFire)
            {
                mIsFiring = mHero.mInput.ActionDown(GetAction());
            }

            if (mIsFiring)
            {
                // The vortex ramps at once. The cone starts growing only once build-up is capped
                // at 45 frames, which also lifts the post-hack block.
                mVortexLerp += elapsedFrames * VORTEX_ACCELERATION;
                mBuildUpFrames += elapsedFrames;

                if (mBuildUpFrames >= BUILDUP_FRAMES)
                {
                    mBuildUpFrames = BUILDUP_FRAMES;
                    mAttractLerp += elapsedFrames * CONE_ACCELERATION;

                    mMaintainPreviousTargetUntilBuildup = false;
                }
            }
            else
            {
                DalviLin.GetGameplay().GetHUD().GetHackingRayUI().Hide();  

                // On release the cone drains at the rate it grew, and build-up drains one per
                // frame. A short release keeps most of the charge: letting go for 10 frames at 45
                // resumes at 35.
                mAttractLerp -= elapsedFrames * CONE_ACCELERATION;
                if (wasFiring)
                {
                    EndAnimsAndSwarm();
                }

                mBuildUpFrames -= elapsedFrames;
                if (mBuildUpFrames <= 0)
                {
                    mBuildUpFrames = 0;
                }
            }

            mVortexLerp = Microsoft.Xna.Framework.MathHelper.Clamp(mVortexLerp, 0.0f, 1.0f);
            mAttractLerp = Microsoft.Xna.Framework.MathHelper.Clamp(mAttractLerp, 0.0f, 1.0f);

            // Idle exit. Cone and sparks are shut off and false is returned only when vortex
            // strength, build-up, input and live vortex particles are all zero.
            if (mVortexLerp == 0 && mBuildUpFrames == 0 && !mIsFiring && mVortexSpawner.GetBuffer().GetAliveCount() == 0)
            {
                mConeSpawner.SetEmissionScale(0);
                mConeSparkSpawner.SetEmissionScale(0);
                return false;
            }

            THCollidable collibrate = mHero.GetWorldHurtBounds();

            // Skipped right after a successful hack; particle positioning below still runs.
            if (!mMaintainPreviousTargetUntilBuildup)
            {

                float vortexRadius = mVortexRadiusOutside;
                Vector2 directionalInput = Vector2.Zero;
                float directionalLength = 0;
                mHero.GetInput().GetCombinedDirectionalAmount(out directionalInput, out directionalLength);

                float directionalAngle = THUtil.GetAngleFromVector(directionalInput);
                // Aim blends the facing direction with stick input by stick magnitude. Magnitude 0
                // keeps the facing direction, 1 uses the stick, and 0.5 lands halfway before
                // normalizing.
                Vector2 heroandInputVector = THUtil.GetVectorFromAngle(smoothedAngle);
                heroandInputVector = Vector2.Lerp(heroandInputVector, directionalInput, directionalLength);
                heroandInputVector.Normalize();

                float firingAngle = THUtil.GetAngleFromVector(heroandInputVector);

                // The beam origin sits on the outer vortex ring in the aim direction, so range is
                // measured from there rather than from the hero center.
                Vector2 firingPosition = collibrate.mCenter + heroandInputVector * vortexRadius;

                float coneBeginEndRange = GetLength();

                THCollidable targetBounds = new THCollidable();

                // A held target is dropped when it is dying or dead, stops being hackable, or its
                // center moves beyond range. Glitch cooldown is checked only when a new target is
                // picked.
                if (mTargetObject != null)
                {
                    if (mTargetObject.IsDyingOrDead() || !mTargetObject.IsHackable())
                    {
                        SetTarget(null);
                    }
                    else
                    {
                        targetBounds = mTargetObject.GetWorldHurtBounds();

                        Vector2 dest = targetBounds.mCenter;
                        Vector2 offset = dest - firingPosition;

                        if (offset.Length() > coneBeginEndRange)
                        {
                            SetTarget(null);
                        }
                    }
                }

                

                // New targets are sought only while holding. mTargetPos first points at the beam's
                // full-range end, so the cone has a destination even when no NPC is found.
                if (mTargetObject == null && mIsFiring)
                {
                    mTargetPos = firingPosition + heroandInputVector * coneBeginEndRange;

                    THNPC newTarget;
                    if (FindTargetObject(firingPosition, heroandInputVector, out newTarget))
                    {
                        SetTarget(newTarget);
                    }
                }

               
                if (mTargetObject != null)
                {
                    // Pressing item select cycles to the next NPC in range without regard to aim.
                    if (mHero.GetInput().ActionDepressed(THInputActions.ItemSelect))
                    {
                        THNPC newTarget;
                        if (FindNextTargetObject(mTargetObject, firingPosition, heroandInputVector, out newTarget))
                        {
                            SetTarget(newTarget);
                        }
                    }

                    

                    targetBounds = mTargetObject.GetWorldHurtBounds();

                    mTargetPos = targetBounds.mCenter;
                    

                    mTipSprite.SetPosition(mTargetPos);
                    mTipSprite.Update(elapsedFrames);

                    // Hacking begins once the cone passes half strength.
                    if (mAttractLerp > 0.5f)
                    {
                        THNPC target = mTargetObject;
                        if (target != null)
                        {
                            DalviLin.GetGameplay().GetHUD().GetHackingRayUI().SetNPC(target);
                            DalviLin.GetGameplay().GetHUD().GetHackingRayUI().Show();

                            THCollisionResults results = new THCollisionResults();
                            // Damageable targets go through the skewer list. Otherwise a repel
                            // sound plays when mRepelFrames is at or below zero, and only if the
                            // weapon deals hack damage; mRepelFrames is then set back to the
                            // damage period.
                            if (CanDamageCharacter(targetBounds.GetCollisionFlags(), target))
                            {
                                mSkewerList.SkewerCharacter(this, target, character, ref results, THCollisionDirs.None);
                            }
                            else
                            {
                                if (mRepelFrames <= 0)
                                {
                                    mRepelFrames = mWeaponData.mDamagePeriod;

                                    if (mWeaponData.mHackDamage > 0)
                                    {
                                        // Random pitch between 0.5 and 1.5.
                                        float pitch = Microsoft.Xna.Framework.MathHelper.Lerp(0.5f, 1.5f, DalviLin.mGame.GetDateTimeRandom().NextFloat());
                                        DalviLin.mGame.mAudio.mGlitchRepelSound.Play(targetBounds.mCenter, pitch);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With no target, the hacking HUD is hidden even during build-up.
                    DalviLin.GetGameplay().GetHUD().GetHackingRayUI().Hide();   
                }
            }

            if (mVortexLerp > 0)
            {
                // Starts the looped buzz once at zero volume, then sets its volume linearly from
                // vortex strength.
                if (!mSoundPlaying)
                {
                    mInsectBuzzSound.SetVolume(0.0f);
                    mInsectBuzzSound.Play();
                    mInsectBuzzSound.Resume();
                    mSoundPlaying = true;
                }

                float volume = Microsoft.Xna.Framework.MathHelper.Lerp(0, 1, mVortexLerp);
                mInsectBuzzSound.SetVolume(volume);
            }

            // Spawners take half the hero velocity and follow the hero's hurt-bounds center.
            // Emission scales with vortex and cone strength.
            velocity *= 0.5f;
            mVortexPlugin.SetSpawnPosition(collibrate.mCenter);
            mVortexSpawner.SetPosition(collibrate.mCenter);
            mVortexSpawner.SetVelocity(velocity);
            mVortexSpawner.SetRotation(0);
            mVortexSpawner.SetEmissionScale(mVortexLerp);

            mConePlugin.SetSpawnPosition(collibrate.mCenter);
            mConePlugin.SetAttractPosition(mTargetPos);
            mConeSpawner.SetPosition(collibrate.mCenter);
            mConeSpawner.SetVelocity(velocity);
            mConeSpawner.SetRotation(0);
            mConeSpawner.SetEmissionScale(mAttractLerp);

            mMoveToPointPlugin.SetAttractPoint(mTargetPos);
            mConeSparkSpawner.SetPosition(collibrate.mCenter);
            mConeSparkSpawner.SetVelocity(velocity);
            mConeSparkSpawner.SetRotation(0);
            // Sparks spawn from cone particles, so they emit only once the cone buffer has more
            // than 50 live particles.
            if (mConeSpawner.GetBuffer().GetAliveCount() > 50)
            {
                mConeSparkSpawner.SetEmissionScale(mAttractLerp);
            }
            else
            {
                mConeSparkSpawner.SetEmissionScale(0);
            }

            return mIsFiring;
        }

        public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
        {
        }

        public override void DrawFG(SpriteBatch spriteBatch, THCamera camera)
        {
            // Mirrors the target and 0.5 threshold Update uses to start hacking. The tip sprite is
            // drawn with additive blending.
            if (mTargetObject != null && mAttractLerp > 0.5f)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred,
                            BlendState.Additive,
                            SamplerState.PointClamp,
                            DepthStencilState.None,
                            RasterizerState.CullNone,
                            DalviLin.mGame.GetSpriteEffect());
                mTipSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
        }
    }
}
