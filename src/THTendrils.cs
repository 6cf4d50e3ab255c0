/*
 * Controls Trace's tendril turrets: a top and/or bottom aiming sprite, each contributing two
 * muzzles, that follow Trace's attachment point, flip and aim every frame. Holding Item1 at full
 * hit points, while Trace is not paused, makes them emerge and fire from alternating muzzles,
 * limited by a cooldown. Letting go starts a 600-frame countdown, after which they retract by
 * playing the emerge animation in reverse. Losing hit points retracts them at once. Draw skips
 * them once fully retracted.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    internal class THTendrils
	{
        #region Type Declarations

        /// <summary>
        /// EMERGED is the first member and therefore the default, so a new instance counts as
        /// emerged before any input.
        /// </summary>
        enum THTendrilsState
        {
            EMERGED,
            RETRACTING,
            RETRACTED,
        }

        #endregion

		private THTrace mTrace;	

		private THAimingSprite mTopSprite;
		private THAimingSprite mBottomSprite;

		THFacingDirs mFacing = THFacingDirs.Right;
		
		THTendrilsState mState;

		THWeapon mWeapon;

		float mFrameCount = 0.0f;
		/// <summary>
		/// After the fire button is released, the tendrils stay out for this many frames, then
		/// retract.
		/// </summary>
		const float NUM_RETRACT_FRAMES = 600.0f;

		/// <summary>
		/// Two muzzles per enabled sprite give 2 or 4, which sets the length of the firing
		/// rotation.
		/// </summary>
		int mNumMuzzles = 2;
		int mCurrentMuzzle = 0;
		float mCoolDownTicks = 0.0f;

		public THTendrils(ContentManager content, THTrace trace, bool top, bool bottom)
		{
			this.mTrace = trace;

			Reinitialize(content,top,bottom);

			this.mFacing = trace.GetFacing();

			this.mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("TendrilsDefault");
		}

		/// <summary>
		/// The muzzle count is rebuilt from the flags on every call. A sprite is created only if
		/// missing, and it starts in whatever pose matches the current state. Emerged plays the
		/// idle loop. Retracted sits hidden and paused on the emerge animation. Retracting plays
		/// the emerge animation in reverse.
		/// </summary>
		internal void Reinitialize(ContentManager content, bool top, bool bottom)
		{
			this.mNumMuzzles = 0;
			if(top)
			{
				if(this.mTopSprite == null)
				{
					this.mTopSprite = new THAimingSprite(content,@"Content/Art/Sprites/Packed/Tendrils.xml");

					if(this.mState == THTendrilsState.EMERGED)
					{
						this.mTopSprite.PlayAnimation("TendrilsIdleTop",true);
						this.mTopSprite.SetPaused(false);
						this.mTopSprite.SetVisible(true);
					}
					else if(this.mState == THTendrilsState.RETRACTED)
					{
						this.mTopSprite.PlayAnimation("TendrilsEmergeTop",true);
						this.mTopSprite.SetPaused(true);
						this.mTopSprite.SetVisible(false);
					}
					else if(this.mState == THTendrilsState.RETRACTING)
					{
						this.mTopSprite.SetReverse(true);
						this.mTopSprite.PlayAnimation("TendrilsEmergeTop",true);
						this.mTopSprite.SetPaused(false);
						this.mTopSprite.SetVisible(true);
					}

					this.mTopSprite.SetFlip(this.mTrace.GetSprite().GetFlip());
					this.mTopSprite.SetAiming(this.mTopSprite.GetAiming());
					this.mTopSprite.SetPosition(this.mTrace.GetSprite().GetAttachmentPoint(1));
				}

				this.mNumMuzzles += 2;
			}

			if(bottom)
			{
				if(this.mBottomSprite == null)
				{
					this.mBottomSprite = new THAimingSprite(content,@"Content/Art/Sprites/Packed/Tendrils.xml");

					if(this.mState == THTendrilsState.EMERGED)
					{
						this.mBottomSprite.PlayAnimation("TendrilsIdleBottom",true);
						this.mBottomSprite.SetPaused(false);
						this.mBottomSprite.SetVisible(true);
					}
					else if(this.mState == THTendrilsState.RETRACTED)
					{
						this.mBottomSprite.PlayAnimation("TendrilsEmergeBottom",true);
						this.mBottomSprite.SetPaused(true);
						this.mBottomSprite.SetVisible(false);
					}
					else if(this.mState == THTendrilsState.RETRACTING)
					{
						this.mBottomSprite.SetReverse(true);
						this.mBottomSprite.PlayAnimation("TendrilsEmergeBottom",true);
						this.mBottomSprite.SetPaused(false);
						this.mBottomSprite.SetVisible(true);
					}

					this.mBottomSprite.SetFlip(this.mTrace.GetSprite().GetFlip());
					this.mBottomSprite.SetAiming(this.mBottomSprite.GetAiming());
					this.mBottomSprite.SetPosition(this.mTrace.GetSprite().GetAttachmentPoint(1));
				}
				
				this.mNumMuzzles += 2;
			}
		}

		internal void Update(float elapsedFrames)
		{
			// With no muzzles counted, the sprites are neither moved nor animated, and nothing
			// fires.
			if(this.mNumMuzzles == 0)
			{
				return;
			}

			if(this.mTopSprite != null)
			{
				this.mTopSprite.SetPosition(this.mTrace.GetSprite().GetAttachmentPoint(1));
				this.mTopSprite.SetFlip(this.mTrace.GetSprite().GetFlip());
				this.mTopSprite.SetAiming(((THAimingSprite)this.mTrace.GetSprite()).GetAiming());

				this.mTopSprite.Update(elapsedFrames);
			}

			if(this.mBottomSprite != null)
			{
				this.mBottomSprite.SetPosition(this.mTrace.GetSprite().GetAttachmentPoint(1));
				this.mBottomSprite.SetFlip(this.mTrace.GetSprite().GetFlip());
				this.mBottomSprite.SetAiming(((THAimingSprite)this.mTrace.GetSprite()).GetAiming());
				
				this.mBottomSprite.Update(elapsedFrames);
			}

			this.mCoolDownTicks -= elapsedFrames;
			if(this.mCoolDownTicks < 0.0f)
			{
				this.mCoolDownTicks = 0.0f;
			}

			// Firing requires hit points exactly at their maximum.
			bool hitPointsMaxed = DalviLin.mGame.GetCurrentSave().GetHitPoints() == DalviLin.mGame.GetCurrentSave().GetMaxHitPoints();
			THInput input = DalviLin.GetGameplay().GetHero().GetInput();

			if(hitPointsMaxed == true && input.ActionDown(THInputActions.Item1) == true && this.mTrace.GetPaused() == false)
			{
				// Every frame the button is held, the retract countdown is reset to the full 600
				// frames.
				this.mFrameCount = NUM_RETRACT_FRAMES;

				if(this.mState != THTendrilsState.EMERGED)
				{
					this.mState = THTendrilsState.EMERGED;
					
					// Emerging plays the forward emerge animation and queues the idle loop to
					// follow it.
					if(this.mTopSprite != null)
					{
						this.mTopSprite.SetReverse(false);
						this.mTopSprite.PlayAnimation("TendrilsEmergeTop",true);
						this.mTopSprite.QueueAnimation("TendrilsIdleTop",0);
						this.mTopSprite.SetPaused(false);
						this.mTopSprite.SetVisible(true);
					}
					
					if(this.mBottomSprite != null)
					{
						this.mBottomSprite.SetReverse(false);
						this.mBottomSprite.PlayAnimation("TendrilsEmergeBottom",true);
						this.mBottomSprite.QueueAnimation("TendrilsIdleBottom",0);
						this.mBottomSprite.SetPaused(false);
						this.mBottomSprite.SetVisible(true);
					}

					DalviLin.mGame.mAudio.mTendrilsEmergeSound.Play(this.mTrace.GetPosition());
				}

				// A hero facing left passes a 180° base angle, converted to radians for the
				// weapon.
				float facingOffset = 0.0f;
				if(this.mTrace.GetFacing() == THFacingDirs.Left)
				{
					facingOffset = 180.0f;
				}

				if(this.mCoolDownTicks <= 0.0f)
				{
					//alternate between muzzles
					
					if(this.mTopSprite != null && this.mBottomSprite != null)
					{
						// With both sprites the four-step rotation is: top Muzzle0, bottom
						// Muzzle1, top Muzzle1, bottom Muzzle0. This alternates between the
						// sprites on every shot.
						switch(this.mCurrentMuzzle)
						{
							case 0:
							mWeapon.Fire(this.mTrace,this.mTopSprite,"Muzzle0",this.mTrace.GetAllegiance(),MathHelper.ToRadians(facingOffset));
							break;
							case 1:
							mWeapon.Fire(this.mTrace,this.mBottomSprite,"Muzzle1",this.mTrace.GetAllegiance(),MathHelper.ToRadians(facingOffset));
							break;
							case 2:
							mWeapon.Fire(this.mTrace,this.mTopSprite,"Muzzle1",this.mTrace.GetAllegiance(),MathHelper.ToRadians(facingOffset));
							break;
							case 3:
							mWeapon.Fire(this.mTrace,this.mBottomSprite,"Muzzle0",this.mTrace.GetAllegiance(),MathHelper.ToRadians(facingOffset));
							break;
						}
					}
					else
					{
						THAimingSprite sprite = null;
						if(this.mTopSprite != null)
						{
							sprite = this.mTopSprite;
						}
						else
						{
							sprite = this.mBottomSprite;
						}

						switch(this.mCurrentMuzzle)
						{
							case 0:
							mWeapon.Fire(this.mTrace,sprite,"Muzzle0",this.mTrace.GetAllegiance(),MathHelper.ToRadians(facingOffset));
							break;
							case 1:
							mWeapon.Fire(this.mTrace,sprite,"Muzzle1",this.mTrace.GetAllegiance(),MathHelper.ToRadians(facingOffset));
							break;
						}  
					}

					// With four muzzles the cooldown is cut to 67%. Example: a cooldown of 30
					// becomes 20.1 frames.
					if(this.mNumMuzzles == 2)
					{
						this.mCoolDownTicks = this.mWeapon.GetCoolDown();
					}
					else if(this.mNumMuzzles == 4)
					{
						//go a little bit faster with two guns
						this.mCoolDownTicks = this.mWeapon.GetCoolDown() * 0.67f; 
					}
					
					this.mCurrentMuzzle = (this.mCurrentMuzzle + 1) % this.mNumMuzzles;
				}
			}
			else if(this.mState == THTendrilsState.EMERGED)
			{
				this.mFrameCount -= elapsedFrames;
				// Both timer expiry and any loss of hit points trigger the retraction.
				if(this.mFrameCount < 0.0f || hitPointsMaxed == false)
				{
					this.mState = THTendrilsState.RETRACTING;
					if(this.mTopSprite != null)
					{
						this.mTopSprite.SetReverse(true);
						this.mTopSprite.PlayAnimation("TendrilsEmergeTop",true);
						this.mTopSprite.SetVisible(true);
					}
					if(this.mBottomSprite != null)
					{
						this.mBottomSprite.SetReverse(true);
						this.mBottomSprite.PlayAnimation("TendrilsEmergeBottom",true);
						this.mBottomSprite.SetVisible(true);
					}

					DalviLin.mGame.mAudio.mTendrilsRetractSound.Play(this.mTrace.GetPosition());
				}
			}
			else if(this.mState == THTendrilsState.RETRACTING)
			{
				// The state becomes RETRACTED as soon as either sprite's reverse animation
				// finishes. The finished sprite is hidden and paused.
				if(this.mTopSprite != null && this.mTopSprite.IsFinished() == true)
				{
					this.mState = THTendrilsState.RETRACTED;
					this.mTopSprite.SetVisible(false);	
					this.mTopSprite.SetPaused(true);
				}
				if(this.mBottomSprite != null && this.mBottomSprite.IsFinished() == true)
				{
					this.mState = THTendrilsState.RETRACTED;
					this.mBottomSprite.SetVisible(false);
					this.mBottomSprite.SetPaused(true);
				}
			}

		}

		/// <summary>
		/// Both sprites share one sprite batch, using the game's sprite effect, non-premultiplied
		/// blending and point sampling.
		/// </summary>
		internal void Draw(SpriteBatch spriteBatch, THCamera camera)
		{
			if(this.mState != THTendrilsState.RETRACTED)
			{
				{
					if(this.mTopSprite != null || this.mBottomSprite != null)
					{
						Effect baseEffect = DalviLin.mGame.GetSpriteEffect();
						
						spriteBatch.Begin(SpriteSortMode.Deferred,BlendState.NonPremultiplied,SamplerState.PointClamp,DepthStencilState.None,RasterizerState.CullNone,baseEffect);
						
						if(this.mTopSprite != null)
						{
							this.mTopSprite.Draw(spriteBatch);
						}
						if(this.mBottomSprite != null)
						{
							this.mBottomSprite.Draw(spriteBatch);
						}
						
						spriteBatch.End();
					}
				}
			}
		}
    }
}
