/*
 * One link of a THSpriteChain, holding a sprite, its previous and current positions, a velocity
 * and a smoothed inertial velocity. The owning chain supplies the gravity, inertia multiplier and
 * smoothing frames. In unidirectional mode a single call moves and constrains the link. In
 * bidirectional mode the chain calls ApplyVelocityBidirectional, then ConstrainBidirectional
 * several times, then ComputeVelocityBidirectional, in that order, because the last step measures
 * movement from the position saved by the first.
 */
using Microsoft.Xna.Framework;
using System;

namespace WelveRex
{
	/// <summary>
	/// A single link of a sprite chain.
	/// </summary>
	class THSpriteChainLink
	{

		public THSpriteChain mOwner;
		public THBaseSprite mSprite;
		public Vector2 mPreviousPosition;
		public Vector2 mPosition;
		public Vector2 mVelocity;
		public Vector2 mInertialVelocity;
		/// <summary>
		/// Largest allowed distance from the neighbour the link is constrained against; the link
		/// may sit closer than this but not farther away.
		/// </summary>
		public float mMaxDistance;
		bool mVelocityAligned = false;


		public THSpriteChainLink(THSpriteChain owner, THBaseSprite sprite, float distanceFromParent)
		{
			this.mOwner = owner;
			this.mSprite = sprite;
			this.mMaxDistance = distanceFromParent;
			this.mVelocity = Vector2.Zero;
		}

		/// <summary>
		/// Keeps the link's own position and its sprite's position in step, because the constraint
		/// code reads neighbours' positions from their sprites.
		/// </summary>
		internal void SetPosition(Vector2 position)
		{
			this.mPosition = position;
			this.mSprite.SetPosition(position);
		}

		internal Vector2 GetPosition()
		{
			return this.mPosition;
		}

		internal void ClearIntertia()
		{
			this.mVelocity = Vector2.Zero;
			this.mInertialVelocity = Vector2.Zero;
		}

		internal void SetVelocityAligned(bool onoff)
		{
			mVelocityAligned = onoff;
		}

		internal void UpdateSprite(float elapsedFrames)
		{
			mSprite.Update(elapsedFrames);
		}

		/// <summary>
		/// Gravity is scaled by elapsedFrames here and scaled again together with the inertia
		/// below. The candidate position relative to the parent is clamped to mMaxDistance: with
		/// the parent at (0,0), a limit of 10 and a candidate at (0,15), the result is (0,10). A
		/// candidate lying exactly on the parent stays there.
		/// </summary>
		internal void UpdateUnidirectional(Vector2 parentPos, float elapsedFrames)
		{
			mPreviousPosition = mPosition;
			Vector2 gravityVelocity = new Vector2(0, mOwner.GetGravity()) * elapsedFrames;
			float multiplier = mOwner.GetIntertialMultiplier();
			Vector2 inertiaVelocity = (mInertialVelocity * multiplier + gravityVelocity) * elapsedFrames;
			Vector2 newPos = mPosition + inertiaVelocity - parentPos;
			float newDistance = newPos.Length();
			Vector2 dest;
			if (newDistance > 0)
			{
				newPos /= newDistance;
				float adjustedLength = Math.Min(newDistance, mMaxDistance);
				newPos *= adjustedLength;
				dest = parentPos + newPos;
			}
			else
			{
				dest = parentPos;
			}

			Vector2 newVelocity = dest - this.mPreviousPosition;
			if (elapsedFrames > 0)
			{
				this.mVelocity = newVelocity / elapsedFrames;
				if (mVelocityAligned && mVelocity != Vector2.Zero)
				{
					Vector2 normalVelocity = Vector2.Normalize(mVelocity);
					// Atan2(X, -Y) measures the angle from straight up in screen space: a velocity
					// of (0,-1) gives 0, and (1,0) gives a quarter turn.
					float newAngle = (float)Math.Atan2(normalVelocity.X, -normalVelocity.Y);
					this.mSprite.SetAngle(newAngle);
				}
			}
			else
			{
				this.mVelocity = Vector2.Zero;
			}

			float smoothFrames = mOwner.GetInertialSmoothFrames();
			// Blends the new velocity into the inertial one over smoothFrames. With 4 smoothing
			// frames and a 1-frame step, the result is 75% old and 25% new; with 1 smoothing frame
			// the inertial velocity simply becomes the new velocity.
			float prevMul = elapsedFrames / smoothFrames;
			float newMul = (smoothFrames - elapsedFrames) / smoothFrames;
			mInertialVelocity = mInertialVelocity * newMul + mVelocity * prevMul;

			this.SetPosition(dest);
			mSprite.Update(elapsedFrames);
		}

