/*
 * Runs the hero's wall-climb state. Init snaps the hero to a whole-pixel Y, records where the
 * sprite's "GrabPoint" attachment starts, and zeroes velocity. Each Update first checks for a jump
 * press, which leaves the wall. In GRAB it waits for the grab animation to finish. In CONTINUOUS
 * it turns up/down input into a climb speed, probes tiles at the hands and feet to decide whether
 * the move is allowed, and drains stamina while going up. Both paths end in
 * ComputeStateBasedOnPosition. That method hands off to a ledge grab, or scrubs the paused climb
 * animation to match vertical travel.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	internal class THHeroWallClimbState : THHeroState
    {
		/// <summary>
		/// Only GRAB and CONTINUOUS have Update cases and are ever assigned in the methods here;
		/// the hand sub-states are declared but never reached by this code.
		/// </summary>
		enum THClimbSubState : int
		{
			GRAB = 0,
			RIGHTHAND_REACH,
			RIGHTHAND_IDLE,
			LEFTHAND_REACH,
			LEFTHAND_IDLE,
			CONTINUOUS
		};
		
		private THClimbSubState mSubState = THClimbSubState.RIGHTHAND_IDLE;


		private Vector2 mStartGrabPoint;

		/// <summary>
		/// Update reads this into a local and resets it each frame, so nothing carries over between
		/// frames.
		/// </summary>
		private bool mPressingAwayFromLedge = false;

		/// <summary>
		/// The climb speed is in pixels per frame. Negative means up (screen Y grows downward),
		/// positive means down, and zero means hanging still. The sign picks the ClimbUp or
		/// ClimbDown animation.
		/// </summary>
		private float mClimbSpeed = 0.0f;

		internal THHeroWallClimbState() : base(THHeroStates.WALLCLIMB)
        {
            this.mGrounded = false;
        }

		/// <summary>
		/// While climbing, only weapons of type HACK can be fired; every other weapon is refused.
		/// </summary>
		public override bool CanFire(THWeapon weapon)
		{
			if(weapon.GetWeaponType() != THWeaponType.HACK)
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// This is the vertical distance, in pixels, that plays one full climb animation cycle.
		/// ComputeStateBasedOnPosition wraps travel into the range 0..31 with it.
		/// </summary>
		private const float PIXELS_PER_CYLE = 32.0f;
		private const float MAX_CLIMB_SPEED = 0.75f;
		private const float MIN_CLIMB_SPEED = 0.5f;
		private const float TOTAL_IDLE_FRAMES = 5.0f;
		/// <summary>
		/// This is half the side of the square searched for ledges around the grab point. With 4
		/// the box is 8x8. It is also the travel distance that re-enables ledge detection after
		/// arriving from a ledge hang.
		/// </summary>
		private const float LEDGE_DETECT_RADIUS = 4.0f;
		
		public override THCharacterState Init(THCharacter character)
		{
			// The base-class entry point treats the climb as starting from the wall itself, not
			// from a ledge hang.
			return this.Init (character, false);
		}

		/// <summary>
		/// While true, ledge detection is suppressed. Otherwise the ledge the hero just climbed
		/// down from would be grabbed again right away.
		/// </summary>
		private bool mFromLedgeHang = false;

        /// <summary>
        /// Coming from a ledge hang skips the WallGrab animation and the landing effect, because
        /// the ledge state's animation is already playing. Both paths start in GRAB. Facing is
        /// locked until a jump or a stamina-out fall unlocks it.
        /// </summary>
        public THCharacterState Init(THCharacter character, bool fromLedgeHang)
        {
			base.Init(character);
			
			this.mHero.LockFacing(true);

			this.mPressingAwayFromLedge = false;

			this.mFromLedgeHang = fromLedgeHang;

			Vector2 holderPosition = this.mHero.GetPosition();
			// Truncating Y to a whole pixel keeps the start grab point and the later integer cycle
			// math aligned to pixels.
			holderPosition.Y = (int)holderPosition.Y;

			if(fromLedgeHang == true)
			{
				this.mSubState = THClimbSubState.GRAB;
			}
			else
			{
				this.mHero.mSprite.PlayAnimation("WallGrab",true);
				this.mSubState = THClimbSubState.GRAB;
				// Surface effects are refreshed before PlayLanding so that the sound and visual
				// belong to the wall actually grabbed.
				this.mHero.ComputeFieldAndSurfaceEffects(DalviLin.GetGameplay().GetCurrentRoom(),DalviLin.GetGameplay().GetCurrentTileMapGroup());
				this.mHero.GetCurrentSurfaceEffect().PlayLanding(this.mHero.GetPosition());
			}

			Vector2 offset = this.mHero.mSprite.GetAttachmentOffset("GrabPoint");
			Vector2 grabPoint = holderPosition + offset;

			this.mStartGrabPoint = grabPoint;
			this.mHero.SetPosition(holderPosition);
			this.mHero.SetVelocity(new Vector2(0.0f,0.0f));

			return this;
        }

		/// <summary>
		/// The climb pauses the sprite to scrub frames by hand, so leaving the state unpauses it.
		/// Otherwise the next state's animation would stay frozen.
		/// </summary>
		public override void OnExit(THCharacterState newState = null)
		{
			this.mHero.mSprite.SetPaused(false);
			base.OnExit (null);
		}

		private THCharacterState ComputeStateBasedOnPosition(float elapsedFrames)
		{
			Vector2 offset = this.mHero.mSprite.GetAttachmentOffset("GrabPoint");
			Vector2 grabPoint = this.mHero.GetPosition() + offset;
			// cmp.Y is the vertical distance travelled since Init. Negative means the hero has
			// climbed up.
			Vector2 cmp = grabPoint - this.mStartGrabPoint;

			float diff = (float)Math.Abs(cmp.Y);

			THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

			if(this.mFromLedgeHang == true)
			{
				// Once the grab point has moved more than 4 pixels from where the ledge hang
				// began, the flag clears and ledges can be detected again.
				if(diff > THHeroWallClimbState.LEDGE_DETECT_RADIUS)
				{
					this.mFromLedgeHang = false;
					//don't detect ledges when usings fromledgehang animation
					//wait until we hit some threshold away from grabpoint to consider it having no conflict with the actualhang
				}
			}

			if(this.mFromLedgeHang == false)
			{
				Vector2 ledge;

				int startRayAngle;
				float ledgeAngle;

				// The search is an 8x8 box centred on the grab point, in the hero's facing
				// direction. If a ledge is found, control passes to LEDGEGRAB with the FROMCLIMB
				// sub-state, and that state's Init result is returned in place of this one.
				if(tileMapGroup.GetNearestLedge(grabPoint,this.mHero.GetFacing(),new RectangleF(grabPoint.X - LEDGE_DETECT_RADIUS,grabPoint.Y - LEDGE_DETECT_RADIUS,LEDGE_DETECT_RADIUS * 2.0f, LEDGE_DETECT_RADIUS * 2.0f),out ledge,out startRayAngle,out ledgeAngle,3,false,512.0f) == true)
				{
					THHeroLedgeGrabState ledgeGrab = this.mHero.SetState(THHeroStates.LEDGEGRAB) as THHeroLedgeGrabState;
					this.mHero.mSprite.SetPaused(false);
					this.mHero.mSprite.PlayAnimation("ClimbToLedgeHang",true);
					return ledgeGrab.Init(this.mHero,ledge,startRayAngle,null, THLedgeGrabSubState.FROMCLIMB);
				}
			}

			// C# % keeps the sign of the dividend, so negative travel is wrapped back into 0..31.
			// Example: cmp.Y = -40 gives -40 % 32 = -8, then -8 + 32 = 24.
			int grabY = (int)cmp.Y % (int)PIXELS_PER_CYLE;

			if(grabY < 0)
			{
				grabY += (int)(PIXELS_PER_CYLE);
			}

			this.mSubState = THClimbSubState.CONTINUOUS;

				// If the speed is zero, the previous animation stays selected. The hero then
				// freezes on the frame matching its current height.
				if(mClimbSpeed < 0.0f)
				{
					this.mHero.mSprite.PlayAnimation("ClimbUp",true);
				}
				else if(mClimbSpeed > 0.0f)
				{
					this.mHero.mSprite.PlayAnimation("ClimbDown",true);
				}

			this.mHero.mSprite.SetPaused(true);

			this.SetKeyFrameBasedOnY(grabY,elapsedFrames);

			// When the hero is still, the time spent on an unchanged key frame is accumulated.
			// Once it reaches that frame's delay, the unlooped ClimbIdle animation is played. Any
			// frame change resets the counter.
			if(mClimbSpeed == 0.0f)
			{
				THSprite currentSprite = (THSprite)this.mHero.GetSprite();
				if(currentSprite.GetPreviousFrameIndex() == currentSprite.GetKeyFrameIndex())
				{
					mCurrentKeyFrameCount += elapsedFrames;
					if(mCurrentKeyFrameCount >= currentSprite.GetCurrentFrame().mDelay)
					{
						this.mHero.mSprite.PlayAnimation("ClimbIdle",false);
					}
				}
				else
				{
					mCurrentKeyFrameCount = 0.0f;
				}
			}

			return this;
		}

		private float mCurrentKeyFrameCount = 0.0f;

		/// <summary>
		/// This maps a 0..31 pixel phase to a frame. The phase is inverted with (32 - y) % 32, so
		/// phase 0 stays at 0 and phase 24 becomes 8. Then 8 / 32 = 0.25 of the animation's
		/// duration is converted to a key frame index and set directly. Climbing up therefore
		/// advances the animation.
		/// </summary>
		private void SetKeyFrameBasedOnY(float grabY, float elapsedFrames)
		{
			THSprite currentSprite = (THSprite)(this.mHero.mSprite);

			float duration = currentSprite.GetDuration();

			grabY = grabY % (int)PIXELS_PER_CYLE;

			grabY = PIXELS_PER_CYLE - grabY;

			grabY = grabY % PIXELS_PER_CYLE;

			float percentAlongCycle = (float)grabY / (float)PIXELS_PER_CYLE;

			percentAlongCycle = duration * percentAlongCycle;

			int keyFrameIndex = currentSprite.ElapsedFramesToKeyFrame(percentAlongCycle);

			int currentKeyFrameIndex = keyFrameIndex;

			int keyFrameCount = currentSprite.GetKeyFrameCount();

			currentSprite.SetFrameIndex(keyFrameIndex);
		}

		public override THCharacterState Update(float elapsedFrames)
        {
			bool pressingAwayFromLedge = this.mPressingAwayFromLedge;

			this.mPressingAwayFromLedge = false;

			// Holding LockPosition blocks jumping off the wall entirely.
			if(this.mHero.GetInput().ActionDown(THInputActions.LockPosition) == false &&
			   	this.mHero.GetInput().ActionDepressed(THInputActions.Jump) == true)
			{
				THFacingDirs oldFacing = this.mHero.GetFacing();
				this.mHero.LockFacing(false);
				this.mHero.mSprite.SetPaused(false);

				// A remaining stamina of 0.11 or less is drained to exactly zero, which forces the
				// fall branch below.
				if(this.mHero.GetStaminaPoints() <= 0.11f)
				{
					this.mHero.SubtractStaminaPoints(this.mHero.GetStaminaPoints());
				}

				// The order of checks matters here. Holding Down or having no stamina drops the
				// hero. Pressing away from the wall the hero faces gives a wall jump. Any other
				// jump press is treated as a ledge jump. All three unlock facing first, so the
				// jump can turn the hero.
				if(this.mHero.GetInput().ActionDown(THInputActions.Down) == true ||
					this.mHero.GetStaminaPoints() <= 0.0f) //fall
				{
					THHeroJumpState jump2 = (THHeroJumpState)this.mHero.SetState(THHeroStates.JUMP);
					
					return jump2.Init(this.mHero,THJumpSubState.FALL,THJumpSourceState.DEFAULT);
				}
				else if((this.mHero.GetInput().ActionDown(THInputActions.Right) == true && oldFacing == THFacingDirs.Left) ||
					(this.mHero.GetInput().ActionDown(THInputActions.Left) == true && oldFacing == THFacingDirs.Right))
				{
					THHeroJumpState jump2 = (THHeroJumpState)this.mHero.SetState(THHeroStates.JUMP);
					
					return jump2.Init(this.mHero,THJumpSubState.STARTJUMP,THJumpSourceState.JUMPING_OFF_WALL);
				}
				else //normal jump
				{			
					THHeroJumpState jump2 = (THHeroJumpState)this.mHero.SetState(THHeroStates.JUMP);
					
					return jump2.Init(this.mHero,THJumpSubState.LEDGEJUMP,THJumpSourceState.JUMPING_OFF_WALL);
				}
			}

			Vector2 position = this.mHero.GetPosition();

			switch(this.mSubState)
			{
				case THClimbSubState.GRAB:
				{
					// The GRAB sub-state holds still until the one-shot grab animation ends. It
					// then picks the first climb animation from the held direction and switches
					// into CONTINUOUS through ComputeStateBasedOnPosition.
					if(this.mHero.mSprite.IsFinished() == true)
					{
						this.mHero.mSprite.SetPaused(true);

						if(this.mHero.GetInput().ActionDown(THInputActions.Up))
						{
							this.mHero.mSprite.PlayAnimation("ClimbUp",true);
						}
						else if(this.mHero.GetInput().ActionDown(THInputActions.Down))
						{
							this.mHero.mSprite.PlayAnimation("ClimbDown",true);
						}
						else
						{
							this.mHero.mSprite.PlayAnimation("ClimbIdle",false);
						}
						return this.ComputeStateBasedOnPosition(elapsedFrames);
					}
				}
				break;
				case THClimbSubState.CONTINUOUS:
				{
					float climbSpeed = this.mClimbSpeed;
					if(this.mHero.GetInput().ActionDown(THInputActions.Up) == true)
					{
						// The analog value blends the speed between MIN and MAX. Example: an input
						// of 0.6 gives 0.5 + 0.25 * 0.6 = 0.65 pixels per frame, negated for
						// upward movement.
						mClimbSpeed = -MathHelper.Lerp(MIN_CLIMB_SPEED,MAX_CLIMB_SPEED,this.mHero.mInput.GetAnalogValue(THInputActions.Up));
					}
					else if(this.mHero.GetInput().ActionDown(THInputActions.Down) == true)
					{
						mClimbSpeed = MathHelper.Lerp(MIN_CLIMB_SPEED,MAX_CLIMB_SPEED,this.mHero.mInput.GetAnalogValue(THInputActions.Down));
					}
					else
					{
						mClimbSpeed = 0.0f;
					}

					Vector2 velocity = new Vector2(0.0f,mClimbSpeed);

					position += velocity * elapsedFrames;

					Vector2 offset = this.mHero.mSprite.GetAttachmentOffset("GrabPoint");
					Vector2 grabPoint = position + offset;

					// There are two probe columns. The vertical probes use the hero's own X at the
					// grab height, and 4 pixels below the base position. grabPos and basePos sit
					// in the wall column at hand and foot height. When facing left, the wall
					// column is shifted one pixel left.
					Vector2 verticalGrabPos = new Vector2(position.X,grabPoint.Y);
					Vector2 verticalBasePos = new Vector2(position.X,position.Y + 4.0f);

					Vector2 grabPos = grabPoint;
					Vector2 basePos = new Vector2(grabPoint.X,position.Y);

					if(this.mHero.GetFacing() == THFacingDirs.Left)
					{
						grabPos.X--;
						basePos.X--;
					}

					bool stop = false;
					THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
					//check if new grab position is on tile, or if we are too close to the platform, even if the platform is passable. detect spot where the feet are to make sure we can't climb

					if(tileMapGroup.GetPointPassableOrPlatform(grabPos) == true) //we are going to climb too far
					{
						this.mFromLedgeHang = false;
						stop = true;
					}

					int tileIndex;

					// Going up requires open space above the hero, at the hero's X and grab
					// height. The tile under the hands must also have a SQUARE collision shape, so
					// sloped or odd tiles stop the climb.
					if(velocity.Y < 0.0f) //going up
					{
						if(tileMapGroup.GetPointPassableOrPlatform(verticalGrabPos) == false)
						{
							stop = true;
						}
						else
						{
							tileIndex = tileMapGroup.GetTileIndexAtPixel(grabPos.X,grabPos.Y);
							if(tileMapGroup.GetCollisionShape(tileIndex) != THTileCollisionShape.SQUARE)
							{
								stop = true;
							}
						}
					}
					else if(velocity.Y > 0.0f)  //going down
					{
						if(tileMapGroup.GetPointPassableOrPlatform(verticalBasePos) == false)
						{
							stop = true;
						}
						else if(tileMapGroup.GetPointPassableOrPlatform(basePos) == true)
						{
							stop = true;
						}
						else
						{
							tileIndex = tileMapGroup.GetTileIndexAtPixel(basePos.X,basePos.Y);
							if(tileMapGroup.GetCollisionShape(tileIndex) != THTileCollisionShape.SQUARE)
							{
								stop = true;
							}
						}
					}

					// A blocked move leaves the position unchanged and zeroes the speed.
					// ComputeStateBasedOnPosition then sees a still hero and can start the idle
					// timer.
					if(stop == false)
					{
						mHero.SetPosition(position);
					}
					else
					{
						mClimbSpeed = 0.0f;
					}

					if(this.mHero.GetStaminaPoints() <= 0.0f)
					{
						this.mHero.LockFacing(false);
						THHeroJumpState jump2 = (THHeroJumpState)this.mHero.SetState(THHeroStates.JUMP);

						return jump2.Init(this.mHero,THJumpSubState.FALL,THJumpSourceState.DEFAULT);
					}

					// Only upward climbing costs stamina, at the climb speed per frame. Example:
					// 0.65 * 1 frame = 0.65 stamina. Descending and hanging are free.
					float changeScale = 0.0f;
					if(this.mClimbSpeed < 0.0f)
					{
						changeScale = -this.mClimbSpeed;
					}

					this.mHero.SubtractStaminaPoints(changeScale * elapsedFrames);

					return this.ComputeStateBasedOnPosition(elapsedFrames);
				}
			}

            return this;
        }
    }
}
