/*
 * Particle plugin that wraps each live particle's position back inside a rectangle, handling X
 * against the left and right edges and Y against the top and bottom.
 */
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
	/// Wraps particle positions around the edges of the given bounds.
	/// </summary>
	internal class THWrapParticlePlugin : THParticlePlugin
	{
		/////////////////////
		// DATA MEMBERS
		/////////////////////
		RectangleF mBounds;
		/////////////////////
		// MEMBER FUNCTIONS
		/////////////////////
		
		public THWrapParticlePlugin(RectangleF bounds)
		{
			mBounds = bounds;
		}
	
		internal void SetBounds(RectangleF bounds)
		{
			mBounds = bounds;
		}
		
		public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)
		{
			int aliveCount;
			int startIndex;
			// Either only this frame's spawn range or every live particle, starting from the
			// oldest.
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
			
			THParticle [] particles = buffer.GetParticles();
			for (int i = 0; i < aliveCount; i++)
			{
				particles [startIndex].mPosition.X = THUtil.Wrap(particles[startIndex].mPosition.X, mBounds.X, mBounds.Right);
				particles [startIndex].mPosition.Y = THUtil.Wrap(particles[startIndex].mPosition.Y, mBounds.Y, mBounds.Bottom);
				
				// The buffer is a ring. For example, with 100 slots, oldest index 98 and three
				// live particles, the visit order is 98, 99, 0.
				startIndex = (startIndex+1) % particles.Length;
			}
		}
		
	};
}
