/*
 * Runs the hero's hurt state. Init cancels attacks, grapples and ground riding, settles which side
 * the hit came from, and sets the starting vertical knockback. Each Update applies gravity and
 * horizontal knockback, resolves collision against the room, and follows any moving ground NPC. A
 * living hero leaves after the knockback timer expires: to IDLE or drone control if standing on
 * terrain, otherwise into a falling JUMP. A dead hero keeps falling until it lands on terrain,
 * then plays the death sound and animation and enters DEATH.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    internal class THHeroWoundState : THHeroState
    {
        /// <summary>
        /// This is the remaining duration of the hit reaction, in frames. It is decremented only
        /// while the hero is alive.
        /// </summary>
        public float mKnockbackFrames;

        /// <summary>
        /// These are the sides the hit came from. They decide which way the horizontal knockback
        /// pushes.
        /// </summary>
        public THCollisionDirs mCollisionDirs;

        private bool mKnockBack = false;

        private float mKnockbackSpeed = 0.0f;

        internal THHeroWoundState() : base(THHeroStates.WOUND)
        {
            this.mGrounded = false;
        }

        /// <summary>
        /// The speed is truncated to whole pixels wherever it is applied, so the default of 2.0
        /// pushes 2 pixels per frame. An upward kick is given only when knockback is on and the hit
        /// came from below; no knockback at all zeroes the velocity.
        /// </summary>
        public THCharacterState Init(THCharacter character, THCollisionDirs collisionDirs, bool knockBack, float knockBackFrames, float knockBackSpeed = 2.0f)
        {
			base.Init(character);

			this.mHero.SetGroundNPC(null);

			this.mHero.InterruptAttack();

			this.mHero.LockFacing(false);

			this.mKnockbackSpeed = knockBackSpeed;
			this.mKnockbackFrames = knockBackFrames;
			this.mCollisionDirs = collisionDirs;

			// A Trace that is swinging on a grapple is detached first, so the knockback does not
			// fight the swing.
			if(this.mHero is THTrace)
			{
				THTrace trace = this.mHero as THTrace;

				if(trace.mGrapple != null)
				{
					THTraceGrappleSwingState.Cleanup(trace);
				}
			}
			
			//without a direction, presume the damage is horizontal and comes from the facing side
			if(collisionDirs == THCollisionDirs.None)
			{
				if(this.mHero.mFacing == THFacingDirs.Left)
				{
					this.mCollisionDirs |= THCollisionDirs.Left;
				}
				else
				{
					this.mCollisionDirs |= THCollisionDirs.Right;
				}
			}

            this.mKnockBack = knockBack;

			Vector2 velocity = this.mHero.GetVelocity();

			if(this.mKnockBack == true)
			{
				if((collisionDirs & THCollisionDirs.Bottom) != 0)
				{
					velocity.Y = -(int)(this.mKnockbackSpeed);
				}
				else
				{
					velocity.Y = 0.0f;
				}
			}
			else
			{
				velocity = Vector2.Zero;
			}

			this.mHero.SetVelocity(velocity);

			return this;
        }

        public override THCharacterState Update(float elapsedFrames)
        {
			Vector2 velocity = new Vector2(0.0f,0.0f);

			//CALCULATE PHYSICS

			float gravity = this.mHero.GetGravity() * this.mHero.GetCurrentFieldEffect().GetDrag().Y;

			// A hit from the left pushes right (+speed). Any other direction pushes left.
			if(this.mKnockBack)
			{
				if((this.mCollisionDirs & THCollisionDirs.Left) != 0)
				{
					velocity.X = (int)(this.mKnockbackSpeed);
				}
				else
				{
					velocity.X -= (int)(this.mKnockbackSpeed);
				}
				
			}
			{
				velocity.Y = this.mHero.GetVelocity().Y + gravity * elapsedFrames;

				// The fall speed is capped at 5 pixels per frame, times the field's vertical drag.
				// The horizontal speed is then scaled by the horizontal drag.
				if(velocity.Y > 5.0f * this.mHero.GetCurrentFieldEffect().GetDrag().Y)
				{
					velocity.Y = 5.0f * this.mHero.GetCurrentFieldEffect().GetDrag().Y;
				}

				velocity.X = velocity.X * this.mHero.GetCurrentFieldEffect().GetDrag().X;
			}

			THCollisionResults results;

			Vector2 position = this.mHero.GetPosition();

			THRectanglePhysics.ComputeCharacterVersusRoomCollision(this.mHero,DalviLin.GetGameplay().GetCurrentRoom(),this.mHero.GetPosition(),this.mHero.GetLocalCollisionBounds(),velocity,elapsedFrames,false, out results);

			this.mHero.SetPosition(results.mNewPosition); 
			this.mHero.SetVelocity(results.mNewVelocity);

			Vector2 groundOffset = Vector2.Zero;

			position = this.mHero.GetPosition();

			// If the hero is standing on a moving NPC, the NPC's vertical offset is added so the
			// hero rides along.
			if(THRectanglePhysics.UpdateGroundNPC(DalviLin.GetGameplay().GetCurrentRoom(),position,this.mHero.GetLocalCollisionBounds().CreateBoundingRect(),ref groundOffset,this.mHero) == true)
			{
				position.Y += groundOffset.Y;
				this.mHero.SetPosition(position);
			}

			//handle death-falling off screen which resets
			if(this.mHero.IsAlive() == true)
			{
				mKnockbackFrames -= elapsedFrames;
				
				if(mKnockbackFrames <= 0.0f)
				{
					this.mHero.mSprite.SetFacing(this.mHero.mFacing);
					
					Vector2 elevatePosition = this.mHero.GetPosition();
					
					bool foundSurface = false;
					int tileIndex = -1;
					
					// Elevation onto terrain is attempted only when the collision reported floor
					// contact. A hero still airborne when the timer ends falls instead.
					if((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
					{
						foundSurface = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(),ref elevatePosition,this.mHero.GetLocalCollisionBounds().CreateBoundingRect(), false, false, out tileIndex, this.mHero);
					}					
					
					if(foundSurface == true)
					{ 
						this.mHero.SetPosition(elevatePosition);
						
						this.mHero.GetCurrentSurfaceEffect().PlayLandingExplosion(this.mHero);
						this.mHero.GetCurrentFieldEffect().PlayLandingExplosion(this.mHero);

						// Indra with drone control active returns to the drone control animation
						// instead of idling.
						if(this.mHero is THIndra)
						{
							THIndra indra = this.mHero as THIndra;

							if(indra.DroneControlActive() == true)
							{
								return indra.EnterDroneControlAnimation();
							}
						}

						this.mHero.PlayIdleAnim(true);
						
						return this.mHero.SetState(THHeroStates.IDLE);
					}
					else
					{
						THHeroJumpState jump = this.mHero.SetState(THHeroStates.JUMP) as THHeroJumpState;
						
						jump.Init(this.mHero,THJumpSubState.FALL,THJumpSourceState.DEFAULT);

						return jump;
					}
				}
			}
			else
			{
				if((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
				{
					RectangleF collisionRect = this.mHero.GetLocalCollisionBounds().CreateBoundingRect();
					
					collisionRect.Offset(this.mHero.GetPosition());
					
					Vector2 elevatePosition = this.mHero.GetPosition();
					
					int tileIndex;
					
					bool foundSurface = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(),ref elevatePosition,this.mHero.GetLocalCollisionBounds().CreateBoundingRect(), false, false, out tileIndex, this.mHero);
					
					// Without a surface to stand on, only the Y from the elevation attempt and the
					// pre-collision vertical speed are applied, and the death check repeats next
					// frame.
					if(foundSurface == false)
					{
						this.mHero.SetPosition(new Vector2(this.mHero.GetPosition().X,elevatePosition.Y));
						this.mHero.SetVelocity(new Vector2(this.mHero.GetVelocity().X,velocity.Y));
					}
					else
					{
						this.mHero.GetDeathSound().Play(this.mHero.GetPosition());
						
						this.mHero.mSprite.PlayAnimation("Death",true);

						THSaveData save = DalviLin.mGame.GetCurrentSave();

						//update deaths
						if(this.mHero.GetHeroType() == THHeroType.Indra || save.GetAvatarState() >= THAvatarState.TRAPPED_AS_DRONE)
						{
							save.mNumDeaths += 1;
						}
						
						return this.mHero.SetState(THHeroStates.DEATH);
					}
				}                
			}

            return this;
        }
    }
}
