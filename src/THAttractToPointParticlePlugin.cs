/*
 * Pulls particles toward a point by adding an acceleration of fixed size aimed at that point on
 * every update, then capping the resulting speed. Update walks the buffer's particle array as a
 * ring, covering either every live particle or only the newly spawned ones.
 */
namespace WelveRex
{
	/// Accelerates particles toward an attract point, with a speed limit.
	class THAttractToPointParticlePlugin : THParticlePlugin
	{
		private Microsoft.Xna.Framework.Vector2 mAttractPoint;
		private float mMinAcceleration;
		private float mMaxAcceleration;
		private float mMaxSpeed;
		private float mAttractionAmount = 1;

		internal THAttractToPointParticlePlugin(Microsoft.Xna.Framework.Vector2 attractPoint,
			float minAcceleration, float maxAcceleration, float maxSpeed)
		{
			mAttractPoint = attractPoint;
			mMinAcceleration = minAcceleration;
			mMaxAcceleration = maxAcceleration;
			mMaxSpeed = maxSpeed;
		}

		internal void SetAttractPoint(Microsoft.Xna.Framework.Vector2 point)
		{
			mAttractPoint = point;
		}

		internal void SetAttractAmount(float amount)
		{
			mAttractionAmount = amount;
		}

		public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)
		{
			int countAlive;
			int index;
			// The two modes differ only in the start index and count; both then step through the
			// same ring of slots.
			if(newlySpawnedOnly)
			{
				countAlive = buffer.GetSpawnCount();
				index = buffer.GetSpawnStart();
			}
			else
			{
				countAlive = buffer.GetAliveCount();
				index = buffer.GetOldestIndex();
			}
			if(countAlive == 0)
			{
				return;
			}

			THParticle[] particles = buffer.GetParticles();

			for(int i = 0; i < countAlive; i++)
			{
				Microsoft.Xna.Framework.Vector2 pos = particles[index].mPosition;
				Microsoft.Xna.Framework.Vector2 velocity = particles[index].mVelocity;

				float accel = mMaxAcceleration;
				Microsoft.Xna.Framework.Vector2 aVec = Microsoft.Xna.Framework.Vector2.Normalize(mAttractPoint - pos) * accel;
				// The push scales with elapsedFrames, so a max acceleration of 0.5 over 2 frames
				// changes the velocity by 1 unit toward the point.
				velocity += aVec * elapsedFrames;

				//Clamp speed.
				float velLength = velocity.Length();
				// Dividing by the length and multiplying by mMaxSpeed keeps the direction:
				// velocity (6, 8) has length 10, and with a max of 5 it becomes (3, 4).
				if(velLength > mMaxSpeed)
				{
					velocity /= velLength;
					velocity *= mMaxSpeed;
				}

				// Only the velocity is written back; this method leaves the position as it was.
				particles[index].mVelocity = velocity;

				// The index wraps past the end of the array, so a run that starts near the last
				// slot continues at slot 0.
				index = (index + 1) % particles.Length;
			}
		}
	}
}
