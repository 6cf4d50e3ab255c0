/*
 * Turns one hero into another using two swarms that move in opposite directions. Both heroes are
 * hidden at construction. Initialize spawns the destination hero's transform swarm at the source
 * hero's bounds and the source hero's swarm at the destination hero's bounds, each with a
 * THVortexSwarmPlugin whose lerp-to-source amount starts at the opposite end. Update, skipped
 * while gameplay is paused, advances one shared 0-to-1 lerp, follows the destination hero's bounds
 * and widens or narrows the vortex radii. When the duration elapses, both swarms are cleared, only
 * the destination hero is shown, and gameplay's transform-state reference is set to null.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	class THSwarmTransformState : DalviLinState
	{
		private float				mTransformDuration = 180;
		private float				mFrameCount;

		private THHero				mDestHero;
		private THHero				mSourceHero;

		private RectangleF			mDestSpawnBounds;
		private RectangleF			mSourceSpawnBounds;

		private THNanoSwarm			mDestSwarm;
		private THNanoSwarm			mSourceSwarm;

		private THVortexSwarmPlugin mDestVortexPlugin;
		private THVortexSwarmPlugin mSourceVortexPlugin;

		public THSwarmTransformState(THHero sourceHero, THHero destHero, float transformDuration)
		{
			mDestHero				= destHero;
			mSourceHero				= sourceHero;
			destHero.SetVisible(false);
			sourceHero.SetVisible(false);
			// Source bounds are taken once here; destination bounds are re-read on every Update.
			mSourceSpawnBounds		= sourceHero.GetWorldHurtBounds().CreateBoundingRect();
			mDestSpawnBounds		= destHero.GetWorldHurtBounds().CreateBoundingRect();
			mTransformDuration		= transformDuration;
		}

		public override void Initialize()
		{
			float destinationSwarmSuckPower	= 45;
			mDestSwarm						= mDestHero.GetTransformSwarm();

			mDestSwarm.SetRandomSourceVariation(0);
			mDestSwarm.Spawn();
			mDestSwarm.AssembleAtBounds(mSourceSpawnBounds);

			mDestVortexPlugin				= new THVortexSwarmPlugin(mDestSwarm, destinationSwarmSuckPower, 1.0f, 0.5f, 0.75f);

			mDestVortexPlugin.SetSpawnPosition(mDestHero.GetPosition());
			mDestVortexPlugin.SetStartPoint(mSourceSpawnBounds.GetTopCenter());
			mDestVortexPlugin.SetEndPoint(mSourceSpawnBounds.GetBottomCenter());
			mDestVortexPlugin.SetRadiusTop(mSourceSpawnBounds.Width * 0.5f);
			mDestVortexPlugin.SetRadiusBottom(mSourceSpawnBounds.Width * 0.5f);
			mDestVortexPlugin.SetStartAlpha(0);
			mDestVortexPlugin.SetEndAlpha(1);

			mDestSwarm.GetBuffer().AddPreUpdatePlugin(mDestVortexPlugin);
			// The destination plugin's amount goes from 0 to 1, and the source plugin below goes
			// the other way, from 1 to 0.
			mDestVortexPlugin.SetLerpToSourceAmount(0, 0.5f);
			// A zero-time buffer update runs the newly added pre-update plugin once, so the
			// particles reflect the starting settings before the first Update.
			mDestSwarm.GetBuffer().Update(0);

			mSourceSwarm					= mSourceHero.GetTransformSwarm();

			mSourceSwarm.SetRandomSourceVariation(0);
			mSourceSwarm.Spawn();
			mSourceSwarm.AssembleAtBounds(mDestSpawnBounds);

			mSourceVortexPlugin				= new THVortexSwarmPlugin(mSourceSwarm, destinationSwarmSuckPower, 1.0f, 0.5f, 0.75f);

			mSourceVortexPlugin.SetSpawnPosition(mSourceHero.GetPosition());
			mSourceVortexPlugin.SetStartPoint(mDestSpawnBounds.GetTopCenter());
			mSourceVortexPlugin.SetEndPoint(mDestSpawnBounds.GetBottomCenter());
			mSourceVortexPlugin.SetRadiusTop(mDestSpawnBounds.Width * 0.5f);
			mSourceVortexPlugin.SetRadiusBottom(mDestSpawnBounds.Width * 0.5f);
			mSourceVortexPlugin.SetStartAlpha(0);
			mSourceVortexPlugin.SetEndAlpha(1);

			mSourceSwarm.GetBuffer().AddPreUpdatePlugin(mSourceVortexPlugin);
			mSourceVortexPlugin.SetLerpToSourceAmount(1, 0.5f);
			mSourceSwarm.GetBuffer().Update(0);

			mSourceHero.SetState(THHeroStates.IDLE);

			Effect effect = DalviLin.GetGameplay().GetIndraEffect();
			// White with zero amounts neutralises the swarm colour parameters that
			// THSwarmCoalesceState sets on the same shared effect.
			THGraphics.SetEffectParameter(effect, "SwarmStartColor", Color.White.ToVector4());
			THGraphics.SetEffectParameter(effect, "SwarmStartColorAmount", 0.0f);
			THGraphics.SetEffectParameter(effect, "SwarmEndColor", Color.White.ToVector4());
			THGraphics.SetEffectParameter(effect, "SwarmEndColorAmount", 0.0f);

			mFrameCount								= 0;
			base.Initialize();
		}

		public override bool	Update(float elapsedFrames, float elapsedMusicFrames)
		{
			// While paused, the timer and swarms stay frozen, and the return value still reports
			// whether the state has finished.
			if (DalviLin.mGame.GetGameplayPaused())
			{
				return !mFinished;
			}

			mFrameCount				+= elapsedFrames;
			float lerpAmount		= Math.Min(mFrameCount / mTransformDuration, 1);

			// The destination swarm's source values and spawn position are kept current with the
			// destination hero each frame.
			mDestSwarm.UpdateSourceValues();
			mDestVortexPlugin.SetSpawnPosition(mDestHero.GetPosition());
			mDestSpawnBounds		= mDestHero.GetWorldHurtBounds().CreateBoundingRect();

			mSourceVortexPlugin.SetStartPoint(mDestSpawnBounds.GetTopCenter());
			mSourceVortexPlugin.SetEndPoint(mDestSpawnBounds.GetBottomCenter());

			float swarmSpreadFactor	= 4;
			float srcRadius			= mDestSpawnBounds.Width * 0.5f;
			// The source radius grows from r to 4r. With a 40-wide destination box, r is 20, so
			// lerpAmount 0.5 gives 50 and 1 gives 80.
			srcRadius				= MathHelper.Lerp(srcRadius * swarmSpreadFactor, srcRadius, 1 - lerpAmount);
			mSourceVortexPlugin.SetRadiusTop(srcRadius);
			mSourceVortexPlugin.SetRadiusBottom(srcRadius);

			float destRadius		= mSourceSpawnBounds.Width * 0.5f;
			// The destination radius shrinks from 4r to r over the same lerp, with r being half
			// the source box width.
			destRadius				= MathHelper.Lerp(destRadius * swarmSpreadFactor, destRadius, lerpAmount);
			mDestVortexPlugin.SetRadiusTop(destRadius);
			mDestVortexPlugin.SetRadiusBottom(destRadius);

			mDestVortexPlugin.SetLerpToSourceAmount(lerpAmount, 0.5f);
			mSourceVortexPlugin.SetLerpToSourceAmount(1 - lerpAmount, 0.5f);

			if (mFrameCount >= mTransformDuration)
			{
				mFrameCount = mTransformDuration;

				mDestSwarm.Clear();
				mDestSwarm.GetBuffer().RemovePreUpdatePlugin(mDestVortexPlugin);

				mSourceSwarm.Clear();
				mSourceSwarm.GetBuffer().RemovePreUpdatePlugin(mSourceVortexPlugin);

				mDestHero.SetVisible(true);

				mFinished = true;
				// Clears gameplay's reference to this transform state once it completes.
				DalviLin.GetGameplay().SetSwarmTransformState(null);
			}
			return !mFinished;
		}
	}
}
