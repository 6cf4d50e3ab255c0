using System;
using log4net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

using WelveRex;
namespace WelveRex				
{
	/////////
	// INTERNAL CLASSES
	/////////
	
	/// <summary>
	/// Provides logic for moving particles in a normal, smooth vortex fashion.
	/// </summary>
	internal class THVortexSwarmPlugin : THParticlePlugin
	{
		/////////////////////
		// DATA MEMBERS
		/////////////////////
		THNanoSwarm mSwarm;
		Vector2 mSpawnPosition;
		THLineSegment mAxis;
		float mRadiusTop, mRadiusBottom;
		float mRPF;
		float mRadiansElapsed;
		
		float mLerpToSource = 0.0f, mTaperHeight = 0.0f;
		float mLerpToTarget = 0.0f;
		
		Vector2 mTargetPosition;

		float mAxisRandomization;
		float mRadiusRandomization;
		float mSpeedRandomization;
		
		THFastRandom mRadiusRandom;
		
		float mStartAlpha = 1.0f;
		float mEndAlpha = 1.0f;
		/////////////////////
		// MEMBER FUNCTIONS
		/////////////////////
		internal THVortexSwarmPlugin(THNanoSwarm swarm, float framesPerRevolution,
									float axisRandomization, float radiusRandomization, float speedRandomization)
		{
			mSwarm = swarm;
			mAxis = new THLineSegment(Vector2.Zero, Vector2.One);
			
			mRadiusTop = 1.0f;
			mRadiusBottom = 1.0f;
			
			mAxisRandomization = axisRandomization;
			mRadiusRandomization = radiusRandomization;
			mSpeedRandomization = speedRandomization;
			
			// A fixed seed, reseeded for each particle below, so the radius shape stays the same
			// from frame to frame.
			mRadiusRandom = new THFastRandom(0);
			
			// Turns frames per revolution into radians per frame; 60 frames per revolution gives
			// about 0.105 radians per frame.
			mRPF = (float)(2.0f*Math.PI)/framesPerRevolution;
		}
		
		internal void SetSpawnPosition(Vector2 position)
		{	
			mSpawnPosition = position;
		}
		internal void SetStartPoint(Vector2 point)
		{
			mAxis = new THLineSegment(point, mAxis.mPoint2);
		}
		internal void SetEndPoint(Vector2 point)
		{
			mAxis = new THLineSegment(mAxis.mPoint1, point);
		}
		
		internal void SetRadiusTop(float radius)
		{
			mRadiusTop = radius;
		}
		internal void SetRadiusBottom(float radius)
		{
			mRadiusBottom = radius;
		}
		
		internal void SetLerpToSourceAmount(float amount, float taper = 0.5f)
		{
			mLerpToSource = amount;
			mTaperHeight = taper;
		}

		internal void SetLerpToTargetAmount(float amount, float taper)
		{
			mLerpToTarget = amount;
			// Shares mTaperHeight with SetLerpToSourceAmount; whichever setter is called last sets
			// the taper.
			mTaperHeight = taper;
		}
		internal void SetTargetPosition(Vector2 target)
		{
			mTargetPosition = target;
		}
		
		internal void SetStartAlpha(float alpha)
		{
			mStartAlpha = alpha;
		}
		internal void SetEndAlpha(float alpha)
		{
			mEndAlpha = alpha;
		}
		