		internal void ApplyVelocityBidirectional(float elapsedFrames)
		{
			mPreviousPosition = mPosition;
			Vector2 gravityVelocity = new Vector2(0, mOwner.GetGravity()) * elapsedFrames;
			float multiplier = mOwner.GetIntertialMultiplier();
			Vector2 inertiaVelocity = (mInertialVelocity * multiplier + gravityVelocity) * elapsedFrames;
			mPosition += inertiaVelocity;

			this.SetPosition(mPosition);
			mSprite.Update(elapsedFrames);
		}

		/// <summary>
		/// Computes one target within mMaxDistance of the parent and another within mMaxDistance of
		/// the child, then moves the link to their midpoint.
		/// </summary>
		internal void ConstrainBidirectional(Vector2 parentPos, Vector2 childPos)
		{
			Vector2 parentConstrainPos = mPosition - parentPos;
			float parentConstrainlen = parentConstrainPos.Length();

			Vector2 childConstrainPos = mPosition - childPos;
			float childConstrainlen = childConstrainPos.Length();

			Vector2 refVec = childPos - parentPos;
			Vector2 invRefVec = -refVec;
			float refLen = refVec.Length();

			Vector2 parentDest;
			if (parentConstrainlen > 0.0f)
			{
				parentConstrainPos /= parentConstrainlen;
				float adjustedLength = Math.Min(parentConstrainlen, this.mMaxDistance);
				parentConstrainPos *= adjustedLength;
				parentDest = parentPos + parentConstrainPos;
			}
			else
			{
				parentDest = parentPos;
			}

			Vector2 childDest;
			if (childConstrainlen > 0.0f)
			{
				childConstrainPos /= childConstrainlen;
				float adjustedLength = Math.Min(childConstrainlen, this.mMaxDistance);
				childConstrainPos *= adjustedLength;
				childDest = childPos + childConstrainPos;
			}
			else
			{
				childDest = childPos;
			}


			Vector2 dest = (parentDest + childDest) * 0.5f;

			if (refLen > 0.0f)
			{
				refVec /= refLen;
				float angle = THUtil.GetAngleFromVector(refVec);
				// accounting for different reference of zero angle (pointing up vs pointing to the right)
				this.mSprite.SetAngle(angle - (float)Math.PI * 0.5f);
			}

			SetPosition(dest);
		}

		internal void ComputeVelocityBidirectional(float elapsedFrames)
		{
			// Velocity comes from the total motion since ApplyVelocityBidirectional saved
			// mPreviousPosition, so it includes every constraint pass.
			Vector2 distanceVec = mPosition - mPreviousPosition;
			if (elapsedFrames > 0)
			{
				this.mVelocity = distanceVec / elapsedFrames;
				if (mVelocityAligned && mVelocity != Vector2.Zero)
				{
					Vector2 normalVelocity = Vector2.Normalize(mVelocity);
					float newAngle = (float)Math.Atan2(normalVelocity.X, -normalVelocity.Y);
					this.mSprite.SetAngle(newAngle);
				}
			}
			else
			{
				this.mVelocity = Vector2.Zero;
			}

			float smoothFrames = mOwner.GetInertialSmoothFrames();
			float prevMul = elapsedFrames / smoothFrames;
			float newMul = (smoothFrames - elapsedFrames) / smoothFrames;
			mInertialVelocity = mInertialVelocity * newMul + mVelocity * prevMul;
		}
	}
}
