/*
 * Runs an NPC's per-frame perception and decision loop and forwards its events to the current AI
 * state. Update clears each known enemy's seen flag, marks the enemies that pass a vision test,
 * grows or decays a per-enemy suspicion value, and picks the highest-threat targetable enemy. It
 * then fills the last-known offsets and hands control to the current state's Update. States are
 * swapped through SetState. Threshold crossings, a newly seen target, damage and locomotion events
 * are passed to the active state as callbacks. The next action is stored here so that it outlives
 * state changes.
 */
using intPoint = Microsoft.Xna.Framework.Point;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System;


namespace WelveRex
{
    internal abstract class THAIComponent
    {
        /// <summary>
        /// Suspicion scale per enemy: 5 starts investigation, 100 is aggro, and growth is capped at
        /// 200.
        /// </summary>
        internal const float SUSPICION_INVESTIGATE_THRESHOLD = 5.0f;
        internal const float SUSPICION_AGGRO_THRESHOLD = 100.0f;
        internal const float SUSPICION_MAX = 200.0f;
		/// <summary>
		/// Growth per frame while the enemy is within the first 30% of vision range, so a single
		/// frame there crosses the aggro threshold of 100.
		/// </summary>
		const float SUSPICION_GROW_PER_FRAME_IMMEDIATE = 100;

		/// <summary>
		/// Growth per frame at 30% and at 80% of vision range; values between those are linearly
		/// interpolated in UpdateSuspicionLevel.
		/// </summary>
		const float SUSPICION_GROW_PER_FRAME_START = 2f;
		const float SUSPICION_GROW_PER_FRAME_END = 0.3f;

		/// <summary>
		/// Decay per frame for an unseen enemy when there is no current state; otherwise the state
		/// supplies the rate.
		/// </summary>
		internal const float BASE_SUSPICION_DECLINE_PER_FRAME = 0.2f;
        internal const float BASE_VISION_RANGE_MULTIPLIER = 1.0f;
        internal const float BASE_FOV_MULTIPLIER = 1.0f;
        internal const float SUSPICION_VISION_RANGE_MULTIPLIER = 1.125f;
        internal const float SUSPICION_FOV_MULTIPLIER = 1.125f;
        internal const float AGGRO_VISION_RANGE_MULTIPLIER = 1.25f;
        internal const float AGGRO_FOV_MULTIPLIER = 1.25f;
        internal static Color BASE_VISION_CONE_COLOR = new Color(128, 256, 256, 256);
        internal static Color SUSPICION_VISION_CONE_COLOR = new Color(256, 256, 0, 256);  // yellow
        internal static Color AGGRO_VISION_CONE_COLOR = new Color(256, 64, 0, 256);  // red-orange

		const float MAX_VISION_LASER_HITS_PER_FRAME = 1.0f;

		/// <summary>
		/// Patrol, investigation, aggro and hunting state objects must be assigned before
		/// Initialize or any Enter* call, because SetState dereferences the state it receives.
		/// </summary>
		protected THAINPC mNPC;
        protected THAIData mAIData;
        protected THVisionCone mVisionCone;

        protected THAIPatrolState mPatrolState;
        protected THAIInvestigationState mInvestigationState;
        protected THAIAggroState mAggroState;
        protected THAIHuntingState mHuntingState;
        protected THAIPathDebugState mPathDebugState;

        protected THAIState mCurrentState;
        protected THAIStateType mStateType;
        protected THAIAction mPreviousAction;
        protected THAIAction mNextAction;
        protected THAIActionType mNextActionType;       // we store action info in Component so after a load everything is fine
        protected Vector2 mNextActionPosition;        // ditto

        private float mPreviousSuspicionLevel;
        private float mSuspicionLevel;

        internal THOpponentInfo TargetEnemy { get; set; }           // from the collection of mKnownEnemies, the one with the highest threat
        internal Vector2 LastKnownEnemyOffset { get; set; }
        internal float LastKnownEnemyDistance { get; set; }

        internal Vector2 LastKnownEnemyCenterOffset { get; set; }
        internal float LastKnownEnemyCenterDistance { get; set; }
        internal bool TargetSeenThisFrame { get; set; }

