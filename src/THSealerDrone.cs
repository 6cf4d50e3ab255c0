/*
 * Runs a drone NPC that crawls along tile surfaces and periodically sprays a damaging mist. The
 * constructor picks the surface it clings to from neighboring solid tiles. In MOVE, each update
 * calls UpdateWallTrace to slide it along walls, floors and ceilings and round corners, and
 * reverses it when the patrol timer runs out. Once the cooldown is over, it switches to FIRE if a
 * target is in range and in sight. FIRE turns on two particle spawners for a fixed time, then
 * returns to MOVE with a fresh cooldown, and the particle buffers are updated and damage-checked
 * every frame.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THSealerDrone))]
	class THSealerDrone : THNPC
	{
		enum THSealerDroneStates
		{
			MOVE,
			FIRE
		}
		private const float SPEED = .5f;
		private const float COOLDOWN = THConstants.FRAMES_PER_SECOND * 0.75f;
		private const float PATROL_DISTANCE = THConstants.TILE_SIZE * 15;
		private const int NUM_SPAWNERS = 2;
		private const float FIRING_RANGE = THConstants.TILE_SIZE * 8;
		private const float FIRING_DURATION = THConstants.FRAMES_PER_SECOND;

		/// <summary>
		/// Unit vector pointing out of the surface the drone clings to; (0,-1) means it is standing
		/// on a floor.
		/// </summary>
		private Vector2 mAttachedNormal = Vector2.UnitY;
		/// <summary>
		/// Counted in frames. At a SPEED of 0.5 per frame, a full count covers half of
		/// PATROL_DISTANCE, 7.5 tiles, before the drone turns back.
		/// </summary>
		private float mPatrolTicks = PATROL_DISTANCE;
		private List<THParticleSpawner> mSpawners;
		private THWeapon mWeapon;
		private THSealerDroneStates mState = THSealerDroneStates.MOVE;
		private float mCoolDown;
		private float mFiringTicks;
		private THRoom mRoom;

		public static void AddToFactory() {
			THNPCFactory.AddDelegate(typeof(THSealerDrone).Name, Create);
		}
		
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV) {
			return new THSealerDrone(content, npcData, position, mapObject);
		}	
		public THSealerDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject) : base(content, npcData, position)
		{
			mSprite.PlayAnimation("Idle", true);

			// Subtracting one from Y puts a position lying exactly on a tile boundary into the row
			// above. Solid tiles are checked left, then right, then above, with the floor as the
			// fallback. The first surface found is clung to, the position shifts half a tile or a
			// full tile toward it, and velocity is set along it.
			Vector2 tile = new Vector2((float)Math.Floor(position.X / THConstants.TILE_SIZE), (float)Math.Floor((position.Y - 1) / THConstants.TILE_SIZE));
			if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(tile.X - 1, tile.Y)))
			{
				mAttachedNormal = Vector2.UnitX;
				mVelocity.Y = SPEED;
				mPosition.X -= THConstants.TILE_SIZE/2;
			}
			else if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(tile.X + 1, tile.Y)))
			{
				mAttachedNormal = -Vector2.UnitX;
				mVelocity.Y = -SPEED;
				mPosition.X += THConstants.TILE_SIZE / 2;
			}
			else if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(tile.X, tile.Y - 1)))
			{
				mAttachedNormal = Vector2.UnitY;
				mVelocity.X = -SPEED;
				mPosition.Y -= THConstants.TILE_SIZE;
			}
			else
			{
				mAttachedNormal = -Vector2.UnitY;
				mVelocity.X = SPEED;
			}
			// A negative Direction scales velocity by its value, so -1 reverses the crawl; zero or
			// positive values leave it unchanged.
			float direction = mapObject.GetPropertyAsFloat("Direction");
			if(direction < 0)
				mVelocity *= direction;
			mSpawners = new List<THParticleSpawner>();
			THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
			for (int i = 0; i < NUM_SPAWNERS; ++i)
			{
				THParticleSpawner spawner = new THParticleSpawner(content, particleManager.GetSpawnerData("SealerDroneMist"), DalviLin.mGame.GetSpriteEffect());
				mSpawners.Add(spawner);
				spawner.SetEmissionScale(0);
			}
			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SealerDroneMist");
		}
		internal override void OnAddedToRoom(THRoom room)
		{
			mRoom = room;
			base.OnAddedToRoom(room);
		}
		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);
			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeapon.mWeaponData.mName);
		}
		/// <summary>
		/// Used on a head-on hit: the new travel direction is the old surface normal. A drone
		/// crawling right on a floor with normal (0,-1) that hits a wall facing (-1,0) therefore
		/// heads up the wall.
		/// </summary>
		public Vector2 HandlePerpendicularCollision(ref THCollisionResults results)
		{
			Vector2.Normalize(mVelocity);
			return mAttachedNormal;
		}

		public override void Die() { base.Die(); }
		public override void OnRoomDeactivate() { base.OnRoomDeactivate(); }
		public override void Shutdown()
		{
			for (int i = 0; i < mSpawners.Count; ++i)
			{
				mSpawners[i].GetBuffer().Shutdown();
				mSpawners[i] = null;
			}
			base.Shutdown();
		}
		public override RectangleF GetVisualBounds()
		{
			// Visual bounds are the whole room, falling back to the current room when
			// OnAddedToRoom has not run.
			if (mRoom != null)
				return mRoom.GetPixelBoundsF();
			return DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF();
		}
		/// <summary>
		/// Turns the drone onto the struck surface by picking one of its two tangents. If the
		/// surface faces against the current surface normal, the tangent less aligned with the
		/// incoming direction is taken; otherwise the more aligned one is.
		/// </summary>
		public Vector2 HandleAngledCollision(ref THCollisionResults results)
		{
			Vector2 normal = results.mNormal;
			Vector2 incident = Vector2.Normalize(mVelocity);
			Vector2 perp1 = new Vector2(-normal.Y, normal.X);
			Vector2 perp2 = new Vector2(normal.Y, -normal.X);
			if (Vector2.Dot(normal, mAttachedNormal) < 0)
			{
				if (Vector2.Dot(incident, perp1) > Vector2.Dot(incident, perp2))
					incident = perp2;
				else
					incident = perp1;
			}
			else if (Vector2.Dot(incident, perp1) > Vector2.Dot(incident, perp2))
				incident = perp1;
			else
				incident = perp2;
			return incident;
		}
		internal void UpdateWallTrace(float elapsedFrames)
		{
			Vector2 velocityNormalized = Vector2.Normalize(mVelocity);
			Vector2 attachedNormal = mAttachedNormal;
			bool ignorePlatforms = false;
			// Probes from one pixel out along the surface normal, so the point starts clear of the
			// surface the drone clings to.
			Vector2 checkPos = mPosition + attachedNormal * 1;
			THCollisionResults results = new THCollisionResults(checkPos, mVelocity, elapsedFrames);
			Vector2 collisionPos;
			if (THPhysics.ComputeMovingPointCollision(checkPos, mVelocity, elapsedFrames, DalviLin.GetGameplay().GetCurrentTileMapGroup(), ignorePlatforms, true, false, 0, out results))
			{
				collisionPos = results.mCollisionPos;
				if (THUtil.IsEqualFloat(Vector2.Dot(results.mNormal, velocityNormalized), -1))
					velocityNormalized = HandlePerpendicularCollision(ref results);
				else
					velocityNormalized = HandleAngledCollision(ref results);
				attachedNormal = results.mNormal;
			}
			else
			{
				collisionPos = mPosition + mVelocity * elapsedFrames;
				Vector2 wallDirection = -attachedNormal;
				Vector2 COLLISION_BUFFER = new Vector2(1, 1);
				// When nothing lies ahead, a short ray from one pixel outside to one pixel inside
				// the old surface checks whether that surface continues under the new position.
				Vector2 start = collisionPos + attachedNormal * COLLISION_BUFFER.X;
				Vector2 end = collisionPos + wallDirection * COLLISION_BUFFER.X;
				THRay ray = new THRay(start, end);
				bool ignoreHidden = false;
				THCollisionResults wallCollisionResults = new THCollisionResults(collisionPos, mVelocity, elapsedFrames);
				if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, DalviLin.GetGameplay().GetCurrentTileMapGroup(), ignoreHidden, true, false, 0, ref wallCollisionResults))
				{
					collisionPos = wallCollisionResults.mCollisionPos;
					Vector2 wallCollisionNormal = wallCollisionResults.mNormal;
					Vector2 perp1 = new Vector2(-wallCollisionNormal.Y, wallCollisionNormal.X);
					Vector2 perp2 = new Vector2(wallCollisionNormal.Y, -wallCollisionNormal.X);
					// Still on a surface: the drone snaps to it and keeps moving along whichever
					// tangent is closer to its current direction.
					if (Vector2.Dot(velocityNormalized, perp1) > Vector2.Dot(velocityNormalized, perp2))
						velocityNormalized = perp1;
					else
						velocityNormalized = perp2;
					attachedNormal = wallCollisionResults.mNormal;
				}
				else
				{
					// The surface has ended at an outer corner. The old travel direction becomes
					// the new normal and the drone turns toward the old surface, so crawling right
					// on a floor with normal (0,-1) turns into moving down with normal (1,0).
					attachedNormal = velocityNormalized;
					velocityNormalized = wallDirection;
				}
			}

			THCollidable bounds = GetLocalCollisionBounds();
			float radius = Math.Max(bounds.mExtents.X, bounds.mExtents.Y) * .5f;
			RectangleF borders = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF();
			borders.Inflate(-radius, -radius);
			if (mPosition.X < borders.X)
			{
				mPosition.X = borders.X;
				mVelocity.X = -mVelocity.X;
			}
			else if (mPosition.X >= borders.Right - 1)
			{
				mPosition.X = borders.Right - 1;
				mVelocity.X = -mVelocity.X;
			}
			if (mPosition.Y < borders.Y)
			{
				mPosition.Y = borders.Y;
				mVelocity.Y = -mVelocity.Y;
			}
			else if (mPosition.Y >= borders.Bottom - 1)
			{
				mPosition.Y = borders.Bottom - 1;
				mVelocity.Y = -mVelocity.Y;
			}
			// Speed is reset to SPEED along the chosen direction, and the position moves to the
			// collision or probe point.
			mVelocity = velocityNormalized * SPEED;
			mPosition = collisionPos;

			SpriteEffects flip = (SpriteEffects)0;
			float angle = 0;
			angle = THUtil.GetAngleFromVector(velocityNormalized);
			Vector2 localRight = new Vector2(-attachedNormal.Y, attachedNormal.X);
			// The angle follows the travel direction, plus half a turn when moving against the
			// surface's local right. With normal (0,-1), local right is (1,0), so crawling left
			// adds PI.
			if (Vector2.Dot(velocityNormalized, localRight) < 0)
				angle += (float)THConstants.PI;
			mAttachedNormal = attachedNormal;
			mSprite.SetFlip(flip);
			mSprite.SetAngle(angle);
		}
		public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
		{
			return base.TakeDamage(weapon, attacker, ref collisionResults);
		}
		internal override void UpdateWalkingKnockback(float elapsedFrames, bool ignorePlatforms = false)
		{
			// Knockback runs with platforms ignored. Once it ends, the drone resets to floor
			// orientation, crawling right at SPEED.
			base.UpdateWalkingKnockback(elapsedFrames, true);
			if (!mKnockback)
			{
				mAttachedNormal = -Vector2.UnitY;
				mVelocity.X = SPEED;
			}
		}
		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused && mDamageStunFrames <= 0)
			{
				DalviLin.GetGameplay().GetHero();
				switch (mState)
				{
					case THSealerDroneStates.MOVE:
						UpdateWallTrace(elapsedFrames);
						mPatrolTicks -= elapsedFrames;
						if (mPatrolTicks <= 0)
						{
							// UpdateWallTrace takes its direction from mVelocity, so negating the
							// velocity turns the drone around.
							mVelocity = -mVelocity;
							mPatrolTicks = PATROL_DISTANCE;
						}
						mCoolDown -= elapsedFrames;
						// The cooldown stays at zero while no target qualifies, so the target
						// check repeats every frame until one does.
						if (mCoolDown <= 0)
						{
							mCoolDown = 0;
							THCharacter target = GetTargetEnemy();
							if (target != null && target.IsAlive())
							{
								Vector2 eyePos = mSprite.GetAttachmentPoint("EyePos");
								THCollidable targetHurtBounds = target.GetWorldHurtBounds();
								if ((targetHurtBounds.mCenter - eyePos).Length() <= FIRING_RANGE)
								{
									// Firing needs a living target whose hurt-bounds center is
									// within FIRING_RANGE of the eye, plus a clear line of sight.
									// The spawners are then placed and angled at sprite attachment
									// points 0 and 1.
									if (THAIComponent.HasLineOfSight(eyePos, FIRING_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), targetHurtBounds).HasValue)
									{
										mFiringTicks = FIRING_DURATION;
										mState = THSealerDroneStates.FIRE;
										PlayAdditionalSound("Steam", mPosition, 1);
										for (int j = 0; j < NUM_SPAWNERS; ++j)
										{
											Vector2 spawnerPos = mSprite.GetAttachmentPoint(j);
											mSpawners[j].SetPosition(spawnerPos);
											mSpawners[j].SetEmissionScale(1);
											float angle = mSprite.GetAttachmentAngle(j);
											mSpawners[j].SetRotation(angle);
										}
									}
								}
							}
						}
						break;
					case THSealerDroneStates.FIRE:
						// The drone does not move while firing. After FIRING_DURATION frames the
						// emission stops, and COOLDOWN frames must pass before the next target
						// check.
						mFiringTicks -= elapsedFrames;
						if (mFiringTicks <= 0)
						{
							mFiringTicks = 0;
							mState = THSealerDroneStates.MOVE;
							mCoolDown = COOLDOWN;
							if (mSpawners != null)
							{
								for (int i = 0; i < mSpawners.Count; ++i)
									mSpawners[i].SetEmissionScale(0);
							}
						}
						break;
				}
				mSprite.SetPosition(mPosition);
			}
			// Spawners and their buffers update outside the alive, pause and stun check, so mist
			// already emitted keeps moving and dealing damage with mWeapon in those states.
			if (mSpawners != null)
			{
				for (int i = 0; i < NUM_SPAWNERS; ++i)
				{
					mSpawners[i].Update(elapsedFrames);
					mSpawners[i].GetBuffer().Update(elapsedFrames);
					mSpawners[i].GetBuffer().ComputeDamage(this, GetAllegiance(), mWeapon, 0.85f);
				}
			}
			base.UpdateInternal(elapsedFrames);
		}
		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			base.Draw(spriteBatch, camera, effect);
			effect = DalviLin.mGame.GetSpriteEffect();
			Vector2 topLeft = camera.GetTopLeft();
			GraphicsDevice graphicsDevice = DalviLin.mGame.GraphicsDevice;
			graphicsDevice.DepthStencilState = DepthStencilState.None;
			graphicsDevice.RasterizerState = RasterizerState.CullNone;
			graphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
			// Particle buffers are drawn with depth and culling off, point-clamped sampling and
			// non-premultiplied alpha blending; only buffers with live particles are drawn.
			graphicsDevice.BlendState = BlendState.NonPremultiplied;
			for (int i = 0; i < NUM_SPAWNERS; ++i)
			{
				if (mSpawners[i].GetBuffer().GetAliveCount() > 0)
					mSpawners[i].GetBuffer().Draw(graphicsDevice, topLeft, camera.GetSize());
			}
		}
	}
}
