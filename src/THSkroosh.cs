/*
 * Drives an ambush enemy that waits at its spawn point and leaps straight up when the hero comes
 * close above or below it. A jump launches upward with a fixed speed and gravity worked out in the
 * constructor. At the peak, the enemy flips upside down and falls back, and a landing below the
 * start puts it back into the cooldown before the next jump. Updates are skipped while the enemy
 * is dead, paused or stunned by damage.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using log4net;

namespace WelveRex
{
	[THFactory(typeof(THSkroosh))]
	class THSkroosh : THNPC
	{
		enum SkrooshState 
		{
			IDLE,
			JUMP
		}
		SkrooshState mState;

		const float ATTACK_RANGE_X = 32.0f;
		const float ATTACK_RANGE_Y = 192.0f;
		const float JUMP_HEIGHT = 192.0f;
		const float JUMP_TIME = 32.0f;
		const float MAX_FALL_SPEED = 8.0f;
		const float COOLDOWN_TICKS = 30.0f;
		Vector2 mStartPosition;
		/// <summary>
		/// The first jump is also delayed by COOLDOWN_TICKS after spawning.
		/// </summary>
		float mCoolDown = COOLDOWN_TICKS;
		bool mRising;
		float mJumpVelocity;
		float mGravity;

		public THSkroosh(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null)
		{
			mStartPosition = position;
			mSprite.PlayAnimation("Idle", true);
			mSprite.SetPosition(position);

			// These values make the peak land 192 units up after 32 frames: the launch speed is
			// -384/32 = -12 per frame, and gravity is 384/1024 = 0.375 per frame squared.
			mJumpVelocity = -(2.0f * JUMP_HEIGHT) / JUMP_TIME;
			mGravity = (2.0f * JUMP_HEIGHT) / (JUMP_TIME * JUMP_TIME);
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);

			DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("Sandburst");
		}

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THSkroosh", Create);
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THSkroosh(content, npcData, position);
		}

		private void DoJump()
		{
			if ((DalviLin.GetGameplay().GetHero().GetPosition() - mPosition).X > 0)
			{
				mSprite.SetFlip(SpriteEffects.FlipHorizontally);
			}
			else
			{
				mSprite.SetFlip(SpriteEffects.None);
			}

			PlayAdditionalSound("Roar1", mPosition);
			mSprite.PlayAnimation("Emerge", true);
			mSprite.QueueAnimation("Jump");
			mVelocity.Y = mJumpVelocity;
			mState = SkrooshState.JUMP;
			mRising = true;

			Vector2 spawnPos = (Vector2)mStartPosition;
			// The sand burst is spawned at the spawn point, not at the current position;
			// OnRoomEnter caches it beforehand.
			DalviLin.GetGameplay().GetEffectsManager().StartExplosion("Sandburst", spawnPos, null, null, GetAllegiance());
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused && mDamageStunFrames == 0)
			{
				Vector2 difference;

				switch (mState)
				{
					case SkrooshState.IDLE:
						mCoolDown -= elapsedFrames;
						if (mCoolDown <= 0)
						{
							mCoolDown = 0;
							difference = DalviLin.GetGameplay().GetHero().GetPosition() - mPosition;
							// A hit needs both axes in range, so the hero must be within 32 units
							// to either side and within 192 above or below.
							if (Math.Abs(difference.X) <= ATTACK_RANGE_X && Math.Abs(difference.Y) <= ATTACK_RANGE_Y)
							{
								DoJump();
							}
						}
						break;
					case SkrooshState.JUMP:
						
						// The first frame of downward speed marks the peak; velocity is zeroed
						// there so the fall starts from rest.
						if (mRising && mVelocity.Y > 0)
						{
							PlayAdditionalSound("Roar2", mPosition);
							mSprite.SetFlip(SpriteEffects.FlipVertically);
							mRising = false;
							mVelocity.Y = 0;
						}

						mVelocity.Y += mGravity * elapsedFrames;
						if (mVelocity.Y > MAX_FALL_SPEED)
						{
							// The fall is capped at 8 per frame, so the descent is slower than the
							// rise.
							mVelocity.Y = MAX_FALL_SPEED;
						}

						mPosition += mVelocity * elapsedFrames;

						// Larger Y is lower, so passing the start Y means the enemy has landed,
						// and it is snapped back onto the start.
						if (mPosition.Y > mStartPosition.Y)
						{
							mPosition.Y = mStartPosition.Y;
							mSprite.SetFlip(SpriteEffects.None);
							mSprite.PlayAnimation("Idle", true);
							mState = SkrooshState.IDLE;
							mCoolDown = COOLDOWN_TICKS;
						}
						break;
				}
			}

			base.UpdateInternal(elapsedFrames);
		}
	}
}
