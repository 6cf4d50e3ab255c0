/*
 * Implements a crawling enemy that swallows the hero and drains their health. In IDLE it walks at
 * 0.25 units per frame, turning at walls and ledges. It grabs the hero once a widened copy of its
 * visual bounds covers at least 75% of the hero's collision rectangle. ATTACK pauses the hero and
 * drags them in until key frame 2. LEECH then registers the Hugger as the hero's swallowing NPC
 * and deals melee damage every 30 frames. After eight periods it begins dying, and BeginDeath
 * unpauses and releases the hero. The normal Draw is empty; the body is drawn in DrawPostFG.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory( typeof( THHugger ) )]
    class THHugger : THNPC
    {
        const float LEECH_PERIOD = 30.0f;
        const int LEECH_PERIODS = 8;
        const float SPEED = 0.25f;

        enum HuggerState
        {
            IDLE,
            ATTACK,
            LEECH
        }

        HuggerState mState = HuggerState.IDLE;
        float mLeechFrames = 0.0f;
        float mAttackFrames = 0.0f;
        int mLeechPeriods = 0;
        /// <summary>
        /// Set at grab time. BeginDeath uses it to release the hero, and OnHeroDied uses it to tell
        /// whether the hero died while held.
        /// </summary>
        THHero mSwallowedOpponent = null;
        /// <summary>
        /// Hero position at the moment of the grab; the start point of the drag lerp.
        /// </summary>
        Vector2 mOpponentPos;

        ///////////////////////////////////////////////////////////////////////
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate( "Hugger", new THNPCCreationDelegate( Create ) );
        }

        ///////////////////////////////////////////////////////////////////////
        public static THNPC Create( ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV )
        {
            return new THHugger( content, npcData, position, flipH );
        }

        ///////////////////////////////////////////////////////////////////////
        public THHugger( ContentManager content, THNPCData npcData,
            Vector2 position, bool flipH )
            : base(content, npcData, position, null)
        {
            // flipH starts it walking right at +0.25 per frame with a flipped sprite; otherwise it
            // walks left at -0.25.
            if ( flipH ) {
                mFacing = THFacingDirs.Right;
                mVelocity = new Vector2( SPEED, 0.0f );
                mSprite.SetFlip( SpriteEffects.FlipHorizontally );
            } else {
                mFacing = THFacingDirs.Left;
                mVelocity = new Vector2( -SPEED, 0.0f );
            }
            mSprite.PlayAnimation( "HuggerIdle", true );

            mSprite.SetPosition( position );
        }

        ///////////////////////////////////////////////////////////////////////
        public override void BeginDeath()
        {
            GetAdditionalSound( "Roar2" ).Play();

            mSprite.PlayAnimation( "HuggerDeath", true );
            // The hero is unpaused and its swallow link cleared before the base death runs.
            if ( mSwallowedOpponent != null ) {
                mSwallowedOpponent.SetPaused( false );
                mSwallowedOpponent.SetSwallowNPC( null );
            }

            base.BeginDeath();
        }

        ///////////////////////////////////////////////////////////////////////
        public override void OnHeroDied()
        {
            base.OnHeroDied();

            // A hero dying while held ends the Hugger too, which also releases the hero.
            if ( mSwallowedOpponent != null ) {
                BeginDeath();
            }
        }

        ///////////////////////////////////////////////////////////////////////
        protected override void UpdateInternal(float elapsedFrames)
        {
            // Dying, paused or stunned Huggers freeze in their current state, while the base
            // update still runs.
            if (mIsAlive == true && mIsDying == false && mPaused == false && 
                mDamageStunFrames == 0.0f)
            {
                switch ( mState ) {
                    case HuggerState.IDLE:
                        // Move along
                        mPosition = mPosition + mVelocity * elapsedFrames;

                        // See if we're going to run off a cliff
                        RectangleF visBounds = GetVisualBounds();
                        // Position has already moved, so a turn takes effect next frame. The
                        // probes sit at the leading visual edge, one unit above and one below
                        // mPosition.Y. A blocked point above turns it back, as does an open point
                        // below. This relies on mPosition.Y lying on the ground line.
                        if ( mFacing == THFacingDirs.Right ) {
                            if ( !DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    visBounds.Right, mPosition.Y - 1.0f ) ||
                                DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    visBounds.Right, mPosition.Y + 1.0f ) ) {
                                // There's a ledge below us (or a wall), turn around
                                mVelocity.X *= -1.0f;
                                mFacing = THFacingDirs.Left;
                            }
                        } else if ( mFacing == THFacingDirs.Left ) {
                            if ( !DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    visBounds.Left, mPosition.Y - 1.0f ) ||
                                DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    visBounds.Left, mPosition.Y + 1.0f ) ) {
                                // There's a ledge below us (or a wall), turn around
                                mVelocity.X *= -1.0f;
                                mFacing = THFacingDirs.Right;
                            }
                        }

                        mSprite.SetPosition( mPosition );

                        // See if we've run into the target
                        RectangleF attackBounds = GetVisualBounds();
                        // Widen the bounds on both sides
                        attackBounds.X -= 24.0f;
                        // 24 units added on each side, 48 in total.
                        attackBounds.Width += 48.0f;
                        THCharacter targetEnemy = GetTargetEnemy();
                        THHero targetHero = targetEnemy as THHero;
                        if ( targetHero != null ) {
                            RectangleF targetBounds =
                                targetEnemy.GetWorldCollisionBounds().CreateBoundingRect();

                            // The intersection uses integer rectangles, so fractions are
                            // truncated, and no overlap gives zero area. Example: a 16 by 32 hero
                            // has an area of 512. An overlap of 16 by 24 is 384, a ratio of 0.75,
                            // so the hero is grabbed.
                            RectangleF isctBounds = (RectangleF)Rectangle.Intersect( (Rectangle)targetBounds, (Rectangle)attackBounds );
                            float targetArea = targetBounds.Width * targetBounds.Height;
                            if ( ( isctBounds.Width * isctBounds.Height / targetArea ) >= 0.75f ) {
                                // We got him!
                                mSwallowedOpponent = targetHero;
                                mOpponentPos = targetHero.GetPosition();
                                if ( mOpponentPos.X < mPosition.X ) {
                                    mFacing = THFacingDirs.Left;
                                } else {
                                    mFacing = THFacingDirs.Right;
                                }
                                // The hero stays paused until BeginDeath unpauses it.
                                targetHero.SetPaused( true );

                                GetAdditionalSound( "Roar3" ).Play();

                                mSprite.PlayAnimation( "HuggerAttack", true );
                                mState = HuggerState.ATTACK;
                            }
                        }

                        // The sprite flip follows mFacing every idle frame, so it covers both
                        // turnarounds and the facing set at a grab.
                        if ( mFacing == THFacingDirs.Left ) {
                            mSprite.SetFlip( SpriteEffects.None );
                        } else {
                            mSprite.SetFlip( SpriteEffects.FlipHorizontally );
                        }
                        break;

                    case HuggerState.ATTACK:
                        // Wait until anim completes
                        if ( mSprite.GetKeyFrameIndex() == 2 ) {
                            // Reaching key frame 2 ends the drag: the munch animation is queued
                            // and the hero is snapped onto the Hugger.
                            mSprite.QueueAnimation( "HuggerMunch", 0 );
                            mSwallowedOpponent.SetPosition( mPosition );
                            mSwallowedOpponent.SetSwallowNPC( this );
                            mState = HuggerState.LEECH;
                        } else {
                            // The lerp factor is percent * 0.5, so the hero moves at most halfway.
                            // With a 40-frame animation, after 20 frames the hero is 25% of the
                            // way in.
                            mAttackFrames += elapsedFrames;
                            float percent = mAttackFrames / mSprite.GetDuration();
                            Vector2 newPos = Vector2.Lerp( mOpponentPos, mPosition, percent * 0.5f );
                            mSwallowedOpponent.SetPosition( newPos );
                        }
                        break;
                    case HuggerState.LEECH:
                        mLeechFrames += elapsedFrames;
                        // Subtracting the period keeps the overshoot. At 28 frames plus 4 elapsed,
                        // one period is counted and 2 frames carry over.
                        if ( mLeechFrames >= LEECH_PERIOD ) {
                            ++mLeechPeriods;
                            mLeechFrames -= LEECH_PERIOD;
                            // On the eighth period BeginDeath is called, and that period's leech
                            // damage still applies in the same frame.
                            if ( mLeechPeriods >= LEECH_PERIODS ) {
                                BeginDeath();
                            }
                            // Damage comes from the NPC data's melee weapon, truncated to an int.
                            THDamageResult result = DalviLin.GetGameplay().GetHero().LeechDamage(
                                (int)mNPCData.mMeleeWeapon.mDamage );
                            if ( result != THDamageResult.NONE ) {
                                GetAdditionalSound( "Roar1" ).Play();
                            }
                        }
                        break;
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        ///////////////////////////////////////////////////////////////////////
        public override void Draw(SpriteBatch spriteBatch,
            THCamera camera, Effect effect )
        { /* NOP */ }

        /// <summary>
        /// Because Draw is empty, the body appears only through this post-foreground pass.
        /// </summary>
        public override void DrawPostFG (SpriteBatch spriteBatch, THCamera camera,
            Effect effect)
        {
            base.Draw( spriteBatch, camera, effect );
        }
    }
}
