/*
 * Implements a flying enemy that bobs around its spawn point until the hero comes within 128 units
 * or it takes damage. It then chases a point above the hero that sweeps from side to side,
 * accelerating up to a speed cap and resolving tile collisions. A seven-segment sprite chain hangs
 * from its "Muzzle0" attachment as a tail. Glitch hides the tail and spawns one consumable per
 * segment in the current room. While the ADDRESS glitch is active, the chain is updated and each
 * consumable not yet attracted is pinned to its segment. Nothing in this class sets the state back
 * to IDLE.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory( typeof( THHoverling ) )]
    class THHoverling : THNPC
    {
        const float WAVE_PER_BEAT_X = 1.0f;
        const float WAVE_PER_BEAT_Y = 1.0f;
        const float WAVE_AMPLITUDE_X = 10.0f;
        const float WAVE_AMPLITUDE_Y = 10.0f;
        const float MIN_TIMESTRETCH = 1.0f;
        /// <summary>
        /// MIN_TIMESTRETCH applies at rest and MAX_TIMESTRETCH at MAX_SPEED. A speed of 1.5 gives a
        /// fraction of 0.5 and a stretch of 0.625.
        /// </summary>
        const float MAX_TIMESTRETCH = 0.25f;

        const float MAX_SPEED = 3.0f;
        const float ACCELERATION = 0.075f;
        const float AGGRO_RANGE = 128.0f;
        const float BOUNCE_SPEED = 3.0f;
        const float MIN_DISTANCE = 44.0f;

        const int NUM_TAIL_SEGS = 7;

        /// <summary>
        /// The target X swings up to 96 units to either side of the hero over each 120-frame cycle.
        /// </summary>
        const float STRAFE_RANGE = 96.0f;
        const float STRAFE_RATE = 120.0f;

        enum THHoverlingState
        {
            IDLE,
            ATTRACT
        }

        THHoverlingState mState = THHoverlingState.IDLE;

        THSpriteChain mTail;
        float mStrafeTicks = 0.0f;
        /// <summary>
        /// Wave-motion clock, advanced on every alive and unpaused frame, stunned ones included.
        /// </summary>
        float mElapsedFrames = 0.0f;
        float mBeatOffset;
        Vector2 mStartingPosition;

        List<THConsumableItem> mGlitchedTail;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate( "Hoverling", new THNPCCreationDelegate( Create ) );
        }

        public static THNPC Create( ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV )
        {
            return new THHoverling( content, npcData, position );
        }

        public THHoverling( ContentManager content, THNPCData npcData,
            Vector2 position )
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation( "HoverlingIdle", true );
            mPosition = position;
            mSprite.SetPosition( mPosition );

            mStartingPosition = position;
            mState = THHoverlingState.IDLE;

            // Each NPC spawned earlier in the room adds 0.5 to the wave offset, so Hoverlings in
            // one room bob out of phase.
            mBeatOffset = mNPCsSpawnedInRoom * 0.5f;

            // Add the tail:
            int attachmentIndex = mSprite.GetAttachmentIndex( "Muzzle0" );
            // The chain starts at the "Muzzle0" point and is attached to the sprite at the same
            // index once it has been built.
            Vector2 startPos = mSprite.GetAttachmentPoint( attachmentIndex );
            mTail = new THSpriteChain( startPos,
                THSpriteChainType.UNIDIRECTIONAL,
                NUM_TAIL_SEGS );
            mTail.SetGravity( 1.5f );
            mTail.SetInertialMultiplier( 0.0f );

            // Make all the segments
            for ( int i = 0; i < NUM_TAIL_SEGS; i++ ) {
                // Each segment is a new sprite sharing the body's sprite data and texture, so the
                // tail segment animation comes from the same sheet.
                THSprite segment = new THSprite( ( (THSprite)mSprite ).GetSpriteData(), ( (THSprite)mSprite ).GetTexture() );
                segment.PlayAnimation( "HoverlingTailSeg", true );

                float height = segment.GetVisualBounds().Height;
                // The first segment is offset only half its height from the attachment; the rest
                // use their full height.
                if ( i == 0 ) {
                    height *= 0.5f;
                }
                // Since this is static, they don't *exactly* overlap (so the ends don't look fuzzy)
                mTail.SetSprite( segment, new Vector2( 0.0f, height ),
                    i );
            }

            // Calling Straighten without doing an Update will sometimes
            // include the parent scale, resulting in dots at the bottom chain.
            mTail.Straighten( Vector2.UnitY );

            ( (THSprite)mSprite ).AttachSprite( mTail, attachmentIndex );
        }

        public override THDamageResult TakeDamage(THWeapon weapon,
            THCharacter attacker,
            ref THCollisionResults collisionResults)
        {
            // Any hit switches it to chasing, even in IDLE while stunned, before the base class
            // handles the damage.
            mState = THHoverlingState.ATTRACT;

            return base.TakeDamage(weapon, attacker, ref collisionResults);
        }

        public override void Glitch( THGlitchType glitchType )
        {
            // If the player is releasing glitch, detach the tail segments,
            // and disable collision
            mTail.DetachSprites();

            // One consumable per segment, added in segment order. UpdateInternal indexes entries 0
            // to 6 against the matching segments.
            mGlitchedTail = new List<THConsumableItem>( NUM_TAIL_SEGS );

            bool canDropBombs = false;
            // A save with nonzero max nano points spawns bomb drops; otherwise the tail becomes
            // health drops.
            if ( DalviLin.mGame.GetCurrentSave().GetMaxNanoPoints() != 0.0f ) {
                canDropBombs = true;
            }

            for ( int i = 0; i < NUM_TAIL_SEGS; i++ ) {
                THBaseSprite segment = mTail.GetSprite( i );
                segment.SetVisible( false );
                Vector2 pos = segment.GetPosition();

                THConsumableItem consumable;
                if ( canDropBombs ) {
                    consumable = DalviLin.mGame.GetItemFactory().CreateConsumable( "GudAnnaBombDrop", pos );
                } else {
                    consumable = DalviLin.mGame.GetItemFactory().CreateConsumable( "HealthDrop1", pos );
                }

                DalviLin.GetGameplay().GetCurrentRoom().AddConsumable( consumable );
                mGlitchedTail.Add( consumable );
            }
            mTail.SetSpriteCollisionFlags( THSpriteCollisionFlags.DISABLED );

            // The base glitch runs only after the tail has been converted and its collision turned
            // off.
            base.Glitch( glitchType );
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive == true && mPaused == false)
            {
                mElapsedFrames += elapsedFrames;

                Vector2 attackPos = DalviLin.GetGameplay().GetHero().GetPosition();
                Vector2 deltaPos = attackPos - mPosition;

                // Wave around
                Vector2 waveMotion = DalviLinObject.ComputeWaveMotion( mElapsedFrames, mBeatOffset,
                     WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y,
                     WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y );
                // IDLE and ATTRACT are separate ifs, so a switch made in IDLE runs the chase step
                // in the same frame. While stunned in IDLE, the position stays frozen.
                if (mState == THHoverlingState.IDLE)
                {
                    if (mDamageStunFrames == 0.0f)
                    {
                        // Use this to wave around when idle
                        mPosition = mStartingPosition + waveMotion;

                        // Idle until the Hero is within aggro range
                        if (deltaPos.Length() < AGGRO_RANGE)
                        {
                            mState = THHoverlingState.ATTRACT;
                        }
                    }
                }
                // Once the Hero has been spotted, move back and forth in front of them
                if (mState == THHoverlingState.ATTRACT)
                {
                    mStrafeTicks += elapsedFrames;

                    Vector2 positionOffset;
                    // This vector points from the hero to the Hoverling, so the clamped angle
                    // picks which side of the hero it stays on.
                    Vector2 vecToHero = -deltaPos;

                    // Normalize the angle, then clamp it so Hoverling doesn't go below the Hero's head
                    vecToHero.Normalize();
                    vecToHero = THUtil.GetVectorFromAngle(THUtil.DegreesToRadians(MathHelper.Clamp(THUtil.RadiansToDegrees(THUtil.GetAngleFromVector(vecToHero)), 225, 315)));
                    positionOffset = vecToHero * MIN_DISTANCE;

                    Vector2 heroPos = attackPos;
                    // Offset the Hero position, floating above their head
                    heroPos.Y -= MIN_DISTANCE;
                    // The fraction of the cycle times pi, passed through sine, goes 0 to 1 and
                    // back to 0. At tick 30 the fraction is 0.25, sin(pi/4) is 0.707, and the X
                    // offset is -96 + 192 * 0.707, about 39.8. At tick 0 the offset is -96; at
                    // tick 60 it is +96.
                    float trackAngle = (float)(mStrafeTicks % STRAFE_RATE) / STRAFE_RATE;
                    trackAngle *= MathHelper.Pi;
                    trackAngle = (float)Math.Sin(trackAngle);

                    // Give a little vertical strafing
                    heroPos += waveMotion;
                    heroPos.X += MathHelper.Lerp(-STRAFE_RANGE, STRAFE_RANGE, trackAngle);
                    Vector2 vecToTarget = heroPos - mPosition;

                    // When the Hoverling is exactly on target, velocity is zeroed and the time
                    // stretch keeps its last value.
                    if (vecToTarget != Vector2.Zero)
                    {
                        Vector2 normVecToTarget = vecToTarget;
                        normVecToTarget.Normalize();
                        // Adds 0.075 per frame toward the target, then rescales to at most 3 while
                        // keeping direction. (3, 0) plus (0, 0.075) has length 3.0009 and is
                        // scaled back to 3. The speed check avoids normalizing a zero vector.
                        Vector2 acceleration = normVecToTarget * ACCELERATION * elapsedFrames;
                        mVelocity += acceleration;
                        float speed = MathHelper.Min(MAX_SPEED, mVelocity.Length());
                        if (speed != 0.0f)
                        {
                            Vector2 normVelocity = Vector2.Normalize(mVelocity);
                            mVelocity = normVelocity * speed;
                        }

                        // Adjust the time stretch to the speed
                        float maxFrac = speed / MAX_SPEED;
                        float timeStretch = MathHelper.Lerp(MIN_TIMESTRETCH, MAX_TIMESTRETCH, maxFrac);
                        mSprite.SetTimeStretch(timeStretch);
                    }
                    else
                    {
                        mVelocity = Vector2.Zero;
                    }
                    THCollisionResults results;

                    // Collision is resolved against the current tile map group using the local
                    // collision rectangle, and the results replace both position and velocity.
                    THRectanglePhysics.ComputeCollision(
                        DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                        mPosition, GetLocalCollisionBounds().CreateBoundingRect(),
                        mVelocity,
                        elapsedFrames, false, out results);

                    mPosition = results.mNewPosition;
                    mVelocity = results.mNewVelocity;

                    mSprite.SetPosition( mPosition );
                }

                // Only update the tails if the address glitch is happening
                if ((mGlitchTypes & THGlitchType.ADDRESS) != 0)
                {
                    // mGlitchedTail is only built in Glitch; this loop expects its seven entries.
                    Vector2 gruntAttachment = mSprite.GetAttachmentPoint(0);
                    mTail.SetPosition(gruntAttachment);
                    mTail.Update(elapsedFrames);

                    for (int i = 0; i < NUM_TAIL_SEGS; ++i)
                    {
                        THConsumableItem glitchedSprite = mGlitchedTail[i];
                        THBaseSprite tailSegment = mTail.GetSprite(i);

                        // Attracted consumables are left to their own movement. The rest have
                        // their velocity zeroed and copy their segment's position every frame.
                        if (!glitchedSprite.IsAttracted())
                        {
                            glitchedSprite.SetVelocity(Vector2.Zero);
                            glitchedSprite.SetPosition(tailSegment.GetPosition());
                        }
                    }
                }

            }

            // The base update runs every frame, including dead or paused ones.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