		/// <summary>
		/// Per-enemy perception records, keyed by character; the suspicion of each entry is tracked
		/// separately.
		/// </summary>
		Dictionary<THCharacter, THOpponentInfo> mKnownEnemies = new Dictionary<THCharacter, THOpponentInfo>(5);

		// These are not saved; they are for temporary changes
		float mVisionRangeMultiplier = BASE_VISION_RANGE_MULTIPLIER;
        float mFOVMultiplier = BASE_FOV_MULTIPLIER;

        /// <summary>
        /// Distance bands expressed as fractions of the current vision range, used to choose the
        /// suspicion growth rate.
        /// </summary>
        float SUSPICION_RANGE_START = .3f;    // fraction of vision range
        float SUSPICION_RANGE_END = .8f;

        internal THAIComponent(THAINPC npc, THAIData aiData)
        {
            mNPC = npc;
            mAIData = aiData;
        }
        /// <summary>
        /// Enters patrol without calling mNPC.OnEnterPatrol, unlike EnterPatrol.
        /// </summary>
        internal void Initialize()
        {
            SetState(mPatrolState);
        }
        /// <summary>
        /// Exit runs on the old state before the swap, and OnEnter runs on the new state
        /// afterwards. Passing the current state again exits it and re-enters it, which is why the
        /// Enter* helpers check the state type first.
        /// </summary>
        internal void SetState(THAIState state)
        {
            if (mCurrentState != null)
            {
                mCurrentState.Exit();
            }
            mCurrentState = state;
            mStateType = state.GetStateType();
            state.OnEnter();
        }
        internal THAIData GetAIData()
        {
            return mAIData;
        }
        /// <summary>
        /// Virtual so that subclasses can supply another aggro band; the base returns the data
        /// values, which default to 17 and 27.
        /// </summary>
        internal virtual void GetAggroRange(out float min, out float max)
        {
            min = mAIData.mMinAggroRange;
            max = mAIData.mMaxAggroRange;
        }
        internal float GetVisionRange()
        {
            return mAIData.mVisionRange * mVisionRangeMultiplier;
        }
        internal float GetFOV()
        {
            // The data stores degrees, and callers get radians: the default 90 with multiplier 1
            // gives π/2 ≈ 1.571.
            return MathHelper.ToRadians(mAIData.mFOV * mFOVMultiplier);
        }
        /// <summary>
        /// The setter pushes the new range into an attached vision cone at once; with no cone
        /// attached, only the multiplier is stored.
        /// </summary>
        internal void SetVisionRangeMultiplier(float multiplier)
        {
            mVisionRangeMultiplier = multiplier;
            if (mVisionCone != null)
            {
                mVisionCone.SetVisionRange(GetVisionRange());
            }
        }
        internal void SetFOVMultiplier(float multiplier)
        {
            mFOVMultiplier = multiplier;
            if (mVisionCone != null)
            {
                mVisionCone.SetFOV(GetFOV());
            }
        }
        internal float GetHuntDistance()
        {
            return mAIData.mHuntDistance;
        }
        internal float GetDefaultCooldown()
        {
            return mAIData.mDefaultCooldown;
        }
        internal float GetSuspicionLevel()
        {
            return mSuspicionLevel;
        }
        internal float GetPreviousSuspicionLevel()
        {
            return mPreviousSuspicionLevel;
        }
        /// <summary>
        /// Each state can set its own decay rate; the constant is used only while no state has been
        /// set.
        /// </summary>
        internal float GetSuspicionDeclinePerFrame()
        {
            if (mCurrentState != null)
            {
                return mCurrentState.GetSuspicionDeclinePerFrame();
            }
            return BASE_SUSPICION_DECLINE_PER_FRAME;
        }
        internal void SetVisionCone(THVisionCone visionCone)
        {
            mVisionCone = visionCone;
        }
        internal bool ShowVisionCone()
        {
            return mAIData.mShowVisionCone;
        }
        internal bool ShowEmotes()
        {
            return mAIData.mShowEmotes;
        }
        internal void OnActionFinished()
        {
            mCurrentState.OnActionFinished();
        }
        internal void OnCollisionChanged()
        {
            mCurrentState.OnCollisionChanged();
        }
        internal void OnReachedLocomoteTarget(Vector2 targetPosition)
        {
            mCurrentState.OnReachedLocomoteTarget(targetPosition);
        }
        /// <summary>
        /// The attacker is revealed before the state reacts, so the state already sees an
        /// up-to-date known-enemy entry.
        /// </summary>
        internal void OnTakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults, THDamageResult result)
        {
            if (attacker != null)
            {
                RevealEnemy(attacker);
            }
            mCurrentState.OnTakeDamage(weapon, attacker, ref collisionResults, result);
        }
        internal void RevealEnemy(THCharacter enemy)
        {
            if (enemy != null)
            {
                THCollidable enemyBounds = enemy.GetWorldHurtBounds();
                float distanceToEye = (enemyBounds.mCenter - mNPC.GetEyePosition()).Length();
                UpdateKnownEnemy(0.0f, enemy, enemyBounds, distanceToEye);     // 0 frames: no suspicion is gained, only the position is updated
            }
        }
        /// <summary>
        /// Does nothing if the NPC is already patrolling, so neither OnEnter nor mNPC.OnEnterPatrol
        /// fires twice.
        /// </summary>
        internal void EnterPatrol()
        {
            if (mCurrentState.GetStateType() != THAIStateType.PATROL)
            {
                SetState(mPatrolState);
                mNPC.OnEnterPatrol();
            }
        }
        internal void EnterAggro()
        {
            if (mCurrentState.GetStateType() != THAIStateType.AGGRO)
            {
                SetState(mAggroState);
                mNPC.OnEnterAggro();
            }
        }
        internal void EnterInvestigation()
        {
            if (mCurrentState.GetStateType() != THAIStateType.INVESTIGATION)
            {
                SetState(mInvestigationState);
                mNPC.OnEnterInvestigation();
            }
        }
        internal void EnterHunting()
        {
            if (mCurrentState.GetStateType() != THAIStateType.HUNTING)
            {
                SetState(mHuntingState);
                mNPC.OnEnterHunting();
            }
        }
        internal bool IsInAggro()
        {
            return mCurrentState.GetStateType() == THAIStateType.AGGRO;
        }
        internal THAIStateType GeStateType()
        {
            return mStateType;
        }
        /// <summary>
        /// A non-null action is required, since its type and position are read. A rejected
        /// duplicate leaves mPreviousAction untouched.
        /// </summary>
        internal bool SetNextAction(THAIAction action)      // returns true if next action was successfully set
        {
            // Two investigate positions within 1.0 unit of each other on each axis count as the
            // same position.
            if (mNextAction != null && mNextActionType == THAIActionType.INVESTIGATE && action.GetActionType() == THAIActionType.INVESTIGATE &&
                THUtil.IsEqualVector2(action.GetDesiredPosition(), mNextActionPosition, 1.0f))
            {
                return false;       // don't reset investigate position if we are just trying to investigate the same position; allow timer to complete
            }
            mPreviousAction = mNextAction;
            mNextAction = action;
            mNextActionType = action.GetActionType();
            mNextActionPosition = action.GetDesiredPosition();
            return true;
        }
        internal THAIAction GetNextAction()
        {
            return mNextAction;
        }
        // Casts a ray from the eye towards the enemy, clipped against the tile map, and tests it against the enemy bounds
        internal static float? HasLineOfSight(Vector2 eyePos, float visionRange, THTileMapGroup tileMap, THCollidable enemyBounds)
        {
			// The ray aims at the enemy's center, but the final test uses the enemy's whole
			// bounding rectangle.
			Vector2 toTarget = enemyBounds.mCenter - eyePos;
			Vector2 toTargetDir = Vector2.Normalize(toTarget);
			return HasLineOfSight(new THRay(eyePos, toTargetDir, visionRange), tileMap, enemyBounds.CreateBoundingRect());
		}

