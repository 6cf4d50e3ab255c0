/*
 * Drives an invisible, non-colliding NPC that circles a point and swoops onto nearby enemies. Each
 * update either locks onto an enemy within ATTRACT_RANGE, steering straight at its center and
 * moving the orbit center there, or advances an angle around the stored orbit center. The same
 * steering code then accelerates toward whichever target was chosen, capped at MAX_SPEED. Every
 * orbit center goes through SetOrbitCenter, which keeps it inside the current room.
 */
using Microsoft.Xna.Framework;using Microsoft.Xna.Framework.Content;namespace WelveRex {
	[THFactory(typeof(THPollinatorSwarm))] class THPollinatorSwarm : THNPC
	{
		private const float ATTRACT_RANGE = THConstants.TILE_SIZE * 12;
		private const float ACCELERATION = 3.0f / 30.0f;
		private const float MAX_SPEED = 3;
		private const float ORBIT_RADIUS = 77;
		private const float ORBIT_DEGREES_PER_FRAME = 2;
		private Vector2 mTargetPosition;
		private Vector2 mOrbitCenter;
		private float mOrbitDegrees;

		public static void AddToFactory() {
			THNPCFactory.AddDelegate(typeof(THPollinatorSwarm).Name, Create);
		}
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV) {
			return new THPollinatorSwarm(content, npcData, position, mapObject);
		}
		public THPollinatorSwarm(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
			: base(content, npcData, position) {
				mSprite.SetVisible(false);
				mSprite.SetSpriteCollisionFlags(THSpriteCollisionFlags.DISABLED);
				SetOrbitCenter(position);
		}

		/// <summary>
		/// Insets the room by six tiles on every side and clamps the point into that rectangle; a
		/// point two tiles from the left edge is pushed to six tiles from it.
		/// </summary>
		private void SetOrbitCenter(Vector2 center) {
			RectangleF roomBounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF();
			float border = THConstants.TILE_SIZE * 6;
			roomBounds.Inflate(-border, -border);
			center.X = MathHelper.Clamp(center.X, roomBounds.X, roomBounds.Right);
			center.Y = MathHelper.Clamp(center.Y, roomBounds.Y, roomBounds.Bottom);
			mOrbitCenter = center;
		}

		protected override void UpdateInternal(float elapsedFrames) {
			if (mIsAlive && !mPaused && mDamageStunFrames == 0) {
				THCharacter target = GetTargetEnemy();
				if (target != null && (target.GetWorldCollisionBounds().GetCenter() - mPosition).Length() > ATTRACT_RANGE)
					target = null;
				if (target != null) {
					Vector2 targetPos = target.GetWorldCollisionBounds().GetCenter();
					Vector2 toTargetPos = targetPos - mPosition;
					if (toTargetPos.Length() <= ATTRACT_RANGE) {
						mTargetPosition = targetPos;
						SetOrbitCenter(targetPos);				
					}
				}
				else {
					// At 2 degrees per frame a full circle takes 180 frames. The angle only
					// advances while no target is held, so after a target leaves range the swarm
					// orbits the target's last clamped position.
					mOrbitDegrees += elapsedFrames * ORBIT_DEGREES_PER_FRAME;
					Vector2 dir = THUtil.GetVectorFromAngle(THUtil.DegreesToRadians(mOrbitDegrees));
					mTargetPosition = mOrbitCenter + dir * ORBIT_RADIUS;
				}
				Vector2 toNodePos = mTargetPosition - mPosition;
				float toNodeLen = toNodePos.Length();
				if (toNodeLen != 0) {
					Vector2 nodeDir = toNodePos/toNodeLen;
					// Acceleration is 0.1 per frame, so from rest the swarm reaches the MAX_SPEED
					// of 3 after 30 frames. Speed is clamped after the acceleration is added, and
					// the new heading is kept.
					Vector2 acceleration = nodeDir * ACCELERATION * elapsedFrames;
					mVelocity += acceleration;
					float velocityMag = mVelocity.Length();
					if (velocityMag != 0)
						nodeDir = mVelocity/velocityMag;
					float clampedVelocityMag = MathHelper.Clamp(velocityMag, 0, MAX_SPEED);
					mVelocity = nodeDir * clampedVelocityMag;
					mPosition += mVelocity * elapsedFrames;
				}
			}
			base.UpdateInternal(elapsedFrames);
		}
	}
}
