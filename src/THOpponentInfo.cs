/*
 * Records what one NPC knows about one opponent: suspicion, threat, whether it was seen this frame
 * and last frame, and the last observed position, velocity, bounds and sprite frame. Records are
 * filled in and read by the AI component.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THOpponentInfo
    {
        /// <summary>
        /// Smoothing window for the average velocity: each frame's new sample weighs elapsedFrames
        /// / 10.
        /// </summary>
        internal const float VELOCITY_SMOOTH_FRAMES = 10.0f;

        internal THCharacter mCharacter;
        internal float mThreatLevel;                 // used to determine who to target in combat
        internal float mSuspicionLevel;
        /// <summary>
        /// MaxValue means the opponent has not been seen this frame.
        /// </summary>
        internal float mDistanceFromEyeThisFrame = float.MaxValue;
        internal bool mSeenThisFrame;
        internal bool mSeenPreviousFrame;

        internal Vector2 mLastKnownPosition = Vector2.Zero;
        internal Vector2 mLastKnownVelocity = Vector2.Zero;
        internal Vector2 mLastKnownAverageVelocity = Vector2.Zero;
        /// <summary>
        /// The NPC's own position when the opponent was last observed.
        /// </summary>
        internal Vector2 mOurPositionAtLastKnown = Vector2.Zero;
        internal THCollidable mLastKnownBounds;

        // last known animation frame, origin and flip
        internal THFrameData mLastFrame;
        internal Vector2 mLastFrameOrigin;
        internal SpriteEffects mLastFrameFlip;

        internal THOpponentInfo(THCharacter character)
        {
            mCharacter = character;
        }
        internal float GetThreat()
        {
            return mThreatLevel;
        }
        internal void ClearSuspicion()
        {
            mSuspicionLevel = 0.0f;
        }
    }
}
