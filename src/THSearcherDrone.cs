/*
 * A flying NPC that can optionally cloak, and that drives its ranged attacks through callbacks
 * hooked onto its THAIAction objects. The constructor sorts each RANGED_ATTACK action into a laser
 * or a projectile slot and assigns begin, execute and end handlers to it. Those handlers set the
 * shared counters mShotsRemaining, mFramesToNextShot and mLaserDuration, which UpdateInternal then
 * counts down. While cloaked, the drone fades toward full opacity during an attack and back toward
 * MIN_ALPHA afterwards, and Draw pushes that alpha to the sprite. A REVEAL hack ends cloaking for
 * good.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THSearcherDrone))]
	class THSearcherDrone : THAINPC
	{
		THAIAction mProjectileAction;
		THAIAction mLaserAction;

		/// <summary>
		/// These are set by the Execute handlers and counted down each frame in the EXECUTE branch
		/// of UpdateInternal.
		/// </summary>
		int mShotsRemaining;
		float mFramesToNextShot;
		float mLaserDuration;

		THNPCLaser mLaserWeapon;

		/// <summary>
		/// mVisible only picks the fade direction; mAlpha is the current opacity, which moves
		/// toward the limit that mVisible selects.
		/// </summary>
		bool mCloaking = false;
		bool mVisible = true;
		float mAlpha = MAX_ALPHA;

		const float MAX_ALPHA = 1.0f;
		const float MIN_ALPHA = 0.05f;
		/// <summary>
		/// With one elapsed frame per update, alpha changes by 1/60 each update, so a full fade
		/// from 0.05 to 1.0 takes about 57 frames.
		/// </summary>
		const float FADE_FRAMES = 60.0f;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THSearcherDrone", Create);
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THSearcherDrone(content, npcData, position, mapObject);
		}

		public THSearcherDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject) : base(content, npcData, position, mapObject)
		{
			mCloaking = mapObject.GetPropertyAsBool("Cloaking");

			// A cloaked drone starts at minimum opacity instead of fading out after it spawns.
			if (mCloaking)
			{
				mVisible = false;
				mAlpha = MIN_ALPHA;
			}

			List<THAIAction> actions = GetActions(THAIActionType.RANGED_ATTACK);

			// An action with any weapon type other than LASER is treated as the projectile attack;
			// if two actions share a type, the later one overwrites the earlier.
			for (int i = 0; i < actions.Count; i++)
			{
				if (actions[i].GetWeapon().GetWeaponType() == THWeaponType.LASER)
				{
					mLaserAction = actions[i];
					mLaserAction.OnBegin = BeginLaserAttack;
					mLaserAction.OnExecute = ExecuteLaserAttack;
					mLaserAction.OnEnd = EndLaserAttack;
					// The 'as' cast gives null when the weapon is not a THNPCLaser, which
					// DrawWeapons checks for.
					mLaserWeapon = mLaserAction.GetWeapon() as THNPCLaser;
				}
				else
				{
					mProjectileAction = actions[i];
					mProjectileAction.OnBegin = BeginProjectileAttack;
					mProjectileAction.OnExecute = ExecuteProjectileAttack;
					mProjectileAction.OnEnd = EndProjectileAttack;
				}
			}

			mSprite.PlayAnimation("Flap", true);
			mSprite.SetPosition(position);
		}

		internal override float GetEyeAngle()
		{
			return THUtil.GetAngleFromAimingAndFacing(THAimingDirs.DH, mFacing);
		}

		internal override void EnterIdle()
		{
			if (mState != THAINPCState.KNOCKBACK && !mIsTurning)
			{
				mSprite.PlayAnimation("Flap", false);
			}

			base.EnterIdle();
		}

		internal override void OnWalk()
		{
			if (!mIsTurning)
			{
				mSprite.PlayAnimation("Flap", false);
			}

			base.OnWalk();
		}

		private void BeginProjectileAttack(THAIAction action)
		{
			if (mCloaking)
            {
				mVisible = true;
            }
		}

		private void ExecuteProjectileAttack(THAIAction action)
		{
			mShotsRemaining = action.GetActionData().mShotsPerVolley;
			// Zero lets the first shot fire on the first EXECUTE update.
			mFramesToNextShot = 0;
		}

		private void EndProjectileAttack(THAIAction action)
		{
			if (mCloaking)
			{
				mVisible = false;
			}
		}

		private void BeginLaserAttack(THAIAction action)
		{
			if (mCloaking)
			{
				mVisible = true;
			}
			InterruptTurning();

			action.GetWeapon().GetFireSoundEffect().Play(action.GetWorldMuzzlePos());
		}

		private void ExecuteLaserAttack(THAIAction action)
		{
			mShotsRemaining = action.GetActionData().mShotsPerVolley;
			mLaserDuration = action.GetActionData().mShotDuration;
		}

		private void EndLaserAttack(THAIAction action)
		{
			if (mCloaking)
			{
				mVisible = false;
			}
		}

		public override void SetPosition(Vector2 position)
		{
			// Out-of-bounds positions are only logged; the position is still applied.
			if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().Contains(position))
			{
				THDebug.Print("Position is out of bound!");
			}
			base.SetPosition(position);
		}

        protected override void ApplyStatusHack(THHackEffect hack)
        {
            base.ApplyStatusHack(hack);

			// Clearing mCloaking stops both the fade in UpdateInternal and the alpha override in
			// Draw, so alpha is set directly here.
			if (hack.mData.mType == THHackEffectType.REVEAL)
			{
				mVisible = true;
				mCloaking = false;
				mAlpha = MAX_ALPHA;
                mSprite.SetAlpha(mAlpha);
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused)
			{
				if (mCloaking)
                {
					if (mVisible)
					{
						mAlpha += elapsedFrames / FADE_FRAMES;
                        if (mAlpha > MAX_ALPHA)
                        {
							mAlpha = MAX_ALPHA;
                        }
					}
                    else
					{
						mAlpha -= elapsedFrames / FADE_FRAMES;
						if (mAlpha < MIN_ALPHA)
						{
							mAlpha = MIN_ALPHA;
						}
					}
                }

				// While stunned, all state handling is skipped, but the cloak fade above still
				// runs.
				if (mDamageStunFrames == 0)
				{
					switch (mState)
					{
						case THAINPCState.JUMP:
							break;

						case THAINPCState.IDLE:
							// Because the key frame is checked only when a new frame starts, the
							// flap sound plays once per animation loop.
							if (mSprite.IsNewFrame() && mSprite.GetKeyFrameIndex() == 3)
							{
								PlayAdditionalSound("Flap", mPosition, 1f);
							}
							break;

						case THAINPCState.FLY:
							if (mSprite.IsNewFrame() && mSprite.GetKeyFrameIndex() == 3)
							{
								PlayAdditionalSound("Flap", mPosition, 1f);
							}
							break;

						case THAINPCState.ACTION:
						{
							THAIAction action = mAIComponent.GetNextAction();

							switch (action.GetActionState())
							{
								case THActionState.BEGIN:
									action.Execute();
									break;

								case THActionState.EXECUTE:
									if (action.GetWeapon().GetWeaponType() != THWeaponType.LASER)
									{
										if (mShotsRemaining > 0)
										{
											mFramesToNextShot -= elapsedFrames;

											if (mFramesToNextShot <= 0)
											{
												// If the target is lost mid-volley, the action ends
												// and finishes in the same update; the break leaves
												// the inner switch.
												if (mAIComponent.TargetEnemy == null)
												{
													mShotsRemaining = 0;
													action.End();
													action.Finish();
													break;
												}

												Vector2 targetPos = mAIComponent.TargetEnemy.mLastKnownBounds.mCenter;

												Vector2 muzzlePos = action.GetWorldMuzzlePos();

												Vector2 aimVector = targetPos - muzzlePos;
												aimVector.Normalize();

												THAIActionData data = action.GetActionData();
												// The aim is clamped to the action's turret angle
												// range relative to the current facing.
												THUtil.ClampAimingVector(aimVector, THUtil.DegreesToRadians(data.mMinTurretAngle), THUtil.DegreesToRadians(data.mMaxTurretAngle), mFacing, out aimVector);
												float fireAngle = THUtil.GetAngleFromVector(aimVector);

												action.GetWeapon().Fire(this, action.GetMuzzleName(), GetAllegiance(), fireAngle);
												// Adding the interval, rather than setting it,
												// carries over any overshoot: at -0.5 with 10 frames
												// per shot, the next shot is due in 9.5 frames.
												mFramesToNextShot += action.GetActionData().mFramesPerShot;
												mShotsRemaining--;
											}
										}
										else
										{
											// Once the volley is spent the action moves to END,
											// and the next update finishes it.
											action.End();
										}
									}

									else
									{
										// The laser branch only counts down the duration set in
										// ExecuteLaserAttack, then ends the action.
										mLaserDuration -= elapsedFrames;

										if (mLaserDuration <= 0)
										{
											action.End();
										}
									}
									break;

								case THActionState.END:
									action.Finish();
									break;
							}
						}
						break;
					}
				}
			}
			
			base.UpdateInternal(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			// While damage flash frames remain, the fade alpha is not applied, so the sprite's
			// alpha is left as it is.
			if (mCloaking && mDamageFlashFrames <= 0)
            {
				mSprite.SetAlpha(mAlpha);
			}
			base.Draw(spriteBatch, camera, effect);
		}

		public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
			// The laser's foreground layer is drawn before the base class draws the weapons.
			if (mLaserWeapon != null)
				mLaserWeapon.DrawFG(spriteBatch, camera);

			base.DrawWeapons(spriteBatch, camera);
		}
	}
}
