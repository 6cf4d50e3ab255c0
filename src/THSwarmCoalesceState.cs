/*
 * Animates a nano swarm leaving a spawn rectangle and gathering into a character. Initialize
 * spawns the swarm in the rectangle, attaches a THVortexSwarmPlugin to its buffer, writes swarm
 * colours to the shared Indra effect and starts the buzz sound. Update then moves through three
 * timed substates, reshaping the vortex each frame: RISE_FROM_VESSEL stretches it from the
 * rectangle to the spin points, SPIN_IN_PLACE holds it, and COALESCE draws it into the character
 * while the sound swells and the room may dim. At the end the swarm is cleared, the plugin
 * removed, the character shown and mFinished set.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	class THSwarmCoalesceState : DalviLinState
	{
		enum THSwarmCoalesceSubState
		{
			RISE_FROM_VESSEL,
			SPIN_IN_PLACE,
			COALESCE,
		}

		private THSwarmCoalesceSubState mSubState;

		/// <summary>
		/// Durations in frames; the constructor overwrites these defaults.
		/// </summary>
		private float				mRiseDuration = 120;
		private float				mSpinDuration = 120;
		private float				mCoalesceDuration = 180;

		private float				mFrameCount;

		private THCharacter			mCharacter;
		/// <summary>
		/// Kept so that COALESCE makes the character visible only when the constructor hid it.
		/// </summary>
		private bool				mCharacterStartsVisible;

		private RectangleF			mSwarmSpawnBounds;

		private Vector2				mSpinTopPoint;
		private Vector2				mSpinBottomPoint;

		private float				mSpinTopRadius;
		private float				mSpinBottomRadius;

		private Color				mStartColor;
		private Color				mEndColor;

		private float				mStartColorAmount;
		private float				mEndColorAmount;

		private THNanoSwarm			mSwarm;
		private THVortexSwarmPlugin mVortexPlugin;

		private THSoundEffect		mBuzzSound;
		private Vector2				mRiseCenter;

		/// <summary>
		/// Fraction of room brightness removed by the end of COALESCE; 0 leaves the room untouched.
		/// </summary>
		private float				mDimRoomAmount;

		/// <summary>
		/// coalesceSound defaults to null, but Initialize calls into mBuzzSound directly, so a
		/// sound must come from here or from SetBuzzSound before Initialize runs.
		/// </summary>
		public THSwarmCoalesceState(THCharacter character, THNanoSwarm swarm, bool charStartsVisible, RectangleF swarmSpawnBounds, Vector2 spinTopPoint, Vector2 spinBottomPoint, float spinTopRadius, float spinBottomRadius, float riseDuration, float spinDuration, float coalesceDuration, Color startColor, float startColorAmount, Color endColor, float endColorAmount, float dimRoomAmount = 0, THSoundEffect coalesceSound = null)
		{
			mCharacter = character;
			mSwarm = swarm;
			mCharacterStartsVisible = charStartsVisible;
			character.SetVisible(charStartsVisible);
			mSwarmSpawnBounds = swarmSpawnBounds;

			mSpinTopPoint = spinTopPoint;
			mSpinBottomPoint = spinBottomPoint;

			mSpinTopRadius = spinTopRadius;
			mSpinBottomRadius = spinBottomRadius;

			mRiseDuration = riseDuration;
			mSpinDuration = spinDuration;
			mCoalesceDuration = coalesceDuration;

			mStartColor = startColor;
			mStartColorAmount = startColorAmount;

			mEndColor = endColor;
			mEndColorAmount = endColorAmount;

			mDimRoomAmount = dimRoomAmount;
			mBuzzSound = coalesceSound;

		}

		internal void SetBuzzSound(THSoundEffect buzzSound)
		{
			mBuzzSound = buzzSound;
		}

		public override void Initialize()
		{
			// The sound starts silent at pitch 1 from the rectangle centre; RISE raises its volume
			// to 0.5.
			mBuzzSound.SetVolume(0);
			mBuzzSound.SetPitch(1);
			mRiseCenter = mSwarmSpawnBounds.Center;
			mBuzzSound.Play(mRiseCenter);
			mBuzzSound.Resume();

			mSwarm.Spawn();
			mSwarm.AssembleAtBounds(mSwarmSpawnBounds);

			// Drones get a weaker pull (45) than other characters (60).
			float destationSwarmSuckPower		= mCharacter is THDrone ? 45 : 60;
			mVortexPlugin						= new THVortexSwarmPlugin(mSwarm, destationSwarmSuckPower, 1.0f, 0.5f, 0.75f);

			// The vortex starts spanning the spawn rectangle, top centre to bottom centre, with
			// half the rectangle's width as radius, which matches the first RISE frame.
			mVortexPlugin.SetSpawnPosition(mCharacter.GetPosition());
			mVortexPlugin.SetStartPoint(mSwarmSpawnBounds.GetTopCenter());
			mVortexPlugin.SetEndPoint(mSwarmSpawnBounds.GetBottomCenter());
			mVortexPlugin.SetRadiusTop(mSwarmSpawnBounds.Width * 0.5f);
			mVortexPlugin.SetRadiusBottom(mSwarmSpawnBounds.Width * 0.5f);

			mSwarm.GetBuffer().AddPreUpdatePlugin(mVortexPlugin);

			Effect effect = DalviLin.GetGameplay().GetIndraEffect();
			// These parameters live on an effect shared with gameplay, and THSwarmTransformState
			// writes the same names.
			THGraphics.SetEffectParameter(effect, "SwarmStartColor", mStartColor.ToVector4());
			THGraphics.SetEffectParameter(effect, "SwarmStartColorAmount", mStartColorAmount);
			THGraphics.SetEffectParameter(effect, "SwarmEndColor", mEndColor.ToVector4());
			THGraphics.SetEffectParameter(effect, "SwarmEndColorAmount", mEndColorAmount);

			mFrameCount								= 0;
			mSubState								= THSwarmCoalesceSubState.RISE_FROM_VESSEL;
			base.Initialize();
		}

		public override bool	Update(float elapsedFrames, float elapsedMusicFrames)
		{
			switch (mSubState)
			{
				case THSwarmCoalesceSubState.RISE_FROM_VESSEL:
				{
					mFrameCount						+= elapsedFrames;
					float lerpAmount				= Math.Min(mFrameCount / mRiseDuration, 1);
					// An exponent of 1.5 eases in: halfway through the rise, lerpAmount is 0.5^1.5
					// ≈ 0.35.
					lerpAmount						= (float) Math.Pow(lerpAmount, 1.5);

					Vector2 destTop					= Vector2.Lerp(mSwarmSpawnBounds.GetBottomCenter(), mSpinTopPoint, lerpAmount);
					Vector2 destBottom				= Vector2.Lerp(mSwarmSpawnBounds.GetTopCenter(), mSpinBottomPoint, lerpAmount);

					float radius1					= MathHelper.Lerp(mSwarmSpawnBounds.Width * 0.5f, mSpinTopRadius, lerpAmount);
					float radius2					= MathHelper.Lerp(mSwarmSpawnBounds.Width * 0.5f, mSpinBottomRadius, lerpAmount);

					// The end point and bottom radius travel to the spin-top values, while the
					// start point and top radius travel to the spin-bottom values.
					mVortexPlugin.SetEndPoint(destTop);
					mVortexPlugin.SetStartPoint(destBottom);
					mVortexPlugin.SetRadiusBottom(radius1);
					mVortexPlugin.SetRadiusTop(radius2);

					// The sound follows the vortex centre and ends at the midpoint of the spin
					// points; COALESCE starts its sound path from this stored value.
					mRiseCenter						= Vector2.Lerp(mSwarmSpawnBounds.Center, ((mSpinBottomPoint + mSpinTopPoint) * 0.5f), lerpAmount);

					mBuzzSound.SetPosition(mRiseCenter);
					mBuzzSound.SetVolume(lerpAmount * 0.5f);

					if (mFrameCount >= mRiseDuration)
					{
						mFrameCount						= 0;
						mSubState						= THSwarmCoalesceSubState.SPIN_IN_PLACE;
					}
					break;
				}
				case THSwarmCoalesceSubState.SPIN_IN_PLACE:
				{
					// No vortex changes happen here; the swarm keeps the settings left by the last
					// RISE frame.
					mFrameCount						+= elapsedFrames;

					if (mFrameCount >= mSpinDuration)
					{
						mFrameCount						= 0;
						mSubState						= THSwarmCoalesceSubState.COALESCE;
					}
					break;
				}
				case THSwarmCoalesceSubState.COALESCE:
				{
					mFrameCount						+= elapsedFrames;
					float lerpAmount				= Math.Min(mFrameCount / mCoalesceDuration, 1);
					// An exponent of 0.75 eases out: halfway through, lerpAmount is 0.5^0.75 ≈
					// 0.59.
					lerpAmount						= (float) Math.Pow(lerpAmount, 0.75);

					Vector2 pt						= mSpinTopPoint;
					// After RISE the end point already sits on mSpinTopPoint, so the start point
					// is aimed one unit below it and the two points stay apart.
					pt.Y							+= 1;
					Vector2 destTop					= Vector2.Lerp(mSpinBottomPoint, pt , lerpAmount);

					float radius					= MathHelper.Lerp(mSpinBottomRadius, mSpinTopRadius, lerpAmount);

					mVortexPlugin.SetStartPoint(destTop);
					mVortexPlugin.SetRadiusTop(radius);
					mVortexPlugin.SetLerpToSourceAmount(lerpAmount, 0.5f);

					Vector2 center					= Vector2.Lerp(mRiseCenter, mCharacter.GetVisualBounds().Center, lerpAmount);
					// Volume rises from 0.5 to 1 and pitch from 1 to 1.05 while the sound moves
					// onto the character's visual centre.
					mBuzzSound.SetVolume(0.5f + (lerpAmount * 0.5f));
					mBuzzSound.SetPitch(1 + (lerpAmount * 0.05f));
					mBuzzSound.SetPosition(center);

					RectangleF sourceBounds			= mSwarm.GetSourceBounds();

					if (mDimRoomAmount > 0)
					{
						// For example, mDimRoomAmount 0.4 ends with a pre-door brightness of 1 -
						// 0.4 = 0.6.
						DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().SetPreDoorBrightness(1.0f - (lerpAmount * mDimRoomAmount));
					}

					if (mFrameCount >= mCoalesceDuration)
					{
						mFrameCount = mCoalesceDuration;

						mSwarm.Clear();
						// The plugin is removed along with the swarm's particles, so the buffer no
						// longer runs it.
						mSwarm.GetBuffer().RemovePreUpdatePlugin(mVortexPlugin);

						if (!mCharacterStartsVisible)
						{
							mCharacter.SetVisible(true);
						}

						mBuzzSound.FadeOut();
						mFinished = true;
					}
					break;
				}
			}

			return !mFinished;
		}
	}
}
