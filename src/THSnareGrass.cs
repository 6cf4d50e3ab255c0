/*
 * Drives a stationary trap enemy that stays idle until the target enemy comes within 16 units on
 * both axes. It then plays its attack animation once, with a sound at the frame flagged FIRE, and
 * returns to idle when the animation ends. Nothing updates while the trap is dead, paused or
 * stunned by damage.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System;
using log4net;

namespace WelveRex
{
	[THFactory(typeof(THSnareGrass))]
	class THSnareGrass : THNPC
	{
		enum THSnareGrassState 
		{
			IDLE,
			ATTACK
		}

		THSnareGrassState mState;
		const float AGGRO_RANGE_X = 16;
		const float AGGRO_RANGE_Y = 16;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THSnareGrass", Create);
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THSnareGrass(content, npcData, position);
		}

		public THSnareGrass(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null)
		{
			mSprite.PlayAnimation("Idle", true);

			mPosition = position;
			mSprite.SetPosition(position);
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused && mDamageStunFrames <= 0)
			{
				THCharacter targetEnemy = null;
				Vector2 difference = Vector2.Zero;
				targetEnemy = GetTargetEnemy();
				if (targetEnemy != null)
				{
					difference = targetEnemy.GetPosition() - mPosition;
				}

				switch (mState)
				{
					case THSnareGrassState.IDLE:
						// Both range checks are strict, so a target exactly 16 units away on
						// either axis does not trigger the trap.
						if (targetEnemy != null &&
							Math.Abs(difference.X) < AGGRO_RANGE_X &&
							Math.Abs(difference.Y) < AGGRO_RANGE_Y)
						{
							mSprite.PlayAnimation("Attack", true);
							mState = THSnareGrassState.ATTACK;
						}
						break;
					case THSnareGrassState.ATTACK:

						// The key-frame check makes the sound play only on the update where the
						// FIRE frame is first reached, not on every update it stays shown.
						if (mSprite.GetKeyFrameIndex() != mSprite.GetPreviousFrameIndex() &&
							(mSprite.GetCurrentFrame()).mFrameFlags == THFrameFlags.FIRE)
						{
							PlayAdditionalSound("Attack", mPosition, 1.5f);
						}

						// There is no cooldown, so a target still in range on the next update
						// starts another attack at once.
						if (mSprite.IsFinished())
						{
							mSprite.PlayAnimation("Idle", true);
							mState = THSnareGrassState.IDLE;
						}
						break;
				}
			}

			base.UpdateInternal(elapsedFrames);
		}
	}
}