		public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)				
		{
			int aliveCount;
			int startIndex;
			if (newlySpawnedOnly)
			{
				aliveCount = buffer.GetSpawnCount();
				startIndex = buffer.GetSpawnStart();
			}
			else
			{
				aliveCount = buffer.GetAliveCount();
				startIndex = buffer.GetOldestIndex();
			}
			
			// Returns before advancing the rotation, so the swarm angle does not advance while the
			// buffer is empty.
			if (aliveCount == 0) return;
			
			mRadiansElapsed += elapsedFrames * mRPF;

			THParticle [] particles = buffer.GetParticles();
			
			Vector2 [] originalOffsets = mSwarm.GetOriginalOffsets();
			Vector2 [] originalSourcePositions = mSwarm.GetOriginalSourcePositions();
			RectangleF srcBounds = mSwarm.GetSourceBounds();
			
			for (int i = 0; i < aliveCount; i++)
			{
				byte rand1 = particles[startIndex].mRandom1;//255*normalized random value that determines position along axis (distance from emitter) at which the altitude offset is calculated (so that the swarm can expand in a coherent fashion)
				byte rand2 = particles[startIndex].mRandom2;//255*normalized random value that is constant per particle and can be used to randomly acheive different results per particle
				
				float random1 = (float)rand1/255.0f;
				float random2 = (float)rand2/255.0f;
				
				//what would this particle's ideal position be?
				Vector2 goalOffset = originalOffsets[startIndex];
				Vector2 origSrcPos = originalSourcePositions[startIndex];
				
				//determine the position along the axis at which this particle's vortex radius will be determined
				Vector2 axisVec = mAxis.GetDirectionVector();
								
				Vector2 radiusVec = mAxis.mNormal;
				
				// A particle's height within the source bounds chooses where along the axis it
				// orbits; mAxisRandomization blends this toward a per-particle random value.
				float vortexPositionPerc = origSrcPos.Y / srcBounds.Height;
				vortexPositionPerc = MathHelper.Lerp(vortexPositionPerc, random2, mAxisRandomization);
				float vortexPositionValue = vortexPositionPerc * mAxis.GetLength();
				Vector2 vortexPosition = mAxis.mPoint1 + axisVec * vortexPositionValue;
				
				//the further from the axis emitter position, the faster this particle swirls
				float speedScalar = random1;
				speedScalar = (float)Math.Pow(speedScalar, 0.5);//so that the speed difference becomes more extreme, rather than having too easy a speed ramp up.
				// Particles with larger random1 turn up to half as fast.
				float speedFramesElapsed = MathHelper.Lerp(mRadiansElapsed, mRadiansElapsed*0.5f, speedScalar);
				
				//random change in speed
				float randomSpeedMod = MathHelper.Lerp(-mSpeedRandomization, mSpeedRandomization, random2);
				speedFramesElapsed *= 1.0f + randomSpeedMod;
				
				//radius calculation
				float radiansNormalized = origSrcPos.X / srcBounds.Width;
				float PI = (float)Math.PI;
				float TAU = 2.0f*PI;
				radiansNormalized *= TAU;
				float wiggleMod = MathHelper.Lerp(4.0f, 8.0f, random2);//randomly add some up to two extra wiggles per swarm
				radiansNormalized += speedFramesElapsed;
		
				//add a vertical offset to the vortex position of the particle that has several undulations along the x axis, up and down
				float altitude = 2.0f*(random1*0.5f)*(float)Math.Cos(radiansNormalized*wiggleMod);//random1 determines the amplitude of the waveforms
				
				vortexPosition.Y += altitude;			
									
					//radius changes from large at the source to smaller at the target.
					float portion = vortexPositionPerc;
					portion *= portion;
					// Reseeding from the axis position gives every particle at the same height the
					// same radius offset, so the swarm keeps one stable shape.
					mRadiusRandom.Reinitialise((int)(vortexPositionPerc * 9999999));//a steady random shape for each swarm.
					float shapeRandom = mRadiusRandom.NextFloat();
					float randomRadiusMod = MathHelper.Lerp(-mRadiusRandomization, mRadiusRandomization, shapeRandom);//constant radius modifier per swarm shape
					portion *= 1.0f + randomRadiusMod;
					float swirlRadius = MathHelper.Lerp(mRadiusTop, mRadiusBottom, portion);

					float depth = (float)Math.Sin(radiansNormalized) * speedScalar;
					float vortexOffset = depth * swirlRadius;
					Vector2 dest = vortexPosition + radiusVec * vortexOffset;
					
					int colorShade = 0;
					int alpha;
					
					// Only one blend runs each update; the source blend takes priority over the
					// target blend.
					if (mLerpToSource > 0.0f)
					{
						// The position in the alive list acts as distance along the stream; with
						// mTaperHeight 0.5 and amount 0, particles blend across the first half of
						// the list.
						float particleAmtAlongVector = (float)i/(float)aliveCount;
						float lerpStart = -mTaperHeight, lerpEnd = 1.0f;
						float lerpToUse = MathHelper.Lerp(lerpStart, lerpEnd, mLerpToSource);
						float taperStart = (particleAmtAlongVector - lerpToUse)/mTaperHeight;
						float distanceToTarget = MathHelper.Clamp(taperStart, 0.0f, 1.0f);
						float distanceToSource = 1.0f - distanceToTarget;
						alpha = (int)(MathHelper.Lerp(mStartAlpha, mEndAlpha, distanceToSource) * 255);
						distanceToSource = MathHelper.SmoothStep(0.0f, 1.0f, distanceToSource);
						dest = Vector2.Lerp(dest, mSpawnPosition + goalOffset, distanceToSource);//this will make the stuff close to the shooter return to the original locations
						colorShade = (int)(distanceToSource * 255);
					}
					else if (mLerpToTarget > 0.0f)
					{
						float particleAmtAlongVector = (float)i/(float)aliveCount;
						float lerpStart = -mTaperHeight, lerpEnd = 1.0f;
						float lerpToUse = MathHelper.Lerp(lerpStart, lerpEnd, mLerpToTarget);
						float taperStart = (particleAmtAlongVector - lerpToUse)/mTaperHeight;
						float distanceToTarget = MathHelper.Clamp(taperStart, 0.0f, 1.0f);
						float distanceToSource = 1.0f - distanceToTarget;
						alpha = (int)(MathHelper.Lerp(mStartAlpha, mEndAlpha, distanceToSource) * 255);
						colorShade = (int)(distanceToSource * 255);
						dest = Vector2.Lerp(dest, mTargetPosition, distanceToSource);
					}
					else
					{
						alpha = (int)(mStartAlpha * 255);
					}
					particles [startIndex].mPosition = dest;
					particles[startIndex].mColor = new Color(colorShade, 255, 255, alpha);
				// The buffer is a ring, so the index wraps past the end of the array back to the
				// start.
				startIndex = (startIndex+1) % particles.Length;
			}
		}		
	};
}
