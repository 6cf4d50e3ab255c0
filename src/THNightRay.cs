/*
 * Simulates a creature that sits at its spawn point until Stroke launches it upward; it then
 * rises, slows under gravity and falls back to its starting height. While rising it moves directly
 * by its velocity. Once the velocity turns non-negative, it falls through room collision with its
 * box widened to cover any heroes mounted on it. Landing below the starting Y snaps it back and
 * clears mAirborne, so the next Stroke can launch it again.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THNightRay))]
	class THNightRay : THNPC
	{
		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("NightRay", new THNPCCreationDelegate(Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THNightRay(content, npcData, position);
		}

		private Vector2 mStartingPosition;
		private bool mAirborne;
		const float STROKE_SPEED = 4;
		const float MAX_Y_VEL = 1;
		/// <summary>
		/// The upward speed cap equals the launch speed, so a stroke starts at the fastest allowed
		/// rise, while the fall is capped at 1 per frame.
		/// </summary>
		const float MIN_Y_VEL = 0 - STROKE_SPEED;
		private const float GRAVITY = .05f;

		private const float STROKE_CHANCE = .5f;
		private const float DIRECTION_CHANGE_INTERVAL = 45;

		public THNightRay(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position)
		{
			mSprite.PlayAnimation("NightRayIdle", true);
			mPosition = position;
			mStartingPosition = position;
			mSprite.SetPosition(position);
			mVelocity = Vector2.Zero;
			mFacing = THFacingDirs.Right;
		}

		internal void Stroke()
		{
			// A stroke is ignored while airborne, so strokes don't stack mid-flight.
			if(!mAirborne)
			{
				mSprite.PlayAnimation("NightRayRise", true);
				mVelocity.Y = 0 - STROKE_SPEED;
				mVelocity.X = 0;
				mAirborne = true;
			}
		}

		public bool IsAirborne()
		{
			return mAirborne;
		}

		public override void Die()
		{
			base.Die();
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused)
			{
				if(mAirborne)
				{
					//update velocity based on which way the air needs to fall
					Vector2 prevVelocity = mVelocity;//for peak detection

					// With elapsedFrames of 1, a launch at -4 loses 0.05 per frame, peaks after 80
					// frames and rises about 158 pixels in total.
					mVelocity.Y += GRAVITY * elapsedFrames;
					mVelocity.Y = MathHelper.Clamp(mVelocity.Y, MIN_Y_VEL, MAX_Y_VEL);

					//set animation if we've peaked in a direction
					//falling
					if(prevVelocity.Y < 0 && mVelocity.Y >= 0)
					{
						mSprite.PlayAnimation("NightRayFall", true);
					}

					//collidey time

					//collision bounds for ground checks
					//also account for elevator platform + passengers
					THCollidable collision = GetLocalCollisionBounds();
					// Each mounted hero's world bounds are shifted into this NPC's local space and
					// unioned with its own box, so the ground check stops the whole stack and not
					// just the ray.
					if(mMountedHeroes != null && mMountedHeroes.Count >= 1)
					{
						RectangleF firstPassenger = mMountedHeroes[0].GetWorldCollisionBounds().CreateBoundingRect();
						firstPassenger.Location -= mPosition;
						RectangleF cumulativeWeight = collision.CreateBoundingRect();
						cumulativeWeight = RectangleF.Union(firstPassenger, cumulativeWeight);
						for(int i = 1; i < mMountedHeroes.Count; i++)
						{
							firstPassenger = mMountedHeroes[i].GetWorldCollisionBounds().CreateBoundingRect();
							firstPassenger.Location -= mPosition;
							cumulativeWeight = RectangleF.Union(firstPassenger, cumulativeWeight); 
						}
						collision.InitFromRectangle(cumulativeWeight);
					}

					if(mVelocity.Y < 0)
					{
						//no need for a rigorous physics call, just put us at our new offset
						mPosition += (mVelocity * elapsedFrames);
					}
					else
					{
						THCollisionResults groundResult;
						THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), mPosition, collision, mVelocity, elapsedFrames, false, out groundResult);

						mPosition.Y = groundResult.mNewPosition.Y;
						mVelocity.Y = groundResult.mNewVelocity.Y;
					}

					// Y grows downward, so passing below the start height counts as landing, and
					// the position is clamped back to it.
					if(mPosition.Y > mStartingPosition.Y)
					{
						//we've landed, HAM
						mPosition.Y = mStartingPosition.Y;
						mAirborne = false;
						mSprite.PlayAnimation("NightRayIdle", true);
					}
				}
			}

			base.UpdateInternal(elapsedFrames);
		}
	}
}
