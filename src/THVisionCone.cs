/*
 * Draws a vision cone as six textured laser quads whose tips sweep back and forth across the field
 * of view. Update advances a shared phase angle and calls UpdateLasers. UpdateLasers places every
 * laser's end point, colours it, sorts it into rear or front lists and records the visual bounds.
 * Draw then packs the rear lasers and then the front lasers into one dynamic vertex buffer and
 * issues a single indexed draw. Draw depends on the counts and end points from the latest
 * UpdateLasers call, and Shutdown disposes the lasers and both buffers.
 */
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
	/// Maintains the logic and rendering of the vision cone.
	/// </summary>
	internal class THVisionCone
	{
		/////////////////////
		// DATA MEMBERS
		/////////////////////
		const float BRIGHTNESS = 1.0f;
		
		THLaser [] mVisionConeLasers = new THLaser[NUM_LASERS];
		const int NUM_LASERS = 6;
		THLaserVertex[] mVertices;
		short[] mIndices;
		DynamicVertexBuffer mVertexBuffer;
		DynamicIndexBuffer mIndexBuffer;
		int mRearLaserCount, mFrontLaserCount;
		/// <summary>
		/// Scratch lists rebuilt on each UpdateLasers call; the rear and front counts always sum to
		/// NUM_LASERS.
		/// </summary>
		THLaser[] mRearLasers = new THLaser[NUM_LASERS];
		THLaser[] mFrontLasers = new THLaser[NUM_LASERS];
		
		const float RPM = 15.0f;
		const float LASER_SCROLL_RATE = 5.0f;
		private RectangleF mVisualBounds;
		private float mVisionConeRadians;
		
		/// <summary>
		/// Full cone width in radians; lasers swing between plus and minus half of it.
		/// </summary>
		float mFOV = (float)Math.PI/2.0f;
		float mVisionRange = 64.0f;
		Color mColor = new Color(128,255,255,255);
		
		/////////////////////
		// MEMBER FUNCTIONS
		/////////////////////
		public THVisionCone(ContentManager content, float fov, float visionRange)
		{
			Texture2D visionConeLaserTexture = content.Load<Texture2D>("Art/Textures/Effects/VisionConeLaser");

			for (int visionConeLaserIndex = 0; visionConeLaserIndex < mVisionConeLasers.Length; visionConeLaserIndex++)
			{
				mVisionConeLasers[visionConeLaserIndex] = new THLaser(null, content, visionConeLaserTexture, (float)visionConeLaserTexture.Height, null, null, null, false, true);
				mVisionConeLasers[visionConeLaserIndex].SetRenderType(THRenderType.START);
				mVisionConeLasers[visionConeLaserIndex].SetScrollRate(LASER_SCROLL_RATE);
				mVisionConeLasers[visionConeLaserIndex].SetTechnique("VisionConeTechnique");
			}
			mVertices = new THLaserVertex[NUM_LASERS*4];
			// Four vertices and six indices per laser, so six lasers use 24 vertices and 36
			// indices.
			mIndices = new short[NUM_LASERS*6];
			
			short index = 0;
			int vertexIndex = 0;
			for (int laserIndex = 0; laserIndex < NUM_LASERS; laserIndex++)
			{
				// Laser k owns vertices 4k to 4k+3 and forms triangles (0,1,2) and (1,3,2); for
				// example, the second laser uses 4,5,6 and 5,7,6. The pattern never changes, so it
				// is built once.
				mIndices[vertexIndex++] = index;
				mIndices[vertexIndex++] = (short)(index + 1);
				mIndices[vertexIndex++] = (short)(index + 2);
				mIndices[vertexIndex++] = (short)(index + 1);
				mIndices[vertexIndex++] = (short)(index + 3);
				mIndices[vertexIndex++] = (short)(index + 2);
				index += 4;
			}
			
			mVertexBuffer = new DynamicVertexBuffer(DalviLin.mGame.GraphicsDevice, 
					THLaserVertex.VertexDeclaration, 
					NUM_LASERS*4, BufferUsage.WriteOnly);
			mIndexBuffer = new DynamicIndexBuffer(DalviLin.mGame.GraphicsDevice, 
					typeof(short), 
					NUM_LASERS*6, BufferUsage.WriteOnly);

			mFOV = fov;
			mVisionRange = visionRange;
		}
		
		public void Shutdown()
		{
			// We must dispose the vertex and index buffers  
			// when we are finished with them to avoid wasting memory.
			for (int laserIndex = 0; laserIndex < mVisionConeLasers.Length; laserIndex++)
			{
				mVisionConeLasers[laserIndex].Shutdown();
			}
			mVertexBuffer.Dispose();
			mIndexBuffer.Dispose();
		}
		
		void VertexBufferContentLost(Object sender, EventArgs
        e)
		{
		    int numVertices = 4;
		    mVertexBuffer.SetData(0, mVertices, 0, 
		        numVertices,
		        THLaserVertex.VertexDeclaration.VertexStride);
		}
		
		void IndexBufferContentLost(Object sender, EventArgs e)
		{
		    // Re-uploads the fixed index pattern built in the constructor.
		    mIndexBuffer.SetData<short>(mIndices);
		}
		
		internal void SetFOV(float fov)
		{
			mFOV = fov;
		}
		internal void SetVisionRange(float visionRange)
		{
			mVisionRange = visionRange;
		}
		internal void SetColor(Color color)
		{
			mColor = color;
		}
		
		internal THLaser[] GetLasers()
		{
			return mVisionConeLasers;
		}
		internal RectangleF GetVisualBounds()
		{
			return mVisualBounds;
		}
		
		public void Update(float elapsedFrames, THCharacter character, Vector2 position, float eyeAngle)
		{
			float TAU = (float)(2.0f*Math.PI);
			// RPM is scaled by DalviLin.SECONDS_PER_HOUR to turn revolutions per minute into radians
			// per frame.
			float radiansPerFrame = RPM * TAU / DalviLin.SECONDS_PER_HOUR;
			float visionRotationThisFrame = elapsedFrames * radiansPerFrame;
			// The phase keeps growing without wrapping; only its sine and cosine are used.
			mVisionConeRadians += visionRotationThisFrame;
			
			// Send all the vision cone information to the lasers.
			UpdateLasers(elapsedFrames, position, eyeAngle, character);
		}
	
		internal void UpdateLasers(float elapsedFrames, Vector2 eyePos, float eyeAngle, THCharacter character)
		{
			// Send information to the lasers.
			float xMin = eyePos.X;
			float yMin = eyePos.Y;
			float xMax = eyePos.X;
			float yMax = eyePos.Y;
			
			Color startLaserColor = mColor;
			Color endLaserColor = new Color(startLaserColor.ToVector3()*new Vector3(0.2f,0.2f,0.7f));
			
			float maxVisionRange = mVisionRange;
			float halfAngle = mFOV / 2.0f;
			float minLaserAngle = -halfAngle;
			
			float angleScalar = 1;
			// Mirrors laser offsets when the eye faces left (angle outside ±90°), so the sweep
			// keeps the same sense on screen.
			if ((eyeAngle < - MathHelper.PiOver2) || (eyeAngle > MathHelper.PiOver2))
				angleScalar = -angleScalar;
				
			mFrontLaserCount = 0;
			mRearLaserCount = 0;
			for (int laserIndex = 0; laserIndex < mVisionConeLasers.Length; laserIndex++)
			{ 
				// General angle theta for polar parametric (sweeping angle).
				float theta = mVisionConeRadians + laserIndex*(float)(Math.PI*2.0)/mVisionConeLasers.Length;
				
				mVisionConeLasers[laserIndex].SetStartPos(eyePos);

                float percentTowardsMax = (float)Math.Cos(theta);
                // Maps cos(theta) from [-1,1] to [1,0]. Theta 0 puts the laser at +halfAngle, pi
                // at -halfAngle, and pi/2 at 0, the cone centre.
                percentTowardsMax = 1.0f - (percentTowardsMax+1)*0.5f;
                float laserAngle = MathHelper.Lerp(halfAngle, minLaserAngle, percentTowardsMax);
				Matrix rotation = Matrix.CreateRotationZ(eyeAngle + laserAngle*angleScalar);
				Vector2 endPos = new Vector2(1,0) * maxVisionRange;
				endPos = eyePos + Vector2.Transform(endPos, rotation);
				mVisionConeLasers[laserIndex].SetEndPos(endPos);

				// Bounds start at the eye and grow to include each end point; the else-if is
				// enough because xMin never exceeds xMax.
				if (endPos.X < xMin)
					xMin = endPos.X;
				else if (endPos.X > xMax)
					xMax = endPos.X;
				if (endPos.Y < yMin)
					yMin = endPos.Y;
				else if (endPos.Y > yMax)
					yMax = endPos.Y;

				// Separate the lasers into those that go in front of a character and 
				// those that go behind the character's form.
				float depth = (float)Math.Sin(theta);
				// sin(theta) mapped to [0,1]. It both chooses the front list (0.5 or more) and
				// blends the colour toward mColor, so front lasers draw brightest.
				depth = (depth + 1.0f) * 0.5f;
				if (depth >= 0.5f)
					mFrontLasers[mFrontLaserCount++] = mVisionConeLasers[laserIndex];
				else
					mRearLasers[mRearLaserCount++] = mVisionConeLasers[laserIndex];
				mVisionConeLasers[laserIndex].SetColor(Color.Lerp(endLaserColor, startLaserColor, depth)*BRIGHTNESS);
				
				mVisionConeLasers[laserIndex].Update(elapsedFrames, character);
			}
			mVisualBounds = new RectangleF(xMin, yMin, (xMax - xMin), yMax - yMin);
		}
		
		internal void Draw(SpriteBatch spriteBatch, THCamera camera)
		{
			GraphicsDevice gd = DalviLin.mGame.GraphicsDevice;
			
			Texture2D laserTexture = mVisionConeLasers[0].GetTexture();
		
			Effect laserEffect = DalviLin.GetGameplay().GetLaserEffect();
			// With the default range of 64, the end fade distance is about 21.1.
			THGraphics.SetEffectParameter(laserEffect, "StartFadeDistance", 16.0f);
			THGraphics.SetEffectParameter(laserEffect, "EndFadeDistance", mVisionRange * 0.33f);
			THGraphics.SetEffectParameter(laserEffect, "VisionRange", mVisionRange);
		
			//build and load rear lasers into the vertex and index buffers
			int vertexBufferIndex = 0;
			for (int laserIndex = 0; laserIndex < mRearLaserCount; laserIndex++)
			{
				// BuildLaserQuad returns the next free vertex slot. Rear lasers are written first
				// so front lasers draw over them.
				vertexBufferIndex = mRearLasers[laserIndex].BuildLaserQuad(mVertices, vertexBufferIndex);
			}
			for (int laserIndex = 0; laserIndex < mFrontLaserCount; laserIndex++)
			{
				vertexBufferIndex = mFrontLasers[laserIndex].BuildLaserQuad(mVertices, vertexBufferIndex);
			}
			mVertexBuffer.SetData(mVertices);
			mIndexBuffer.SetData(mIndices);
			
			gd.DepthStencilState = DepthStencilState.None;
			// Depth testing is off and culling is off, so quad winding and draw order alone decide
			// what shows.
			gd.RasterizerState = RasterizerState.CullNone;
			
			gd.BlendState = mVisionConeLasers[0].GetBlendState();
			// Wrap addressing lets the scrolling laser texture repeat along the beam.
			gd.SamplerStates[0] = SamplerState.PointWrap;
			
			gd.Indices = mIndexBuffer;
			gd.SetVertexBuffer(mVertexBuffer);
			gd.Textures[0] = laserTexture;
			
			THGraphics.SetEffectParameter(laserEffect, "LaserTexture", laserTexture);
		
			laserEffect.CurrentTechnique = laserEffect.Techniques["VisionConeTechnique"];
			foreach (EffectPass pass in laserEffect.CurrentTechnique.Passes)
			{
				pass.Apply();
				// Always draws all 12 triangles, since every laser lands in one of the two lists.
				gd.DrawIndexedPrimitives(
					PrimitiveType.TriangleList,
					0, // base vertex offset 
					0, // hardcoded to 0
					mVertices.Length, // num vertices
					0, // hardcoded to 0 
					mIndices.Length/3 // num primitives
					);
			}
			
			// Unbinds the buffers so later draws do not pick them up.
			gd.Indices = null;
			gd.SetVertexBuffer(null);
		}
	};
}
