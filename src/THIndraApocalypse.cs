/*
 * Runs a boss NPC as a state machine that UpdateInternal advances once per update, switching on
 * mState. Create builds it only for the NANO avatar before the "IndraApocalypse" key point is
 * recorded, and it stays hidden until Spawn starts a swarm-coalesce UI state. After that come
 * optional dialogue and then a loop of idle, running to an attack position, melee, and jumps that
 * throw a projectile once the rise ends. ComputeNextAction and ComputeAttackPosition share
 * mMinRange, mMaxRange and mTargetPosition. After MAX_DEATHS hero deaths or boss deaths, a
 * cutscene leads to the body dissolving into a swarm that follows a path object destroying tiles,
 * and a last cutscene records the key point and marks the NPC dead.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
[THFactory(typeof(THIndraApocalypse))]
class THIndraApocalypse : THNPC
{
	#region Type Declarations

	/// <summary>
	/// UpdateInternal switches on these states; AWAITINGSPAWN, SWARMCOALESCE and DEATH also make
	/// TakeDamage ignore hits.
	/// </summary>
	enum THIndraApocalypseState
	{
		SWARM_LEAVES,
		DIALOGUE3,
		SWARMCOALESCE,
		AWAITINGSPAWN,
		DEATH,
		DIALOGUE2,
		IDLE,
		RUN,
		MELEE,
		JUMP,
		THROW,
		DIALOGUE1,
		SWARM_EXPANDS,
	}

	#endregion

	/// <summary>
	/// The attack the next in-range check will start; ComputeNextAction picks it together with its
	/// matching range pair.
	/// </summary>
	enum THIndraApocalypseAction
	{
		MELEE,
		JUMP,
	};

	/// <summary>
	/// One threshold for two counters: mNumPlayerDeaths, checked in OnHeroSpawned, and mNumDeaths,
	/// checked when a coalesce finishes.
	/// </summary>
	const int MAX_DEATHS = 3;

	/// <summary>
	/// Horizontal distance band in which a melee starts; RUN also treats anything closer than
	/// MIN_ATTACK_RANGE as too close and jumps away.
	/// </summary>
	const float MAX_ATTACK_RANGE = 48.0f;
	const float MIN_ATTACK_RANGE = 24.0f;

	/// <summary>
	/// Horizontal band in which a jump starts; ComputeAttackPosition aims for its midpoint, 96
	/// units from the hero, against 36 for melee.
	/// </summary>
	const float MIN_JUMP_RANGE = 64.0f;
	const float MAX_JUMP_RANGE = 128.0f;

	/// <summary>
	/// Horizontal velocity while running, stepped by elapsedFrames through ComputeCollision.
	/// </summary>
	const float WALK_SPEED = 2.0f;

	const float IDLE_FRAMES = 0.0f;

	const float VERTICAL_ATTACK_RANGE = 120.0f;

	const float JUMP_COOLDOWN = 0.0f;
	const float MELEE_COOLDOWN = 0.0f;

	/// <summary>
	/// Size of the one-unit rectangle Spawn builds as the coalesce target bounds.
	/// </summary>
	const float SPAWN_WIDTH = 1.0f;
	const float SPAWN_HEIGHT = 1.0f;
	const float SWARM_WIDTH = 64.0f;
	const float SWARM_HEIGHT = 48.0f;

	/// <summary>
	/// Height above the spawn point at which the coalescing swarm starts, passed as topPosition.
	/// </summary>
	const float SWARM_TOP = 64.0f;
	const float SWARM_BOTTOM = 16.0f;

	/// <summary>
	/// All three durations go straight to THSwarmCoalesceState and are measured in frames.
	/// </summary>
	const float RISE_DURATION = 60.0f; // 1 second at 60hz
	const float SPIN_DURATION = 30.0f;
	const float COALESCE_DURATION = 120.0f;

	/// <summary>
	/// Frames over which SWARM_EXPANDS ramps amount from 0 to 1; at 15 frames, amount is 0.5, the
	/// source lerp is 0.5 and the insect buzz volume is 0.25.
	/// </summary>
	const float SWARM_EMERGE_FRAMES = 30.0f;

	/// <summary>
	/// Applied to the cloud plugin only once the swarm starts following the path.
	/// </summary>
	const float LAG_FRAMES = 10.0f;
	/// <summary>
	/// Used as the nano swarm's size, as the plugin's maximum radius and as the radius of the
	/// tile-damage circle while leaving.
	/// </summary>
	const float SWARM_RADIUS = 24.0f;
	/// <summary>
	/// Distance per frame along the path, multiplied by elapsedFrames.
	/// </summary>
	const float SWARM_SPEED = 2.0f;

	THIndraApocalypseState mState;

	THNanoSwarm mSwarm;

	/// <summary>
	/// EnterIdle seeds this value and IDLE adds elapsed frames to it; the run starts once it
	/// reaches IDLE_FRAMES, so with IDLE_FRAMES at 0 any seed qualifies on the first IDLE update
	/// that does not attack.
	/// </summary>
	float mIdleFrames = 0.0f;
	/// <summary>
	/// Decremented and clamped at zero on every update, and attacks in TryToDoAction wait for it to
	/// reach zero.
	/// </summary>
	float mCooldownFrames = 0.0f;
	/// <summary>
	/// Counts down only in RUN while the hero is too close; EnterJump resets it.
	/// </summary>
	float mJumpCooldown = 0.0f;
	/// <summary>
	/// True from EnterJump until EnterFall, and JUMP tests it to throw only once per jump.
	/// </summary>
	bool mRising = false;
	/// <summary>
	/// Number of melee choices since the last jump choice; ComputeNextAction resets it to 0 when it
	/// picks a jump.
	/// </summary>
	int mActionCount = 0;
	float mMinRange;
	float mMaxRange;
	int mNumDeaths = 0;
	int mNumPlayerDeaths = 0;

	// for coalescing
	RectangleF mSwarmSpawnBounds;

	// save data
	THSaveData mSaveData;

	// battle area
	RectangleF mBattleBounds;

	/// <summary>
	/// RUN walks toward this X; ComputeAttackPosition starts from it, so its X carries over when no
	/// case moves it.
	/// </summary>
	Vector2 mTargetPosition;
	/// <summary>
	/// Refreshed only while the current target is the gameplay's Indra character, and otherwise
	/// keeps its last value, so facing and distances use a stale position.
	/// </summary>
	Vector2 mLastKnownEnemyPos;
	THIndraApocalypseAction mNextAction;
	/// <summary>
	/// Fetched again in OnRoomEnter and fired from the "Weapon" attachment during THROW.
	/// </summary>
	THWeapon mWeapon;
	/// <summary>
	/// A separate copy of the weapon's projectile art, held in hand during THROW and kept hidden
	/// and paused at other times.
	/// </summary>
	THSprite mProjectileSprite;

	THSwarmCoalesceState mSwarmCoalesceState;

	/// <summary>
	/// Shared by all dialogue states; a null cutscene counts as finished so a missing cutscene
	/// never stalls the sequence.
	/// </summary>
	THCutsceneState mDialogue;

	// swarm expansion
	Vector2 mSwarmCenter;
	/// <summary>
	/// Velocity of the swarm centre along the path, rebuilt each frame from mCurrentDirection.
	/// </summary>
	Vector2 mSwarmVelocity;
	/// <summary>
	/// Added to the swarm buffer's pre-update plugins in EnterExpand and removed again in
	/// SwarmFinish.
	/// </summary>
	THCloudSwarmPlugin mSwarmPlugin;
	/// <summary>
	/// Damages tiles inside a circle around the swarm centre during SWARM_LEAVES.
	/// </summary>
	THWeapon mTileDestroyerWeapon;

	float mSwarmFrames = 0.0f;

	// swarm circle path
	THMapObject mPathObject;
	/// <summary>
	/// Index into mPathObject.mVertices of the vertex the swarm is heading for; reaching the end of
	/// the array ends the leave.
	/// </summary>
	int mNextIndex;
	/// <summary>
	/// Kept unchanged on the frame the centre snaps to a vertex, so the swarm keeps moving that
	/// frame.
	/// </summary>
	Vector2 mCurrentDirection;

	public static void AddToFactory()
	{
		// Registers Create under the type name so the NPC factory can build this boss by that
		// name.
		THNPCFactory.AddDelegate("THIndraApocalypse", new THNPCCreationDelegate(Create));
	}

	/// <summary>
	/// Returns null unless the avatar is NANO and the "IndraApocalypse" key point is not yet
	/// recorded; DIALOGUE3 records that key point, so after a finished encounter this returns null.
	/// </summary>
	public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
	{
		THAvatarState avatar = DalviLin.mGame.GetCurrentSave().GetAvatarState();
		if (avatar == THAvatarState.NANO)
		{
			if (DalviLin.mGame.GetCurrentSave().IsCompleted("IndraApocalypse") == false)
			{
				THIndraApocalypse indraApoc = new THIndraApocalypse(content, npcData, position, mapObject);
				return indraApoc;
			}
		}

		return null;
	}

	public THIndraApocalypse(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
		: base(content, npcData, position, null)
	{
		// Swaps the base sprite for an aiming sprite built on the same data and texture; every
		// later cast to THAimingSprite depends on this swap.
		THAimingSprite aimingSprite = new THAimingSprite(((THSprite)mSprite).GetSpriteData(), mSprite.GetTexture());
		mSprite = aimingSprite;
		mSaveData = DalviLin.mGame.GetCurrentSave();

		((THAimingSprite)mSprite).SetAiming(THAimingDirs.H);
		mSprite.PlayAnimation("Idle", true);
		mTargetPosition = mPosition;
		mLastKnownEnemyPos = mPosition;

		THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
		// Flags the room for the duration of the encounter; DIALOGUE3 clears the flag.
		room.SetIsIndraApocalypse(true);

		// get the battle area
		List<THGenericRegion> battleBounds = room.GetGenericRegionsMatching("BattleBounds");
		// Takes the first region named "BattleBounds", so the room must have one or the indexing
		// throws; its left and right edges drive ComputeAttackPosition and the jump-away in RUN.
		mBattleBounds = battleBounds[0].GetBounds().CreateBoundingRect();

		THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
		Effect indraEffect = DalviLin.GetGameplay().GetIndraEffect();

		mSwarm = new THNanoSwarm(particleManager, (THSprite)mSprite, indraEffect, (int)SWARM_RADIUS, (int)SWARM_RADIUS, 4);

		mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("IndraApocalypseNanoStar");
		// Starts hidden and paused; EnterThrow shows it, and THROW hides it when the weapon fires
		// or the animation ends.
		mProjectileSprite = new THSprite(mWeapon.GetSpriteData(), mWeapon.GetSpriteTexture());
		mProjectileSprite.PlayAnimation(mWeapon.GetProjectileAnimation(), true);
		mProjectileSprite.SetVisible(false);
		mProjectileSprite.SetPaused(true);

		mTileDestroyerWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("IndraPossessedTileDestroyer");

		mSprite.PlayAnimation("Hatch", true);
		// Draw returns early while the NPC is invisible, so nothing is drawn until something makes
		// it visible again.
		SetVisible(false);
	}

	public override void OnRoomEnter(THRoom room)
	{
		mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("IndraApocalypseNanoStar");
		base.OnRoomEnter(room);
	}

	internal void Spawn()
	{
		// Restores full hit points on each spawn, because this runs again after a death.
		mHitPoints = GetMaxHitPoints();
		mSprite.PlayAnimation("Idle", true);

		// Worked example: with mPosition (100, 200), the spawn point is (100, 179), the bounds are
		// x 99.5, y 178 at 1 by 1, top is (100, 115) and bottom is (100, 179).
		Vector2 spawnPosition = new Vector2(mPosition.X, 
			mPosition.Y + -20.0f - SPAWN_HEIGHT);
		mSwarmSpawnBounds = new RectangleF(
			spawnPosition.X - SPAWN_WIDTH / 2.0f,
			spawnPosition.Y - SPAWN_HEIGHT,
			SPAWN_WIDTH,
			SPAWN_HEIGHT);

		Vector2 topPosition = new Vector2(spawnPosition.X, spawnPosition.Y - SWARM_TOP);
		Vector2 bottomPosition = new Vector2(spawnPosition.X, spawnPosition.Y);

		float swarmRadius = 32.0f;
		float tiltAmount = 0.5f;
		mSwarmCoalesceState = new THSwarmCoalesceState(
			this, mSwarm, false, mSwarmSpawnBounds,
			topPosition, bottomPosition, swarmRadius, tiltAmount,
			RISE_DURATION, SPIN_DURATION, COALESCE_DURATION,
			Color.White, 0.0f, Color.White, 0.0f, 0.0f);

		mSwarmCoalesceState.SetBuzzSound(DalviLin.mGame.mAudio.mApocalypseBuzzSound);

		// The coalesce runs as its own UI state; the SWARMCOALESCE case below polls IsFinished on
		// it.
		DalviLin.mGame.AddUIState(mSwarmCoalesceState);

		// Advances the melee/jump rotation, so each respawn also counts as one choice.
		ComputeNextAction();

		mTargetPosition = ComputeAttackPosition(mMinRange, mMaxRange);

		THHero hero = DalviLin.GetGameplay().GetHero();
		// Turns boss and hero to face each other, based on the last known enemy position.
		if (mLastKnownEnemyPos.X < mPosition.X)
		{
			mFacing = THFacingDirs.Left;
			hero.SetFacing(THFacingDirs.Right);
		}
		else
		{
			mFacing = THFacingDirs.Right;
			hero.SetFacing(THFacingDirs.Left);
		}

		mState = THIndraApocalypseState.SWARMCOALESCE;
	}

	public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, 
 		ref THCollisionResults collisionResults)
	{
		// While hidden, forming or dying, hits do nothing and report NONE.
		if (mState == THIndraApocalypseState.AWAITINGSPAWN ||
			mState == THIndraApocalypseState.SWARMCOALESCE ||
			mState == THIndraApocalypseState.DEATH)
		{
			return THDamageResult.NONE;
		}
		return base.TakeDamage(weapon, attacker, ref collisionResults);
	}

	public override void BeginDeath()
	{
		// each death is more aggressive
		mSprite.PlayAnimation("Death", true);
		// The count checked against MAX_DEATHS when the next coalesce finishes.
		mNumDeaths++;

		// Indra adds her own state to keep alive while 
		// Apocalypse handles the death animation
		mState = THIndraApocalypseState.DEATH;
		// DEATH has no case in UpdateInternal, so the boss stays idle while the pushed death
		// state, which gets the swarm, carries the sequence.
		DalviLin.GetGameplay().GetStateManager().AddState(new THIndraApocalypseDeathState(
			DalviLin.GetGameplay().GetCurrentRoom(), this, mSwarm));
	}

	public override void OnHeroDied()
	{
		// Counted before the base handler runs; OnHeroSpawned compares it with MAX_DEATHS.
		mNumPlayerDeaths++;
		base.OnHeroDied();
	}

	public override void OnHeroSpawned()
	{
		// The test uses >= and mNumPlayerDeaths is never reset, so every respawn from the third
		// hero death on repeats this branch. The trophy unlocks only when it is still locked, and
		// DIALOGUE2 then leads into the swarm expansion.
		if (mNumPlayerDeaths >= MAX_DEATHS)
		{
			// trigger dialogue 2
			mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_IndraApocalypse2", DalviLin.GetGameplay().GetContent());
			if (mDialogue != null)
			{
				DalviLin.mGame.AddUIState(mDialogue);
			}

			if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.IndraApocalypse))
			{
				DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.IndraApocalypse);
			}

			mState = THIndraApocalypseState.DIALOGUE2;
		}
		base.OnHeroSpawned();
	}

	public override void Shutdown()
	{
		// Shuts the swarm down before the base shutdown runs.
		mSwarm.Shutdown();
		base.Shutdown();
	}

	internal THNanoSwarm GetSwarm()
	{
		return mSwarm;
	}

	internal override Vector2 GetMouthPosition()
	{
		// Subtracts 23, so a boss at Y 200 has its mouth at Y 177.
		Vector2 position = mPosition;
		position.Y -= 24.0f - 1.0f;
		return position;
	}

	private void ComputeNextAction()
	{
		// Trace from zero: the first call picks MELEE with count 1, the second MELEE with count 2,
		// and the third JUMP with the count back at 0, so every two melee choices are followed by
		// a jump.
		const int maxActions = 2;
		if (mActionCount >= maxActions)
		{
			mNextAction = THIndraApocalypseAction.JUMP;
			mMinRange = MIN_JUMP_RANGE;
			mMaxRange = MAX_JUMP_RANGE;
			mActionCount = 0;
		}
		else
		{
			mNextAction = THIndraApocalypseAction.MELEE;
			mMinRange = MIN_ATTACK_RANGE;
			mMaxRange = MAX_ATTACK_RANGE;
			mActionCount++;
		}
	}

	private Vector2 ComputeAttackPosition(float minRange, float maxRange)
	{
		// Only X is chosen by the cases below; when no case applies, the X of the previous target
		// stays.
		Vector2 position = mTargetPosition;

		// Worked example for melee: the midpoint of 24 and 48 is 36.
		float attackRange = (minRange + maxRange) / 2.0f;

		// if the hero is too close to the left bounds, hard left
		Vector2 heroPosition = mLastKnownEnemyPos;
		// With bounds X 100 and the hero at X 110, the gap of 10 is under 24, so the target
		// becomes X 146, on the open side of the hero.
		if (heroPosition.X - mBattleBounds.X < minRange)
		{
			position.X = heroPosition.X + attackRange;
		}
		else if (mBattleBounds.Right - heroPosition.X < minRange)
		{
			position.X = heroPosition.X - attackRange;
		}

		// if the enemy is to our right, walk towards the left
		else if (mPosition.X < heroPosition.X)
		{
			// Otherwise the boss stays on its current side of the hero; at an equal X no case
			// matches.
			position.X = heroPosition.X - attackRange;
		}
		else if (mPosition.X > heroPosition.X)
		{
			position.X = heroPosition.X + attackRange;
		}

		// Y always follows the hero; RUN looks only at X.
		position.Y = heroPosition.Y;

		return position;
	}

	// IDLE
	private void EnterIdle(float idleFrames)
	{
		// The animation is left as it is; callers play Idle or queue it themselves.
		mState = THIndraApocalypseState.IDLE;
		mIdleFrames = idleFrames;
	}

	private void EnterRun()
	{
		mState = THIndraApocalypseState.RUN;
	}

	// MELEE
	private void EnterMelee(Vector2 enemyDistance)
	{
		// enemyDistance.Y is the enemy centre minus the boss centre, so the crouching tentacle
		// plays when the hero's centre is at least 4 units lower on the screen, with Y growing
		// downward.
		mState = THIndraApocalypseState.MELEE;

		if (enemyDistance.Y >= 4.0f)
		{
			mSprite.PlayAnimation("TentacleCrouching", true);
		}
		else
		{
			mSprite.PlayAnimation("TentacleStanding", true);
		}

		PlayAdditionalSound("Melee", mPosition);
	}

	// JUMP
	internal void EnterJump(float xSpeed)
	{
		// xSpeed is a magnitude; facing must be set before the call, because it gives the sign.
		if (mFacing == THFacingDirs.Left)
		{
			xSpeed = -xSpeed;
		}

		mVelocity.X = xSpeed;
		// Vertical launch speed comes from save data; JUMP then adds the save's gravity each
		// frame.
		mVelocity.Y = mSaveData.GetIndraJumpVelocity();

		// A zero horizontal speed, as a random 0 from TryToDoAction can give, selects the standing
		// animations here and in EnterFall.
		if (xSpeed == 0.0f)
		{
			mSprite.PlayAnimation("StandingJump", true);
		}
		else
		{
			mSprite.PlayAnimation("RunningJump", true);
		}

		PlayAdditionalSound("Jump", mPosition);

		mState = THIndraApocalypseState.JUMP;
		// JUMP checks this to throw once the upward velocity turns positive.
		mRising = true;

		mJumpCooldown = JUMP_COOLDOWN;
	}

	private void EnterThrow(Vector2 enemyDistance)
	{
		// determine where the aiming sprite should be pointing
		Vector2 unit = Vector2.Normalize(enemyDistance);
		// Each side splits its half of the circle into 45-degree bands centred on 90, 135 or 45,
		// 180 or 0, -135 or -45, and -90, mapped in turn to D, DH, H, UH and U.
		float angle = THUtil.GetAngleFromVector(unit);
		angle = THUtil.RadiansToDegrees(angle);

		// face the direction of the shot
		if (enemyDistance.X < 0.0f)
		{
			// Turning around also stops horizontal drift, so the throw is made in place.
			if (mFacing != THFacingDirs.Left)
			{
				mFacing = THFacingDirs.Left;
				mVelocity.X = 0.0f;
			}

			if (angle > 67.5f && angle <= 112.5)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.D);
			}
			else if (angle > 112.5f && angle <= 157.5f)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.DH);
			}
			else if (angle > 157.5 && angle <= 180.0f || 
				angle > -180.0f && angle < -157.5f)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.H);
			}
			else if (angle > -157.5f && angle <= -112.5f)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.UH);
			}
			else if (angle > -112.5f && angle <= -67.5f)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.U);
			}
		}
		else
		{
			if (mFacing != THFacingDirs.Right)
			{
				mFacing = THFacingDirs.Right;
				mVelocity.X = 0.0f;
			}

			if (angle > 67.5f && angle <= 112.5f)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.D);
			}
			else if (angle > 22.5f && angle <= 67.5f)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.DH);
			}
			else if (angle > -22.5f && angle <= 0.0f|| 
				angle >= 0.0f && angle < 22.5)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.H);
			}
			else if (angle > -67.5f && angle <= -22.5f)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.UH);
			}
			else if (angle > -112.5f && angle <= -67.5f)
			{
				((THAimingSprite)mSprite).SetAiming(THAimingDirs.U);
			}
		}

		mState = THIndraApocalypseState.THROW;
		mSprite.PlayAnimation("ThrowJumping", true);
		mProjectileSprite.SetVisible(true);

		// Zero elapsed frames places the hand projectile at once without advancing its animation.
		SyncProjectileSprite(0.0f);
	}

	private void EnterFall()
	{
		// Keeps horizontal speed and restarts the descent from rest; the state stays JUMP so the
		// landing code still runs, while mRising false stops a second throw.
		mVelocity.Y = 0.0f;
		if (mVelocity.X == 0.0f)
		{
			mSprite.PlayAnimation("StandingFall", true);
		}
		else
		{
			mSprite.PlayAnimation("RunningFall", true);
		}

		mState = THIndraApocalypseState.JUMP;
		mRising = false;
	}

	// SWARM_EXPANDS
	private void EnterExpand()
	{
		// The buzz starts muted at normal pitch before it plays.
		DalviLin.mGame.mAudio.mApocalypseBuzzSound.SetVolume(0.0f);
		DalviLin.mGame.mAudio.mApocalypseBuzzSound.SetPitch(1.0f);
		DalviLin.mGame.mAudio.mApocalypseBuzzSound.Play();
		DalviLin.mGame.mAudio.mApocalypseBuzzSound.Resume();

		DalviLin.mGame.mAudio.mNanogateSwirlSound.Play();

		// spawn the swarm to an instant position
		mSwarm.Spawn();
		// The swarm starts at the centre of the hurt bounds, where the body stood.
		mSwarmCenter = GetWorldHurtBounds().mCenter;

		// set the plugin to a target position
		mSwarmPlugin = new THCloudSwarmPlugin(mSwarm, 90.0f, 0.75f);
		mSwarmPlugin.SetSpawnPosition(GetPosition());
		mSwarmPlugin.SetPosition(mSwarmCenter);

		DalviLin.mGame.mAudio.mApocalypseBuzzSound.SetPosition(mSwarmCenter);

		// The radius limits are 2 to SWARM_RADIUS (24).
		mSwarmPlugin.SetMaxRadius(SWARM_RADIUS);
		mSwarmPlugin.SetMinRadius(2.0f);
		mSwarmPlugin.SetLerpToSourceAmount(1.0f, 0.5f);
		mSwarmPlugin.SetLagFrames(0.0f);
		mSwarm.GetBuffer().AddPreUpdatePlugin(mSwarmPlugin);

		// fade into the effect colors to match Indra-oid colors
		Effect effect = DalviLin.GetGameplay().GetIndraEffect();
		// Both tint amounts are 0, so the swarm starts with no tint toward these colours.
		THGraphics.SetEffectParameter(effect, "SwarmStartColor", Color.White.ToVector4());
		THGraphics.SetEffectParameter(effect, "SwarmStartColorAmount", 0.0f);
		THGraphics.SetEffectParameter(effect, "SwarmEndColor", Color.White.ToVector4()); 
		THGraphics.SetEffectParameter(effect, "SwarmEndColorAmount", 0.0f);

		// From here on only the swarm is seen; the NPC body stays hidden.
		SetVisible(false);
	}

	// SWARM_LEAVES
	private void SwarmFinish()
	{
		// Undoes EnterExpand: the particles are cleared and the plugin is detached, so it no
		// longer moves the buffer.
		mSwarm.Clear();
		mSwarm.GetBuffer().RemovePreUpdatePlugin(mSwarmPlugin);

		// fade out the sound
		DalviLin.mGame.mAudio.mInsectBuzzSound.FadeOut();
	}

	// utilities

	private bool TryToDoAction(Vector2 enemyDistance, float minRange, float maxRange)
	{
		// start the next attack
		if (Math.Abs(enemyDistance.X) >= minRange && 
			Math.Abs(enemyDistance.X) <= maxRange && 
			mCooldownFrames <= 0.0f)
		{
			// face the right direction
			if (enemyDistance.X < 0.0f)
			{
				// Reached only when the horizontal gap lies inside [minRange, maxRange] and the
				// cooldown has run out; with a gap of exactly 0 the facing is left unchanged.
				mFacing = THFacingDirs.Left;
			}
			else if (enemyDistance.X > 0.0f)
			{
				mFacing = THFacingDirs.Right;
			}

			// Returns true once an action has started; RUN ignores the result because the state
			// change happens inside.
			switch (mNextAction)
			{
				case THIndraApocalypseAction.MELEE:
					EnterMelee(enemyDistance);
					return true;
				case THIndraApocalypseAction.JUMP:
					float maxX = 2.0f;
					// Jumps get a random horizontal speed drawn by mRandom.NextFloat between 0 and
					// maxX.
					float xSpeed = mRandom.NextFloat(0.0f, maxX);
					EnterJump(xSpeed);
					return true;
			}
		}
		return false;
	}

	// we need to keep the weapon position in sync with the man sprite
	private void SyncProjectileSprite(float elapsedFrames)
	{
		// The projectile's frame comes from the attachment's sprite index, and its angle and flip
		// are copied from the body sprite. It is positioned so its "Handle" point sits on the
		// body's "Weapon" point, and nothing moves when the current frame has no "Weapon"
		// attachment.
		THSprite manSprite = (THSprite)mSprite;

		THFrameData frame = manSprite.GetCurrentFrame();
		int keyFrameIndex = manSprite.GetKeyFrameIndex();
		int prevFrameIndex = manSprite.GetPreviousFrameIndex();

		THAttachmentPointData attachmentPoint = manSprite.GetAttachment(
				"Weapon");
		if (attachmentPoint != null)
		{
			Vector2 attachmentOffset = manSprite.ComputeAttachmentOffset(attachmentPoint);
			Vector2 attachmentPosition = manSprite.GetPosition() + attachmentOffset;

			mProjectileSprite.SetFrameIndex(attachmentPoint.mSpriteIndex);
			mProjectileSprite.SetAngle(manSprite.GetAngle());
			mProjectileSprite.SetFlip(manSprite.GetFlip());

			Vector2 handleOffset = mProjectileSprite.GetAttachmentOffset("Handle");
			mProjectileSprite.SetPosition(attachmentPosition - handleOffset);
			mProjectileSprite.Update(elapsedFrames);
		}
	}

	/// <summary>
	/// Dead, paused or knocked-back bosses skip the state machine; knockback has its own update and
	/// also skips the facing sync and the base update.
	/// </summary>
	protected override void UpdateInternal(float elapsedFrames)
	{
		if (!mIsAlive)
		{
			return;
		}

		if (mPaused)
		{
			return;
		}

		if (mKnockback == true)
		{
			UpdateWalkingKnockback(elapsedFrames);
			return;
		}

		bool hasTarget = false;
		Vector2 enemyDistance = Vector2.Zero;
		// hasTarget is true only when the target is the gameplay's Indra character; enemyDistance
		// is still computed from the last known position when there is none.
		THCharacter target = GetTargetEnemy();
		if (target == DalviLin.GetGameplay().GetIndra())
		{
			hasTarget = true;
			mLastKnownEnemyPos = target.GetWorldHurtBounds().GetCenter();
		}

		enemyDistance = mLastKnownEnemyPos - GetWorldHurtBounds().GetCenter();

		// handle cooldown
		mCooldownFrames -= elapsedFrames;
		if (mCooldownFrames <= 0.0f)
		{
			mCooldownFrames = 0.0f;
		}

		switch (mState)
		{
			case THIndraApocalypseState.AWAITINGSPAWN:
				break;

			// SWARMCOALESCE
			case THIndraApocalypseState.SWARMCOALESCE:
				// The boss death count is tested before the first-time dialogue, so once
				// MAX_DEATHS is reached the third cutscene replaces normal fighting.
				if (mSwarmCoalesceState.IsFinished())
				{
					mSprite.PlayAnimation("Idle", true);
					if (mLastKnownEnemyPos.X < mPosition.X)
					{
						mFacing = THFacingDirs.Left;
					}
					else
					{
						mFacing = THFacingDirs.Right;
					}

					// do a second cutscene
					if (mNumDeaths >= MAX_DEATHS)
					{
						// trigger dialogue 3
						mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_IndraApocalypse3", DalviLin.GetGameplay().GetContent());
						if (mDialogue != null)
						{
							DalviLin.mGame.AddUIState(mDialogue);
						}

						if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.IndraApocalypse))
						{
							DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.IndraApocalypse);
						}

						// Reuses DIALOGUE2, so the expand-and-leave sequence follows this cutscene
						// just as it does on the hero-death path.
						mState = THIndraApocalypseState.DIALOGUE2;
						break;
					}

					// if it's the first time, do dialogue
					if (mSaveData.IsCompleted("DLG_IndraApocalypse") == false)
					{
						mFacing = THFacingDirs.Left;
						mState = THIndraApocalypseState.DIALOGUE1;

						mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_IndraApocalypse", DalviLin.GetGameplay().GetContent());
						if (mDialogue != null)
						{
							DalviLin.mGame.AddUIState(mDialogue);
						}
					}
					else
					{
						EnterIdle(30.0f);
					}
				}
				break;

			// DIALOGUE1
			case THIndraApocalypseState.DIALOGUE1:
				if (mDialogue == null || mDialogue.IsFinished())
				{
					EnterIdle(30.0f);
				}
				break;

			// With a target, the boss attacks when in range and otherwise starts a run to a fresh
			// attack position; without one, it only turns toward the last known position.
			case THIndraApocalypseState.IDLE:
				if (hasTarget)
				{
					// start the next attack
					if (TryToDoAction(enemyDistance, mMinRange, mMaxRange))
					{
						break;
					}
					else
					{
						mIdleFrames += elapsedFrames;
						if (mIdleFrames >= IDLE_FRAMES)
						{
							mIdleFrames = 0.0f;
							mTargetPosition = ComputeAttackPosition(
								mMinRange, mMaxRange);
						
							EnterRun();
							mSprite.PlayAnimation("Run", true);
						}
					}
				}
				else
				{
					// enemy is to our left
					if (mLastKnownEnemyPos.X < mPosition.X)
					{
						mFacing = THFacingDirs.Left;
					}
					// enemy is to our right
					else
					{
						mFacing = THFacingDirs.Right;
					}
				}
				break;

			// RUN
			case THIndraApocalypseState.RUN:
			{
				// Losing the target drops back to idle with a 30-frame seed.
				if (hasTarget == false)
				{
					mSprite.PlayAnimation("Idle", true);
					EnterIdle(30.0f);
					break;
				}

				// if close enough, jump
				if (Math.Abs(enemyDistance.X) < MIN_ATTACK_RANGE)
				{
					// When the hero is closer than MIN_ATTACK_RANGE, the boss jumps toward the
					// side of the battle area with more room. With bounds 0 to 320 and the boss at
					// X 50, the left gap of 50 is under the right gap of 270, so it faces right.
					mJumpCooldown -= elapsedFrames;
					if (mJumpCooldown <= 0.0f)
					{
						mJumpCooldown = 0.0f;
						float xSpeed = 2.0f;

						// move to the right
						float leftDist = Math.Abs(mPosition.X - mBattleBounds.X);
						float rightDist = Math.Abs(mPosition.X - mBattleBounds.Right);
						if (leftDist < rightDist)
						{
							mFacing = THFacingDirs.Right;
						}
						// move to the left
						else
						{
							mFacing = THFacingDirs.Left;
						}

						EnterJump(xSpeed);
					}
				}
				else
				{
					// The target is recomputed every frame, and the boss keeps walking until
					// TryToDoAction starts an attack in range; it does not stop on reaching the
					// target.
					mTargetPosition = ComputeAttackPosition(mMinRange, mMaxRange);
					if (mTargetPosition.X < mPosition.X)
					{
						mFacing = THFacingDirs.Left;
						mVelocity.X = -WALK_SPEED;
					}
					else
					{
						mFacing = THFacingDirs.Right;
						mVelocity.X = WALK_SPEED;
					}

					// The position goes through ElevateToTerrain with the local collision
					// rectangle before the horizontal move is collided and adopted.
					RectangleF bounds = GetLocalCollisionBounds().CreateBoundingRect();
					int distFallen;
					THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(),
						ref mPosition, bounds, true, true, out distFallen, null);

					bool movingFwd = true;
					THCollisionResults collisionResults;
					THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
						mPosition, bounds, mVelocity,
						elapsedFrames, movingFwd, false, out collisionResults);

					mPosition = collisionResults.mNewPosition;
					mVelocity = collisionResults.mNewVelocity;

					if (!movingFwd)
					{
						EnterFall();
						break;
					}

					TryToDoAction(enemyDistance, mMinRange, mMaxRange);
				}
				break;
			}
			// JUMP
			case THIndraApocalypseState.JUMP:
			{
				if (mRising)
				{
					// throw at the peak of ascent
					if (mVelocity.Y > 0.0f)
					{
						// Once vertical velocity turns positive, the rise has ended, and the throw
						// replaces the rest of the jump.
						EnterThrow(enemyDistance);
					}
				}

				// Gravity is scaled by elapsed frames, and the fall speed is capped at 5 units per
				// frame.
				mVelocity.Y += mSaveData.GetIndraGravity() * elapsedFrames;

				const float terminalVelocity = 5.0f;
				if (mVelocity.Y > terminalVelocity)
				{
					mVelocity.Y = terminalVelocity;
				}

				THCollisionResults collisionResults;
				Vector2 pos = mPosition;
				Vector2 vel = mVelocity;
				THCollidable bounds = GetLocalCollisionBounds();
				THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
					mPosition, bounds.CreateBoundingRect(), mVelocity, elapsedFrames, 
					false, out collisionResults);

				mPosition = collisionResults.mNewPosition;
				mVelocity = collisionResults.mNewVelocity;
				// The retry below runs only on a top or bottom hit combined with a side hit.
				if (((collisionResults.mCollisionDirs & THCollisionDirs.Top) != 0) ||
					(collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
				{
					// if velocity was only from left and right, then we're stuck
					// on a small ledge because we're not moving in a way to move
					// above it
					if ((collisionResults.mCollisionDirs & THCollisionDirs.Left) != 0 ||
						(collisionResults.mCollisionDirs & THCollisionDirs.Right) != 0)
					{
						// The frame's move is redone from the new X and the old Y, with the
						// original vertical velocity and no horizontal speed.
						vel.X = 0.0f;
						mPosition.Y = pos.Y;
						THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
							mPosition, bounds.CreateBoundingRect(), vel, elapsedFrames,
							false, out collisionResults);

						mPosition = collisionResults.mNewPosition;
						mVelocity = collisionResults.mNewVelocity;
					}
				}

				// land from jump
				if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)				
				{
					// Each landing also advances the melee/jump rotation.
					PlayAdditionalSound("Land", mPosition);

					ComputeNextAction();
					if (mVelocity.X == 0.0f || hasTarget == false)
					{
						mSprite.PlayAnimation("StandingLand", true);
						mSprite.QueueAnimation("Idle", 0);
						EnterIdle(0.0f);
					}
					else
					{
						mSprite.PlayAnimation("RunningLand", true);
						mSprite.QueueAnimation("Run", 0);
						EnterRun();
					}
				}
				break;
			}
			// THROW
			case THIndraApocalypseState.THROW:
			{
				// The hand projectile follows the body every frame until fire or the end of the
				// animation.
				SyncProjectileSprite(elapsedFrames);

				THSprite sprite = (THSprite)mSprite;

				THFrameData frame = sprite.GetCurrentFrame();
				if (sprite.IsNewFrame())
				{
					// The shot fires on the animation frame flagged FIRE, and only on the update
					// that enters it, because of IsNewFrame.
					if ((frame.mFrameFlags & THFrameFlags.FIRE) != 0)
					{
						float angle = THUtil.GetAngleFromAimingAndFacing(sprite.GetEffectiveAimingDir(),
							mFacing);

						mWeapon.Fire(this, "Weapon", GetAllegiance(), angle);

						// hide the projectile until we play another animation
						mProjectileSprite.SetVisible(false);
					}
				}

				if (sprite.IsFinished())
				{
					((THAimingSprite)mSprite).SetAiming(THAimingDirs.H);
					mProjectileSprite.SetVisible(false);

					EnterFall();
				}

				break;
			}

			// MELEE
			case THIndraApocalypseState.MELEE:
				// After the tentacle animation ends, the cooldown restarts and the next action is
				// chosen before returning to idle.
				if (mSprite.IsFinished())
				{
					mCooldownFrames = MELEE_COOLDOWN;
					mSprite.PlayAnimation("Idle", true);
					ComputeNextAction();
					EnterIdle(0.0f);
				}
				break;

			// DIALOGUE2
			case THIndraApocalypseState.DIALOGUE2:
				// After the cutscene the song fades, the swarm expansion starts, and hero input
				// stays paused until DIALOGUE3 ends.
				if (mDialogue == null || mDialogue.IsFinished())
				{
					DalviLin.mGame.mAudio.FadeOutSong(30);

					mState = THIndraApocalypseState.SWARM_EXPANDS;
					EnterExpand();

					// disable hero controls
					DalviLin.GetGameplay().GetHero().SetInputPaused(true);
				}
				break;

			// SWARM_EXPANDS
			case THIndraApocalypseState.SWARM_EXPANDS:
			{
				// Ramps the source lerp from 1 to 0 and the insect buzz volume from 0 to 0.5 over
				// SWARM_EMERGE_FRAMES.
				mSwarmFrames += elapsedFrames;
				float amount = mSwarmFrames / SWARM_EMERGE_FRAMES;
				amount = Math.Min(amount, 1.0f); // quickly clamp

				// lerp the effect
				mSwarmPlugin.SetLerpToSourceAmount(1.0f - amount, 0.5f);
				DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(amount * 0.5f);

				// Once the swarm has emerged, lag is switched on, the direction is reset to +X,
				// and the room supplies the nearest path object and the vertex index to start
				// from.
				if (mSwarmFrames >= SWARM_EMERGE_FRAMES)
				{
					mSwarmFrames = 0.0f;
					mSwarmPlugin.SetLagFrames(LAG_FRAMES);

					mCurrentDirection = Vector2.UnitX;
					mSwarmVelocity = Vector2.Zero;

					// find the map object to walk upon
					DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(mSwarmCenter, out mPathObject, out mNextIndex);

					mState = THIndraApocalypseState.SWARM_LEAVES;
				}
				break;
			}
			// SWARM_LEAVES
			case THIndraApocalypseState.SWARM_LEAVES:
			{
				// The swarm heads for the current vertex of the path object.
				Vector2 nextPosition = mPathObject.mVertices[mNextIndex];
				Vector2 direction = nextPosition - mSwarmCenter;
				float len = direction.Length();

				// snap to the node if we're close
				const float epsilon = 2.0f;
				// Within 2 units the centre snaps to the vertex and moves on to the next one;
				// passing the last vertex ends the leave, clears the swarm and starts the fourth
				// cutscene.
				if (len <= epsilon)
				{
					mSwarmCenter = nextPosition;
					mNextIndex++;
					if (mNextIndex >= mPathObject.mVertices.Length)
					{
						SwarmFinish();

						// trigger dialogue 4
						mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_IndraApocalypse4", DalviLin.GetGameplay().GetContent());
						if (mDialogue != null)
						{
							DalviLin.mGame.AddUIState(mDialogue);
						}

						mState = THIndraApocalypseState.DIALOGUE3;

						break;
					}
				}
				else
				{
					// The direction is normalised only when the vertex is farther than the snap
					// distance, so no division by a near-zero length happens.
					mCurrentDirection = direction / len;
				}

				// The swarm moves SWARM_SPEED units per frame; at 2 units per frame over one frame
				// it covers 2 units, which equals the snap distance.
				mSwarmVelocity = mCurrentDirection * SWARM_SPEED;
				mSwarmCenter = mSwarmCenter + (mSwarmVelocity * elapsedFrames);
				mSwarmPlugin.SetPosition(mSwarmCenter);

				// Tiles inside a SWARM_RADIUS circle around the new centre are damaged every frame
				// of the leave.
				THCollidable testBounds = new THCollidable(mSwarmCenter, SWARM_RADIUS);
				mTileDestroyerWeapon.DamageTilesInBounds(testBounds);
				break;
			}
			// DIALOGUE3
			case THIndraApocalypseState.DIALOGUE3:
				// Records the key point that makes Create return null from now on, marks the NPC
				// dead, restores hero input and clears the room flag.
				if (mDialogue == null || mDialogue.IsFinished())
				{
					mSaveData.AddKeyPoint("IndraApocalypse");
					SetDead();

					DalviLin.GetGameplay().GetHero().SetInputPaused(false);
					DalviLin.GetGameplay().GetCurrentRoom().SetIsIndraApocalypse(false);
				}
				break;
		}

		// Facing set by any state is pushed to the sprite before the base update runs.
		mSprite.SetFacing(mFacing);
		base.UpdateInternal(elapsedFrames);
	}

	/// <summary>
	/// While the projectile is shown, it gets its own immediate, non-premultiplied, point-clamped
	/// batch with the game's sprite effect, so it is drawn beneath the body.
	/// </summary>
	public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
	{
		if (mIsVisible == false)
		{
			return;
		}

		// While the projectile is held, the projectile is drawn first in its own immediate batch with
		// the sprite effect, and base.Draw is then called.
		if (!mProjectileSprite.GetVisible())
		{
			base.Draw(spriteBatch, camera, effect);
			return;
		}

		// The passed spriteBatch must not already be between Begin and End here, because XNA's
		// SpriteBatch throws when Begin is called twice without End.
		Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();
		spriteEffect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
		spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied,
				SamplerState.PointClamp, DepthStencilState.None,
				RasterizerState.CullNone, spriteEffect);

		mProjectileSprite.Draw(spriteBatch);
		spriteBatch.End();

		base.Draw(spriteBatch, camera, effect);
	}
}
}
