/*
 * Runs a sonar NPC. It patrols a path object, sweeps two opposed light cones around itself, and
 * when a cone catches an enemy it charges up and spins out damaging spark particles.
 * UpdateInternal first moves the drone by knockback, by pursuit of the last seen enemy position,
 * or by path following through collision physics. It then advances the IDLE, CHARGEUP and ATTACK
 * states, which change only the sweep angle, timers and spark emission. The resulting sweep angle
 * places the exterior sprite, lights and spawners, and a final cone check sets mTargetEnemy, which
 * the next frame's movement and state logic read.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
	[THFactory(typeof(THSonarDrone))]
	class THSonarDrone : THNPC
	{
        #region Type Declarations

        /// <summary>
        /// Three AI states. IDLE patrols and sweeps, CHARGEUP speeds the sweep up, and ATTACK emits
        /// sparks for one full turn.
        /// </summary>
        enum THSonarDroneStates
        {
            IDLE,
            CHARGEUP,
            ATTACK,
        }

        #endregion

        /// <summary>
        /// Path the drone loops through. mCurrentIndex is the vertex it last reached, and it heads
        /// for the one after.
        /// </summary>
        THMapObject mPathObject;
        int mCurrentIndex;

        /// <summary>
        /// Idle sweep speed. One full turn takes 180 frames, and each turn plays a sonar ping.
        /// </summary>
        private const float SWEEP_DEGREES_PER_FRAME = 2f;
        /// <summary>
        /// Attack spin speed. The 360-degree attack turn takes 45 frames.
        /// </summary>
        private const float ATTACK_DEGREES_PER_FRAME = 8f;
        /// <summary>
        /// SPEED is for path patrol and PURSUIT_SPEED for chasing, both in world units per frame.
        /// </summary>
        private const float SPEED = .75f;
        private const float PURSUIT_SPEED = 1.10f;
        private const float LIGHT_SCALE = 1f;
        private const float LIGHT_RADIUS_SCALE = 0.125f;
        /// <summary>
        /// Each cone's field of view in degrees. VISION_RANGE is its reach and also sizes the
        /// visual bounds.
        /// </summary>
        private const float FOV = 80f;
        private const float VISION_RANGE = 96f;
        private const float CHARGEUP_FRAMES = 60f;
        private const int NUM_SHOTS = 8;
        /// <summary>
        /// Degrees per ping cycle, compared against mPingDegrees.
        /// </summary>
        private const float ATTACK_DEGREES = 360f;

        // private state
        private THSonarDroneStates mState;

		/// <summary>
		/// The exterior sprite rotates with the sweep and carries the eye and muzzle attachment
		/// points. The interior sprite turns to face the movement direction.
		/// </summary>
		protected THSprite mExteriorSprite;
		protected THSprite mInteriorSprite;
		
        /// <summary>
        /// Pair 1 sits at EyePos0 and points along the sweep. Pair 2 sits at EyePos1 and points the
        /// opposite way. The radius sprite stays centered on the drone.
        /// </summary>
        THSprite mLightSprite1;
        THSprite mLightSprite2;
        THSprite mLightRadiusSprite;
        THSprite mLightTextureSprite1;
        THSprite mLightTextureSprite2;
        /// <summary>
        /// Sweep angle in degrees, which keeps growing unwrapped. mPingDegrees advances with it but
        /// wraps every 360 to time the ping sound.
        /// </summary>
        float mSweepDegrees;
        float mPingDegrees;
        float mChargeUpFrames;
        /// <summary>
        /// Counted down in IDLE and set from the weapon's cooldown after an attack. It starts at 0,
        /// so a first sighting charges up at once.
        /// </summary>
        float mCoolDownFrames;
        float mAttackDegrees;

        /// <summary>
        /// Unit heading for movement and the interior sprite. It keeps its last value when the
        /// drone is within one step of its target.
        /// </summary>
        Vector2 mCurrentDirection;

        private static Color LIGHT_COLOR = new Color(192, 216, 255);
        private static Color LIGHT_GLOW_COLOR = new Color(130, 178, 255);
        private const float LIGHT_INTENSITY = 1.0F;
        private const float LIGHT_GLOW_INTENSITY = 0.5f;
        private const float LIGHT_RADIUS_INTENSITY = 0.5f;
        
        /// <summary>
        /// Two spark spawners, one per muzzle. Emission stays at 0 except during ATTACK.
        /// </summary>
        List<THParticleSpawner> mSpawners;

        THWeapon mWeapon;

        /// <summary>
        /// The enemy seen in a cone during the previous update. It is cleared and recomputed near
        /// the end of every AI update.
        /// </summary>
        THCharacter mTargetEnemy;

        Vector2 mTargetPosition;

        /// <summary>
        /// Each frame with a sighting refreshes a 120-frame chase toward the last seen position.
        /// When the chase lapses, patrol resumes from the nearest path vertex.
        /// </summary>
        const float PURSUIT_FRAMES = 120.0f;
        float mPursuitFrames = 0;

        // construction/init/load
        #region Construct/Init/Load

		public static void AddToFactory()
		{
			// Registers Create under the drone's type name with the NPC factory.
			THNPCFactory.AddDelegate("THSonarDrone", Create);
		}
		
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			// The map object and both flip flags are not used.
			return new THSonarDrone(content, npcData, position);
		}
		
        public THSonarDrone(ContentManager content, THNPCData npcData, Vector2 position)
			: base(content, npcData, position, null)
		{
			mSprite.PlayAnimation("Ring", true);
			
			mExteriorSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
			mExteriorSprite.PlayAnimation("ExteriorIdle", true);

			mInteriorSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
			mInteriorSprite.PlayAnimation("InteriorIdle", true);
			
			// Both child sprites are attached with index -1 rather than at a named attachment.
			mSprite.AttachSprite(mExteriorSprite, -1);
			mSprite.AttachSprite(mInteriorSprite, -1);
			
			// Lighting Setup
			// Cone Lighting
			mLightSprite1 = new THSprite(content, "Content/Art/Sprites/Packed/Lights.xml");
			mLightSprite2 = new THSprite(mLightSprite1.GetSpriteData(), mLightSprite1.GetTexture());
			
			mLightSprite1.SetScale(new Vector2(LIGHT_SCALE, LIGHT_SCALE));
			mLightSprite2.SetScale(new Vector2(LIGHT_SCALE, LIGHT_SCALE));
			mLightSprite1.SetTint(LIGHT_COLOR * LIGHT_INTENSITY);
			mLightSprite2.SetTint(LIGHT_COLOR * LIGHT_INTENSITY);
			mLightSprite1.PlayAnimation("NPCLightCone", true);
			mLightSprite2.PlayAnimation("NPCLightCone", true);

			// Light Radius
			mLightRadiusSprite = new THSprite(mLightSprite1.GetSpriteData(), mLightSprite1.GetTexture());
			mLightRadiusSprite.SetScale(new Vector2(LIGHT_RADIUS_SCALE, LIGHT_RADIUS_SCALE));
			mLightRadiusSprite.SetTint(LIGHT_COLOR * LIGHT_RADIUS_INTENSITY);
			mLightRadiusSprite.PlayAnimation("LightRadius", true);
			
			// Texture Lighting
			mLightTextureSprite1 = new THSprite(mLightSprite1.GetSpriteData(), mLightSprite1.GetTexture());
			mLightTextureSprite2 = new THSprite(mLightSprite1.GetSpriteData(), mLightSprite1.GetTexture());
			
			mLightTextureSprite1.SetScale(new Vector2(LIGHT_SCALE, LIGHT_SCALE));
			mLightTextureSprite2.SetScale(new Vector2(LIGHT_SCALE, LIGHT_SCALE));
			mLightTextureSprite1.SetTint(LIGHT_GLOW_COLOR * LIGHT_GLOW_INTENSITY);
			mLightTextureSprite2.SetTint(LIGHT_GLOW_COLOR * LIGHT_GLOW_INTENSITY);
			mLightTextureSprite1.PlayAnimation("NPCLightTexture", true);
			mLightTextureSprite2.PlayAnimation("NPCLightTexture", true);
			
			mCurrentDirection = Vector2.UnitX;
			mVelocity = Vector2.Zero;

			// Picks the nearest path object in the current room and snaps the drone onto that
			// path's nearest vertex.
			DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(position, out mPathObject, out mCurrentIndex);

            SetPosition(mPathObject.mVertices[mCurrentIndex]);

            // Random start angle, with the ping timer starting in step with the sweep.
            mSweepDegrees = mRandom.Next(0, 360);
            mPingDegrees = mSweepDegrees;

			// Create boolets!
			mSpawners = new List<THParticleSpawner>();
			THParticleManager pm = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
	
			for(int i = 0; i < 2; ++i) 
			{
				THParticleSpawner spr = new THParticleSpawner(content, pm.GetSpawnerData("SonarDroneSparks"), DalviLin.mGame.GetSpriteEffect());
				mSpawners.Add(spr);
				spr.SetEmissionScale(0f);
            }

            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SonarDroneSparks");

            // Starts the drone in the patrolling IDLE state with emission off.
            BeginMotion();
        }

        /// <summary>
        /// Re-picks the path vertex nearest the current position, so patrol resumes wherever
        /// pursuit or an attack left the drone. It also turns spark emission off.
        /// </summary>
        internal void BeginMotion()
		{
			int index;
			float t;
			mPathObject.GetNearestVertex(mPosition, out index, out t);
			mCurrentIndex = index;
            mExteriorSprite.PlayAnimation("ExteriorIdle", true);
            mState = THSonarDroneStates.IDLE;

            for (int i = 0; i < mSpawners.Count; ++i)
            {
                mSpawners[i].SetEmissionScale(0f);
            }
        }

        /// <summary>
        /// Charge-up counts up from 0 toward CHARGEUP_FRAMES.
        /// </summary>
        internal void BeginChargeUp()
		{
			mExteriorSprite.PlayAnimation("ExteriorChargeUp", true);
            mState = THSonarDroneStates.CHARGEUP;
            mChargeUpFrames = 0;

            PlayAdditionalSound("ElectricChargeup", mPosition);
        }

        /// <summary>
        /// Turns on both spawners and restarts the attack turn counter.
        /// </summary>
        internal void BeginAttack()
		{
            mState = THSonarDroneStates.ATTACK;
            mAttackDegrees = 0.0f;

            for (int i = 0; i < mSpawners.Count; ++i)
            {
                mSpawners[i].SetEmissionScale(1.0f);
            }

            PlayAdditionalSound("ElectricBurst", mPosition);
        }

		#endregion
		
		// general interface
		#region General Interface

		public override RectangleF GetVisualBounds()
		{
            // A square with side 3 × VISION_RANGE = 288, centered on the drone. Position (500,
            // 300) gives (356, 156, 288, 288).
            float radius = VISION_RANGE * 3.0f;
            return new RectangleF(mPosition.X - (radius * 0.5f), mPosition.Y - (radius * 0.5f), radius, radius);
        }

		public override void OnRoomDeactivate()
		{
			base.OnRoomDeactivate();
		}

		public override void Shutdown()
		{
            for(int i = 0; i < mSpawners.Count; ++i) 
            {
                // Each spawner's particle buffer is shut down and its list entry cleared before
                // the base shutdown.
                mSpawners[i].GetBuffer().Shutdown();
                mSpawners[i] = null;
            }
			base.Shutdown();
		}
		
		#endregion
		
		#region Update/Draw

		/// <summary>
		/// Movement and AI run only while the drone is alive and not paused. The spawner update and
		/// damage loop at the end runs regardless, so live sparks keep moving and dealing damage.
		/// </summary>
		protected override void UpdateInternal(float elapsedFrames)
		{
            // AI
            if (mIsAlive)
                if (!mPaused)
                {
                    // Knockback replaces the whole AI for the frame, including states, lights and
                    // the enemy check.
                    if (mKnockback)
                    {
                        UpdateFlyingKnockback(elapsedFrames, false, false);
                    }
                    else
                    {
                        Vector2 toNextTarget = mCurrentDirection;

                        // mTargetEnemy holds the previous frame's sighting. Any sighting restarts
                        // the chase at the enemy's current position.
                        if (mTargetEnemy != null)
                        {
                            mTargetPosition = mTargetEnemy.GetPosition();
                            mPursuitFrames = PURSUIT_FRAMES;
                        }

                        if (mPursuitFrames > 0.0f)
                        {
                            mPursuitFrames -= elapsedFrames;
                            if (mPursuitFrames <= 0.0f)
                            {
                                mPursuitFrames = 0.0f;
                                float t;
                                // When the chase ends, the drone takes the nearest path vertex as
                                // its current index.
                                mPathObject.GetNearestVertex(mPosition, out mCurrentIndex, out t);
                            }

                            toNextTarget = mTargetPosition - mPosition;

                            float length = toNextTarget.Length();

                            // Within one pursuit step the drone stops instead of overshooting, and
                            // keeps its last heading.
                            if (length > PURSUIT_SPEED)
                            {
                                mCurrentDirection = toNextTarget / length;
                                mVelocity = mCurrentDirection * PURSUIT_SPEED;
                            }
                            else
                            {
                                mVelocity = Vector2.Zero;
                            }
                        }
                        else
                        {
                            // Heads for the vertex after mCurrentIndex, wrapping around. With 4
                            // vertices and index 3 it heads for vertex 0. On arrival the index
                            // advances, and this frame keeps the old heading.
                            int next = (mCurrentIndex + 1) % mPathObject.mVertices.Length;

                            Vector2 currentTarget = mPathObject.mVertices[mCurrentIndex];
                            toNextTarget = mPathObject.mVertices[next] - mPosition;
                            float length = toNextTarget.Length();
                            if (length <= SPEED)
                            {
                                mCurrentIndex = next;
                            }
                            else
                            {
                                mCurrentDirection = toNextTarget / length;
                            }
                            mVelocity = mCurrentDirection * SPEED;
                        }

                        THCollisionResults results;
                        bool keepGrounded = false;
                        bool ignoreGrabbableSlopes = true;

                        RectangleF b = GetLocalCollisionBounds().CreateBoundingRect();

                        // The collision result replaces both position and velocity, so walls can
                        // stop or slide the drone.
                        THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, b, mVelocity, elapsedFrames, keepGrounded, ignoreGrabbableSlopes, out results);

                        //UPDATE PHYSICS
                        mPosition = results.mNewPosition;
                        mVelocity = results.mNewVelocity;

                        float rot = THUtil.GetAngleFromVector(mCurrentDirection);
                        mInteriorSprite.SetAngle(rot);

                        switch (mState)
                        {
                            case THSonarDroneStates.IDLE:
                                {
                                    // Compute Sweeping Light
                                    if (!HasStatusHack(THHackEffectType.SEIZE)) 
                                    {
                                        mSweepDegrees += elapsedFrames * SWEEP_DEGREES_PER_FRAME;
                                        mPingDegrees += elapsedFrames * SWEEP_DEGREES_PER_FRAME;
                                    }
                                    if (mPingDegrees >= ATTACK_DEGREES)
                                    {
                                        mPingDegrees -= ATTACK_DEGREES;
                                        PlayAdditionalSound("SonarPing", mPosition);
                                    }

                                    mCoolDownFrames -= elapsedFrames;
                                    if (mCoolDownFrames <= 0.0f)
                                    {
                                        mCoolDownFrames = 0.0f;
                                        // Charge-up begins only after the cooldown has run out and
                                        // a cone saw the enemy in the previous update.
                                        if (mTargetEnemy != null)
                                        {
                                            BeginChargeUp();
                                        }
                                    }
                                    break;
                                }
                            case THSonarDroneStates.CHARGEUP:
                                {
                                    mChargeUpFrames += elapsedFrames;
                                    if (mChargeUpFrames >= CHARGEUP_FRAMES)
                                    {
                                        BeginAttack();
                                    }
                                    else if(!HasStatusHack(THHackEffectType.SEIZE))
                                    {
                                        // The sweep speed ramps linearly from 2 to 8 degrees per
                                        // frame. At 30 of 60 frames it is 5.
                                        float t = mChargeUpFrames / CHARGEUP_FRAMES;
                                        float speed = MathHelper.Lerp(SWEEP_DEGREES_PER_FRAME, ATTACK_DEGREES_PER_FRAME, t);
                                        mSweepDegrees += elapsedFrames * speed;
                                    }
                                    
                                }
                                break;
                            case THSonarDroneStates.ATTACK:
                                {
                                    mAttackDegrees += elapsedFrames * ATTACK_DEGREES_PER_FRAME;
                                    // After 45 frames the full attack turn is done. The cooldown
                                    // comes from the weapon, and BeginMotion returns the drone to
                                    // IDLE. The sweep increment below still applies in this frame.
                                    if (mAttackDegrees >= 360.0f)
                                    {
                                        mCoolDownFrames = mWeapon.GetCoolDown();
                                        BeginMotion();
                                    }
                                    if (!HasStatusHack(THHackEffectType.SEIZE))
                                    {
                                        mSweepDegrees += elapsedFrames * ATTACK_DEGREES_PER_FRAME;
                                    }
                                }
                                break;
                        }

                        // This one angle drives the exterior sprite, both light pairs and the
                        // spawner rotations.
                        float angle = MathHelper.ToRadians(mSweepDegrees);

                        mExteriorSprite.SetAngle(angle);

                        // The eye points are read after the exterior sprite is rotated, so the
                        // lights follow this frame's sweep.
                        Vector2 eye0 = mExteriorSprite.GetAttachmentPoint("EyePos0");
                        Vector2 eye1 = mExteriorSprite.GetAttachmentPoint("EyePos1");

                        mLightSprite1.SetPosition(eye0);
                        mLightSprite2.SetPosition(eye1);
                        mLightTextureSprite1.SetPosition(eye0);
                        mLightTextureSprite2.SetPosition(eye1);
                        mLightRadiusSprite.SetPosition(mPosition);

                        mLightSprite1.SetAngle(angle);
                        mLightSprite2.SetAngle(angle + MathHelper.Pi);
                        mLightTextureSprite1.SetAngle(angle);
                        mLightTextureSprite2.SetAngle(angle + MathHelper.Pi);

                        // The enemy counts as seen if either cone catches its collision bounds.
                        // Cone 1 checks from EyePos0 along the sweep, and cone 2 checks from
                        // EyePos1 half a turn away.
                        mTargetEnemy = null;
                        THCharacter enemy = GetTargetEnemy();
                        if (enemy != null && enemy.IsAlive())
                        {
                            THCollidable cc = enemy.GetWorldCollisionBounds();
                            float d;
                            if (THAIComponent.IsEnemyInRangeAndFOV(cc, eye0, angle, VISION_RANGE, MathHelper.ToRadians(FOV), out d))
                            {
                                mTargetEnemy = enemy;
                            }
                            else if (THAIComponent.IsEnemyInRangeAndFOV(cc, eye1, angle + MathHelper.Pi, VISION_RANGE, MathHelper.ToRadians(FOV), out d))
                            {
                                mTargetEnemy = enemy;
                            }
                        }

                        Vector2 muzzle0 = mExteriorSprite.GetAttachmentPoint("Muzzle0");
                        Vector2 muzzle1 = mExteriorSprite.GetAttachmentPoint("Muzzle1");
                        mSpawners[0].SetPosition(muzzle0);
                        // The two spawners fire perpendicular to the sweep, in opposite
                        // directions, from their own muzzles.
                        mSpawners[0].SetRotation(angle - MathHelper.Pi * 0.5f);
                        mSpawners[1].SetPosition(muzzle1);
                        mSpawners[1].SetRotation(angle + MathHelper.Pi * 0.5f);
                    }
                }

            if (mSpawners != null)
            {
                for (int i = 0; i < mSpawners.Count; ++i)
                {
                    mSpawners[i].Update(elapsedFrames);
                    mSpawners[i].GetBuffer().Update(elapsedFrames);
                    // Particles that are alive deal damage with the weapon's stats, using the
                    // factor 0.85 and the drone's allegiance.
                    mSpawners[i].GetBuffer().ComputeDamage(this, GetAllegiance(), mWeapon, 0.85f);
                }
            }
        
            base.UpdateInternal(elapsedFrames);
        }

		public override void DrawLighting(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
            // Adds the two light cones and the radius glow to the lighting pass.
            mLightSprite1.Draw(spriteBatch);
            mLightSprite2.Draw(spriteBatch);
            mLightRadiusSprite.Draw(spriteBatch);
        }
        public override void DrawGlow(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Draws the glow sprites, then ends the caller's sprite batch to draw the particle
            // buffers straight to the device with additive blending. It restarts the batch in
            // Immediate additive mode with the sprite effect's DefaultTechnique, replacing the
            // effect that was passed in. The caller's batch must already be begun when this runs,
            // and it is left begun.
            mLightTextureSprite1.Draw(spriteBatch);
            mLightTextureSprite2.Draw(spriteBatch);
            
            spriteBatch.End();
            effect = DalviLin.mGame.GetSpriteEffect();
            Vector2 topLeft = camera.GetTopLeft();
            GraphicsDevice device = DalviLin.mGame.GraphicsDevice;
            device.DepthStencilState = DepthStencilState.None;
            device.RasterizerState = RasterizerState.CullNone;
            device.SamplerStates[0] = SamplerState.PointClamp;
            device.BlendState = BlendState.Additive;
            for (int i = 0; i < mSpawners.Count; ++i) 
            {
                // If there are alive particles, then draw them!
                if (mSpawners[i].GetBuffer().GetAliveCount() > 0)
                {
                    mSpawners[i].GetBuffer().Draw(device, topLeft, camera.GetSize());
                }
            }

            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            BlendState blendState = BlendState.Additive;
            spriteBatch.Begin(SpriteSortMode.Immediate, blendState,
                SamplerState.PointClamp, 
                DepthStencilState.None, 
                RasterizerState.CullNone, 
                effect, 
                null);
        }
        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            // Draw WEAPONS
            base.DrawWeapons(spriteBatch, camera);
        }

		#endregion
	}

}
