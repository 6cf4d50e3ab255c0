using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace WelveRex
{
	/// <summary>
	/// Gives each particle the texture rectangle and corner offsets of the sprite's current
	/// animation frame.
	/// </summary>
	internal class THMatchCurrentFrameParticlePlugin : THParticlePlugin
	{
		public THMatchCurrentFrameParticlePlugin(THSprite sprite)
		{
			mSprite = sprite;
		}

		public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)
		{
			int spawnCount;
			int spawnStart;
			//	If we're spawning multiple types from multiple effects, then we have to modify the buffer
			//		immediately on a per effect basis. We don't have this restriction for anything older
			//		than the current frame.
			if(newlySpawnedOnly)
			{
				spawnCount = buffer.GetSpawnCount();
				spawnStart = buffer.GetSpawnStart();
			}
			else
			{
				spawnCount = buffer.GetAliveCount();
				spawnStart = buffer.GetOldestIndex();
			}
			
			THFrameData frameData = mSprite.GetCurrentFrame();
			
			//		texture UV coordinates to pull from the right pixels
			RectangleF textureRectangle = (RectangleF)frameData.GetSourceRect();
			Texture2D texture = buffer.GetTexture();
			// Pixel rectangle to 0..1 UV; for example x 64 in a 256-wide texture gives 0.25.
			RectangleF normalizedTexRectangle = new RectangleF(textureRectangle.X/texture.Width, textureRectangle.Y/texture.Height, textureRectangle.Width/texture.Width, textureRectangle.Height/texture.Height);
			
			//		bake in mirroring
			SpriteEffects flip = mSprite.GetFlip();
			if((flip & SpriteEffects.FlipHorizontally) != 0)
			{
				// Mirroring starts the UV at the far edge and makes the width negative, so the
				// same quad samples in reverse.
				normalizedTexRectangle.X = normalizedTexRectangle.Right;
				normalizedTexRectangle.Width = -normalizedTexRectangle.Width;
			}
			if((flip & SpriteEffects.FlipVertically) != 0)
			{
				normalizedTexRectangle.Y = normalizedTexRectangle.Bottom;
				normalizedTexRectangle.Height = -normalizedTexRectangle.Height;
			}
			
			//		offset of each vertex from particle location, in pixels
			Vector2 origin = new Vector2((int)frameData.mOriginX, (int)frameData.mOriginY);
			Vector2 crop = new Vector2(frameData.mCropX, frameData.mCropY);
			//		vertex ordering assumes the worst case (flipping doesn't result in changed vertex ordering, as in the sprite)
			Vector2 offset0 = new Vector2(-origin.X + crop.X, -origin.Y + crop.Y);
			Vector2 offset1 = new Vector2(-origin.X + crop.X + frameData.mUVWidth, -origin.Y + crop.Y);
			Vector2 offset2 = new Vector2(-origin.X + crop.X, -origin.Y + crop.Y + frameData.mUVHeight);
			Vector2 offset3 = new Vector2(-origin.X + crop.X + frameData.mUVWidth, -origin.Y + crop.Y + frameData.mUVHeight);
			
			THParticle[] particles = buffer.GetParticles();
			for(int iParticle = 0; iParticle < spawnCount; ++iParticle)
			{
				//			modify the new particles
				particles[spawnStart].mTexCoords = normalizedTexRectangle;
				particles[spawnStart].mVertexOffset0 = offset0;
				particles[spawnStart].mVertexOffset1 = offset1;
				particles[spawnStart].mVertexOffset2 = offset2;
				particles[spawnStart].mVertexOffset3 = offset3;
				// The buffer is a ring, so the index wraps; for example with length 100, start 98
				// and count 4 it touches 98, 99, 0, 1.
				spawnStart = (spawnStart + 1)%particles.Length;
			}
		}
		
		private THSprite mSprite;
	}
}