		/// <summary>
		/// Returns null when the ray, cut short at the first tile it hits, misses the enemy
		/// rectangle; otherwise returns the value from the ray's intersection test.
		/// </summary>
		internal static float? HasLineOfSight(THRay ray, THTileMapGroup tileMap, RectangleF enemyRect)
		{
			THCollisionResults collisionResults;
			// An eye inside solid tiles gets a zero-length ray, so nothing beyond the eye point
			// can be seen.
			if (THPhysics.ComputePointCollision(ray.mStartPoint, tileMap, true, false, 0, out collisionResults))
			{
				ray.mLength = 0.0f;        // the eye is inside the tile map
			}
			else
			{
				// The search limit is seeded with the full ray length so that only tile hits
				// closer than vision range shorten the ray. A wall between eye and enemy then cuts
				// the ray before it reaches the rectangle.
				collisionResults.SetDeepestIntersectionPoint(ray.mLength);
				if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, tileMap, false, true, false, 0, ref collisionResults, false, true))
				{
					ray.mLength = collisionResults.mIntersectionPoint;
				}
			}

			Vector2 nextIntersection;
			return ray.IntersectsAny(enemyRect, false, out nextIntersection);
		}

		/// <summary>
		/// Two cheap checks run before the cone and line-of-sight test: physical overlap and aggro
		/// omniscience.
		/// </summary>
		internal bool IsEnemyVisible(THCollidable enemyBounds, Microsoft.Xna.Framework.Vector2 eyePos, float eyeAngle, float visionRange, float fov, out float distanceToEye)
		{
			Vector2 testOffset = enemyBounds.mCenter - eyePos;
			distanceToEye = testOffset.Length();

			float enemyMaxBoundsSize = Math.Max(enemyBounds.mExtents.X, enemyBounds.mExtents.Y);

			// Touching the NPC always counts as seen at distance 0, which yields the fastest
			// suspicion growth band.
			if (enemyBounds.Intersects(mNPC.GetWorldCollisionBounds()))
			{
				distanceToEye = 0.0f;
				return true;
			}

			// when in aggro, anything within the omniscience radius (plus the enemy's size) is always seen
			if(IsInAggro() && distanceToEye < mAIData.mAggroOmniscienceRadius + enemyMaxBoundsSize)
			{
				return true;
			}

			// In the omniscience branch above, distanceToEye stays the center distance. Here, the
			// helper may replace it with the line-of-sight hit value.
			return IsEnemyInRangeAndFOV(enemyBounds, eyePos, eyeAngle, visionRange, fov, out distanceToEye);
		}

		// Given an [enemy box, someone's eye position, and vision], return true if the enemy is within vision range/angle and line of sight
		internal static bool IsEnemyInRangeAndFOV(THCollidable enemyBounds, Microsoft.Xna.Framework.Vector2 eyePos, float eyeAngle, float visionRange, float fov, out float distanceToEye)
		{
			Vector2 testOffset = enemyBounds.mCenter - eyePos;
			distanceToEye = testOffset.Length();

			float enemyMaxBoundsSize = Math.Max(enemyBounds.mExtents.X, enemyBounds.mExtents.Y);

			// Range is measured to the near side of the enemy: center distance minus half its
			// larger extent. Example: at range 160 with extents 8×16, a center distance of 167
			// still passes, because 167 − 8 < 160.
			if (distanceToEye - (enemyMaxBoundsSize * 0.5f) < visionRange)
			{
				Vector2 testDirection = THUtil.GetVectorFromAngle(eyeAngle);

				float enemyAngle;

				// The extent that lies across the line of sight is used. A mostly horizontal
				// offset takes the Y extent, and a mostly vertical one takes the X extent. Its
				// half-angle widens the FOV so that a partly visible enemy counts.
				if (Math.Abs(testOffset.X) > Math.Abs(testOffset.Y))
				{
					enemyAngle = (float)Math.Atan2(enemyBounds.mExtents.Y * 0.5f, distanceToEye);
				}
				else
				{
					enemyAngle = (float)Math.Atan2(enemyBounds.mExtents.X * 0.5f, distanceToEye);
				}

				Vector2 normalizedTestOffset = testOffset / distanceToEye;
				// The dot product is clamped before Acos so that rounding cannot push it outside
				// [−1, 1] and produce NaN.
				float targetBoundAngle = (float)Math.Acos(MathHelper.Clamp(Vector2.Dot(testDirection, normalizedTestOffset), -1.0f, 1.0f));

				float halfFov = fov * 0.5f;

				if (targetBoundAngle <= halfFov + enemyAngle)
				{
					// the enemy is within the FOV; test whether it is obscured by terrain

					Vector2 startSightPos, endSightPos;
					// These are the two silhouette edge points of the enemy rectangle as seen from
					// the eye. Each is pulled 10% toward the center so that the rays land inside
					// the rectangle instead of grazing its corner.
					THShadowRenderer.ComputeShadowBoundaryPoints(eyePos, enemyBounds.CreateBoundingRect(), out startSightPos, out endSightPos);

					startSightPos = Vector2.Lerp(enemyBounds.GetCenter(), startSightPos, 0.9f);
					endSightPos = Vector2.Lerp(enemyBounds.GetCenter(), endSightPos, 0.9f);

					Vector2 startSightDirection = Vector2.Normalize(startSightPos - eyePos);
					Vector2 endSightDirection = Vector2.Normalize(endSightPos - eyePos);

					float startSightAngle = (float)Math.Acos(Vector2.Dot(testDirection, startSightDirection));
					float endSightAngle = (float)Math.Acos(Vector2.Dot(testDirection, endSightDirection));
					halfFov = fov * 0.5f;

					// An edge outside the cone is replaced by the cone's boundary direction, so
					// the ray stays within the FOV while still crossing the enemy.
					if (startSightAngle > halfFov)
					{
						startSightDirection = THUtil.GetVectorFromAngle(eyeAngle - halfFov);
					}

					THTileMapGroup mapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
					RectangleF enemyRect = enemyBounds.CreateBoundingRect();
					float? startLos = HasLineOfSight(new THRay(eyePos, startSightDirection, visionRange), mapGroup, enemyRect);

					// The second edge is tried only if the first ray reaches nothing; either ray
					// succeeding counts as seen.
					if (startLos == null || !startLos.HasValue)
					{
						if (endSightAngle > halfFov)
						{
							endSightDirection = THUtil.GetVectorFromAngle(eyeAngle + halfFov);
						}

						startLos = HasLineOfSight(new THRay(eyePos, endSightDirection, visionRange), mapGroup, enemyRect);
					}

					if (startLos != null && startLos.HasValue)
					{
						distanceToEye = startLos.Value;

						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Only visible candidates are recorded; enemies that are not seen keep their entries with
		/// mSeenThisFrame left false by BeginFrame.
		/// </summary>
		internal void UpdateEnemyAwareness(float elapsedFrames, Vector2 eyePos, float eyeAngle)
		{
			List<THCharacter> possibleOpponents = mNPC.GetPossibleOpponents();
			float visionRange = GetVisionRange();
			float fov = GetFOV();

			foreach (THCharacter character in possibleOpponents)
			{
				THCollidable enemyBounds = character.GetWorldHurtBounds();

				float distanceToEye;
				bool wasVisible = this.IsEnemyVisible(enemyBounds, eyePos, eyeAngle, visionRange, fov, out distanceToEye);

				if (wasVisible)
				{
					UpdateKnownEnemy(elapsedFrames, character, enemyBounds, distanceToEye);
				}
			}

			// The list from GetPossibleOpponents is emptied after use, so the caller gets it back
			// empty.
			possibleOpponents.Clear();
		}

		/// <summary>
		/// Finds or creates the enemy's record, then stamps it as seen with current position,
		/// bounds, velocity and sprite frame. Suspicion itself is changed only later in
		/// UpdateSuspicionLevel.
		/// </summary>
		internal void UpdateKnownEnemy(float elapsedFrames, THCharacter enemy, THCollidable enemyBounds, float distanceFromEye)
		{
			THOpponentInfo opponent = null;

			if (mKnownEnemies.ContainsKey(enemy))
			{
				opponent = mKnownEnemies[enemy];
			}
			else if (enemy is THHero && DalviLin.mGame.GetCurrentSave().GetAvatarState() == THAvatarState.NANO)
			{
				// In the NANO avatar state, an existing entry for the paired character type is
				// re-keyed to the incoming hero instead of starting fresh. For a THIndra that is a
				// THDrone entry, and for any other hero it is a THIndra entry. Carrying the entry
				// over keeps its suspicion and history.
				if (enemy is THIndra)
				{
					foreach (KeyValuePair<THCharacter, THOpponentInfo> kvp in mKnownEnemies)
					{
						if (kvp.Value.mCharacter is THDrone)
						{
							opponent = kvp.Value;
							break;
						}
					}
				}
				else
				{
					foreach (KeyValuePair<THCharacter, THOpponentInfo> kvp in mKnownEnemies)
					{
						if (kvp.Value.mCharacter is THIndra)
						{
							opponent = kvp.Value;
							break;
						}
					}
				}

				// The old key is removed before re-inserting under the new character, so one
				// record never sits under two keys.
				if (opponent != null)
				{
					mKnownEnemies.Remove(opponent.mCharacter);
				}
				else
				{
					opponent = new THOpponentInfo(enemy);
				}

				mKnownEnemies[enemy] = opponent;
			}
			else
			{
				opponent = new THOpponentInfo(enemy);
				mKnownEnemies[enemy] = opponent;
			}

			// mCharacter is reassigned because a re-keyed record may still point at the previous
			// character.
			opponent.mCharacter = enemy;
			opponent.mSeenThisFrame = true;
			opponent.mDistanceFromEyeThisFrame = distanceFromEye;

			opponent.mLastKnownPosition = enemy.GetPosition();
			opponent.mLastKnownBounds = enemyBounds;
			opponent.mLastKnownVelocity = enemy.GetVelocity();
			opponent.mOurPositionAtLastKnown = mNPC.GetPosition();

			// The first frame of a sighting takes the raw velocity, because an average built from
			// an earlier sighting would be stale.
			if (!opponent.mSeenPreviousFrame)
			{
				opponent.mLastKnownAverageVelocity = enemy.GetVelocity();
			}
			else
			{
				// This is an exponential moving average over about 10 frames. With elapsedFrames =
				// 1, the new velocity weighs 0.1 and the old average 0.9. With elapsedFrames = 0,
				// as from RevealEnemy, the average is unchanged.
				float velWeight = elapsedFrames / THOpponentInfo.VELOCITY_SMOOTH_FRAMES;
				float avgWeight = 1f - velWeight;

				opponent.mLastKnownAverageVelocity = (enemy.GetVelocity() * velWeight) + (opponent.mLastKnownAverageVelocity * avgWeight);
			}

			THSprite enemySprite = enemy.GetSprite() as THSprite;
			if (enemySprite != null)
			{
				opponent.mLastFrame = enemySprite.GetCurrentFrame();
				opponent.mLastFrameOrigin = enemySprite.GetOrigin();
				opponent.mLastFrameFlip = enemySprite.GetFlip();
			}
		}

        /// <summary>
        /// Called when allegiance changes. Emotes are hidden only when they are enabled, and patrol
        /// is entered unless the NPC already patrols.
        /// </summary>
        internal void OnAllegianceChanged()         // clears enemies, target enemy and suspicion level
        {
            mKnownEnemies.Clear();
            TargetEnemy = null;
            mSuspicionLevel = 0.0f;
            if (ShowEmotes())
            {
                mNPC.GetAIEmote().SetVisible(false);
            }
            EnterPatrol();

        }

        /// <summary>
        /// Must run before UpdateEnemyAwareness. It shifts this frame's seen flag into the
        /// previous-frame slot, giving the edge detection used by smoothing and OnTargetSeen. The
        /// distance is reset to MaxValue as a "not seen" value.
        /// </summary>
        private void BeginFrame()
        {
            foreach (KeyValuePair<THCharacter, THOpponentInfo> kvp in mKnownEnemies)
            {
                THOpponentInfo opponent = kvp.Value;
                opponent.mSeenPreviousFrame = opponent.mSeenThisFrame;
                opponent.mSeenThisFrame = false;
                opponent.mDistanceFromEyeThisFrame = float.MaxValue;
            }
        }

		/// <summary>
		/// Returns the highest per-enemy suspicion, which becomes the component's overall level.
		/// State callbacks fire only on threshold crossings, comparing each enemy's value before
		/// and after this frame's change.
		/// </summary>
		private float UpdateSuspicionLevel(float elapsedFrames)
		{
			float rvSuspicionLevel = 0.0f;                  // gets set to max value of all KnownEnemies
			THCharacter disposedCharacter = null;

			foreach (KeyValuePair<THCharacter, THOpponentInfo> kvp in mKnownEnemies)
			{
				// The dying entry is still processed this frame; it is removed after the loop
				// because changing a Dictionary while enumerating it throws.
				if (kvp.Key.IsDyingOrDead())
				{
					disposedCharacter = kvp.Key;
				}

				THOpponentInfo opponent = kvp.Value;
				float oldSuspicionLevel = opponent.mSuspicionLevel;

				if (opponent.mSeenThisFrame)
				{
					// Example with vision range 160: an enemy at 80 gives alpha 0.5. That falls in
					// the middle band and is rescaled to (0.5 − 0.3) / 0.5 = 0.4. Lerp(2, 0.3,
					// 0.4) then gives 1.32 per frame. At 40 the rate is 100, and at 150 it is 0.3.
					float alpha = Math.Min(opponent.mDistanceFromEyeThisFrame / GetVisionRange(), 1.0f);

					float phaseMultipliedGrowthAmount;

					if (alpha <= SUSPICION_RANGE_START)     // 0-30% of vision range
					{
						phaseMultipliedGrowthAmount = SUSPICION_GROW_PER_FRAME_IMMEDIATE;
					}
					else if (alpha <= SUSPICION_RANGE_END)  // 30-80%
					{
						alpha = (alpha - SUSPICION_RANGE_START) / (SUSPICION_RANGE_END - SUSPICION_RANGE_START);
						phaseMultipliedGrowthAmount = MathHelper.Lerp(SUSPICION_GROW_PER_FRAME_START, SUSPICION_GROW_PER_FRAME_END, alpha);
					}
					else                                        // 80-100%  
					{
						phaseMultipliedGrowthAmount = SUSPICION_GROW_PER_FRAME_END;
					}

					opponent.mSuspicionLevel += (phaseMultipliedGrowthAmount * mAIData.mSuspicionGrowthMultiplier) * elapsedFrames;

					// Values at or above the aggro threshold never report the investigate
					// crossing, so a jump from 0 to 100 in one frame notifies only aggro.
					if (opponent.mSuspicionLevel >= SUSPICION_AGGRO_THRESHOLD)
					{
						if (oldSuspicionLevel < SUSPICION_AGGRO_THRESHOLD)
						{
							mCurrentState.OnSuspicionExceededAggroThreshold();
						}

						if (opponent.mSuspicionLevel >= SUSPICION_MAX)
						{
							opponent.mSuspicionLevel = SUSPICION_MAX;
						}
					}
					else if (opponent.mSuspicionLevel >= SUSPICION_INVESTIGATE_THRESHOLD && oldSuspicionLevel < SUSPICION_INVESTIGATE_THRESHOLD)
					{
						mCurrentState.OnSuspicionExceededInvestigateThreshold();
					}
				}
				else        // we've lost our enemy temporarily
				{
					// At the base rate of 0.2, a level of 100 takes 500 frames to reach zero.
					opponent.mSuspicionLevel -= GetSuspicionDeclinePerFrame() * elapsedFrames;

					// Only one callback fires per enemy per frame. Falling straight from at least
					// 100 to 0 reports the zero crossing and skips the aggro-drop callback.
					if (opponent.mSuspicionLevel <= 0.0f && oldSuspicionLevel > 0.0f)
					{
						mCurrentState.OnSuspicionDroppedBelowZeroThreshold();
					}
					else if (opponent.mSuspicionLevel < SUSPICION_AGGRO_THRESHOLD && oldSuspicionLevel >= SUSPICION_AGGRO_THRESHOLD)
					{
						mCurrentState.OnSuspicionDroppedBelowAggroThreshold();
					}

					if (opponent.mSuspicionLevel <= 0.0f)
					{
						opponent.mSuspicionLevel = 0.0f;
					}
				}

				rvSuspicionLevel = Math.Max(rvSuspicionLevel, opponent.mSuspicionLevel);
			}

			if (disposedCharacter != null)
			{
				mKnownEnemies.Remove(disposedCharacter);
			}

			return rvSuspicionLevel;
		}

		/// <summary>
		/// An attacker not in the known-enemy list can always be backstabbed; a known attacker is
		/// protected once its suspicion reaches the aggro level.
		/// </summary>
		internal bool CanBeBackStabbed(THCharacter attacker)
		{
			if (mKnownEnemies.ContainsKey(attacker))
			{
				THOpponentInfo opponent = mKnownEnemies[attacker];

                if (opponent.mSuspicionLevel >= SUSPICION_AGGRO_THRESHOLD)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Picks the targetable entry with the greatest GetThreat value. On a tie the entry met
		/// first in dictionary enumeration stays. The result is null when no entry is targetable.
		/// </summary>
		internal void ComputeTargetEnemy()
		{
			TargetEnemy = null;
			float highestThreat = float.MinValue;

			foreach (var pair in mKnownEnemies)
			{
				THOpponentInfo opponent = pair.Value;

				if (opponent.mCharacter.IsTargetable())
				{
					float opponentThreat = opponent.GetThreat();

					if (opponentThreat > highestThreat)
					{
						TargetEnemy = opponent;
						highestThreat = opponentThreat;
					}
				}
			}
		}

		/// <summary>
		/// When the state reports an action, mNextAction is read, so it must be non-null by then.
		/// Locomotion is requested only if the action's position is farther than one step (the
		/// locomotor speed) on either axis.
		/// </summary>
		internal bool ComputeNextActionAndBeginLocomote()
		{
			bool actionComputed = mCurrentState.ComputeDesiredAction();
			if (actionComputed && !THUtil.IsEqualVector2(mNextAction.GetDesiredPosition(), mNPC.GetPosition(), mNPC.GetLocomotorComponent().GetSpeed()))
			{
				Vector2 ignoreTargetPosition;
				mNPC.RequestLocomote(mNextAction.GetDesiredPosition(), out ignoreTargetPosition);
			}
			return actionComputed;
		}
		internal bool IsInNextActionRange()
		{
			return (mNextAction != null && mNextAction.IsInRange());

		}

		internal void UpdateEmote()
		{
			mCurrentState.UpdateEmote();
		}

		/// <summary>
		/// The order matters: seen flags are cleared, then sightings recorded, suspicion updated,
		/// target chosen, and only then does the state run on fresh data.
		/// </summary>
		internal void Update(float elapsedFrames, Vector2 eyePos, float eyeAngle)
		{
			BeginFrame();

			UpdateEnemyAwareness(elapsedFrames, eyePos, eyeAngle);

			// The previous level is captured before the update so that callers can compare the two
			// levels across frames.
			mPreviousSuspicionLevel = mSuspicionLevel;
			mSuspicionLevel = UpdateSuspicionLevel(elapsedFrames);

			ComputeTargetEnemy();

			// MaxValue offsets and distances mean "no target" whenever TargetEnemy is null.
			LastKnownEnemyOffset = new Vector2(float.MaxValue, float.MaxValue);
			LastKnownEnemyDistance = float.MaxValue;

			LastKnownEnemyCenterOffset = new Vector2(float.MaxValue, float.MaxValue);
			LastKnownEnemyCenterDistance = float.MaxValue;

			if (TargetEnemy != null)
            {
                LastKnownEnemyOffset = TargetEnemy.mLastKnownPosition - mNPC.GetPosition();     
                LastKnownEnemyDistance = LastKnownEnemyOffset.Length();

                LastKnownEnemyCenterOffset = TargetEnemy.mLastKnownBounds.GetCenter() - mNPC.GetWorldCollisionBounds().GetCenter();
                LastKnownEnemyCenterDistance = LastKnownEnemyCenterOffset.Length();

                TargetSeenThisFrame = TargetEnemy.mSeenThisFrame;

				// Rising edge of sight: OnTargetSeen fires on the first frame of a new sighting,
				// not on every frame the target stays visible.
				if (TargetEnemy.mSeenThisFrame && !TargetEnemy.mSeenPreviousFrame)      // the target has just come into view
                {
                    mCurrentState.OnTargetSeen();
                }
            }
            else
            {
                TargetSeenThisFrame = false;
            }

            mCurrentState.Update(elapsedFrames);
        }
    }
}
