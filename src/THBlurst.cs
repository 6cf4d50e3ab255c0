/*
 * Drives a crawling enemy that moves in discrete steps, one each time its crawl animation
 * finishes. At each step, a close enough hero raises the crawl level by one, from 1 up to 4, which
 * picks a different crawl animation. The step after reaching level 4 makes it burst and enter
 * BURST, where it does nothing further. The burst spawns 32 child NPCs, or under an ADDRESS glitch
 * drops a health fragment or an ordinary item instead. It reverses at walls and ledges, and the
 * sprite flip follows its facing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    //--------------------------------------------------------------
    // THBlurst the NPC
    //--
    //--------------------------------------------------------------
    class THBlurst : THNPC
    {
        private enum THBlurstState
        {
            WALK,
            BURST
        }
        private THBlurstState mState;

        /// <summary>
        /// Selects the "BlurstCrawl" + level animation; it runs from 1 to 4.
        /// </summary>
        private int mCrawlLevel = 1;

        /// <summary>
        /// The ranges shrink, so each level needs the hero closer. Example: with the hero 150 px
        /// away, level 1 goes to 2 (150 &lt; 224) and the next step to 3 (150 &lt; 160), but it
        /// then stays at 3 because 150 is not under 96.
        /// </summary>
        private const float AGGRO_RANGE_1 = 224.0f;
        private const float AGGRO_RANGE_2 = 160.0f;
        private const float AGGRO_RANGE_3 = 96.0f;

         private const int NUM_CHILDREN = 32;
         private const float CHILD_SPREAD = 1.0f;

        public THBlurst(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mState = THBlurstState.WALK;

            mSprite.PlayAnimation("BlurstCrawl1", true);

            // A null map object defaults to facing left.
            if (mapObject != null && mapObject.mFlipH)
            {
                mFacing = THFacingDirs.Right;
            }
            else
            {
                mFacing = THFacingDirs.Left;
            }
            mSprite.SetFacing(mFacing);

            mSprite.SetPosition(mPosition);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                Vector2 heroDisplacement = DalviLin.GetGameplay().GetHero().GetPosition() - GetPosition();
                float heroDistance = heroDisplacement.Length();

                switch (mState)
                {
                    case THBlurstState.WALK:

                        // Movement happens only when the current crawl animation has finished, so
                        // the crawl speed depends on how long that animation is.
                        if (mSprite.IsFinished())
                        {
                            // A normal step is 7 px; the burst step uses 6 px. It is negated below
                            // when facing left.
                            float dist = 7f;
                            if (mCrawlLevel == 1 && heroDistance < AGGRO_RANGE_1)
                            {
                                mCrawlLevel = 2;
                            }
                            else if (mCrawlLevel == 2 && heroDistance < AGGRO_RANGE_2)
                            {
                                mCrawlLevel = 3;
                            }
                            else if (mCrawlLevel == 3 && heroDistance < AGGRO_RANGE_3)
                            {
                                mCrawlLevel = 4;
                            }
                            else if(mCrawlLevel == 4)
                            {
                                mSprite.PlayAnimation("BlurstBurst", true);
                                
                                if(!IsGlitched(THGlitchType.ADDRESS))
                                {
                                    // Each child is placed at a random angle and a random distance
                                    // of up to CHILD_SPREAD px from attachment point 0, then
                                    // linked back to this NPC with SetParent.
                                    for (int i = 0; i < NUM_CHILDREN; i++)
                                    {
                                        float dropDist = (float)mRandom.NextDouble() * CHILD_SPREAD;
                                        Vector2 drop = THUtil.GetVectorFromAngle(MathHelper.Lerp(0.0f, MathHelper.TwoPi, (float)mRandom.NextDouble()));
                                        Vector2 spawnPos = mSprite.GetAttachmentPoint(0) + (drop * dropDist);
                                        THBlurstSpawn blurst = DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().mContent, null, "BlurstSpawn", spawnPos, false, false) as THBlurstSpawn;
                                        DalviLin.GetGameplay().GetCurrentRoom().AddNPC(blurst);
                                        blurst.SetParent(this);
                                    }
                                }
                                else if (!DalviLin.mGame.GetCurrentSave().IsItemAcquired("HealthNodeFragment15"))
                                {
                                    Vector2 position = mSprite.GetAttachmentPoint(0);
                                    // The item takes the attachment point's X but the body's
                                    // ground Y.
                                    position.Y = mPosition.Y;
                                    THItem item = DalviLin.mGame.GetItemFactory().CreateNonConsumable("HealthNodeFragment15", position);
                                    if (item != null)
                                    {
                                        DalviLin.GetGameplay().GetCurrentRoom().AddItem(item);
                                    }
                                }
                                else
                                {
                                    CreateItemDrop(true);
                                }
                                GetAdditionalSound("Blurst").Play();
                                mState = THBlurstState.BURST;
                                dist = 6f;
                            }

                            if (mFacing == THFacingDirs.Left)
                            {
                                dist = -dist;
                            }

                            Vector2 pos = mPosition;

                            pos.X += dist;

                            // On the burst step the crawl animation is not restarted and the wall
                            // check is skipped, but the position still moves.
                            if (mState != THBlurstState.BURST)
                            {
                                mSprite.PlayAnimation("BlurstCrawl" + mCrawlLevel, true);
                                mSprite.RestartAnimation();
                                mSprite.SetPosition(pos);

                                RectangleF collisionBounds = GetWorldCollisionBounds().CreateBoundingRect();

                                if (mFacing == THFacingDirs.Right)
                                {

                                    // Same edge test as a ledge check: the enemy turns if the spot
                                    // just above ground at its leading edge is blocked, or if the
                                    // spot just below is open. The new facing only affects the
                                    // next step.
                                    if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(collisionBounds.Right + mVelocity.X, mPosition.Y - 1) ||
                                        DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(collisionBounds.Right + mVelocity.X, mPosition.Y + 1))
                                    {
                                        mFacing = THFacingDirs.Left;
                                    }
                                }
                                else if (mFacing == THFacingDirs.Left)
                                {
                                    if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(collisionBounds.Left + mVelocity.X, mPosition.Y - 1) ||
                                        DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(collisionBounds.Left + mVelocity.X, mPosition.Y + 1))
                                    {
                                        mFacing = THFacingDirs.Right;
                                    }
                                }
                            }

                            // The step is applied here for both a normal crawl step and the burst
                            // step.
                            SetPosition(pos);
                        }

                        break;
                    case THBlurstState.BURST:
                        break;
                }

                if (mFacing == THFacingDirs.Right)
                {
                    // The sprite is mirrored when facing right.
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
