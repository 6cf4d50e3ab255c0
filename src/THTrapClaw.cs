/*
 * Drives a claw that sits on the side of a solid tile, lunges horizontally when the hero lines up
 * with it, and grips the wall it runs into. The constructor checks the tiles left and right of the
 * spawn point to pick a wall and snap to its edge. Attach sets the facing, the sprite flip and the
 * PEEK state, and the lunge reuses it when it ends. UpdateInternal runs the PEEK/ATTACK machine.
 * Under the ADDRESS glitch the lunge takes a separate branch that never re-attaches and can make
 * the claw die instead.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
    // THTrapClaw ////////////////////////////////////////////////////////
    [THFactory(typeof(THTrapClaw))]
    class THTrapClaw : THNPC
    {
        /// <summary>
        /// PEEK waits on the wall, and ATTACK slides horizontally until the claw is inside solid
        /// tiles again.
        /// </summary>
        private enum THTrapClawStates
        {
            PEEK,
            ATTACK
        };

        /// <summary>
        /// Lunge speed per frame, plus the trigger box around the claw: the hero's collision center
        /// must be within 256 on either side, whatever way the claw faces, and within 24
        /// vertically.
        /// </summary>
        private static float SPEED = 5.0f;
        private static float HORIZONTAL_ATTACK_RANGE = 256.0f;
        private static float VERTICAL_ATTACK_RANGE = 24.0f;

        THCollisionDirs mAttachedDir;
        THTrapClawStates mState;

        //'********
        //'Factory
        public static void AddToFactory()
        {
            // All three names build the same class through Create.
            THNPCFactory.AddDelegate("TrapClaw", Create);
            THNPCFactory.AddDelegate("TrapClaw_Meta", Create);
            THNPCFactory.AddDelegate("TrapClaw_Gamma", Create);
        }
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THTrapClaw(content, npcData, position);
        }

        //'********
        //'Constructor
        public THTrapClaw(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mPosition = position;

            // figure out what side of the tile this goes on
            {
                // Tile indices of the spawn point, found by dividing by 16 and flooring. Y is
                // taken one unit higher, so Y = 32 gives tile row 1 rather than 2.
                Vector2 tilePos = new Vector2((float)Math.Floor(position.X / 16.0f), //magic
                    (float)Math.Floor((position.Y - 1) / 16.0f)); //magic

                // A solid tile on the left wins over one on the right. The claw is snapped to the
                // shared tile edge and Y is lowered by 8; for spawn X = 40 (tile 2), a left wall
                // gives X = 32 and a right wall gives X = 48. If neither side is solid, Attach is
                // not called and the spawn position stays.
                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(tilePos.X - 1, tilePos.Y)))
                {
                    Attach(THCollisionDirs.Left);
                    mPosition.X = tilePos.X * 16.0f; //magic
                    mPosition.Y = mPosition.Y - 8;
                }
                else if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(tilePos.X + 1, tilePos.Y)))
                {
                    Attach(THCollisionDirs.Right);
                    mPosition.X = (tilePos.X + 1) * 16.0f; //magic
                    mPosition.Y = mPosition.Y - 8;
                }
            }

            mSprite.SetPosition(mPosition);
            // A random start frame keeps claws spawned together out of step.
            mSprite.SetFrameIndex(DalviLin.mGame.GetDateTimeRandom().Next(0, mSprite.GetKeyFrameCount()));
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Preloads the debris explosion used when lunging and re-attaching, each time the room
            // is entered.
            DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("TrapClawDebris");
        }

        //'********

        internal void Attach(THCollisionDirs AttachDir)
        {
            // Each attach restarts the peek loop with a stretch of frames-per-beat over the
            // animation duration, doubled; 30 frames per beat and a 60-frame animation give 0.5,
            // set as 1.0.
            mSprite.PlayAnimation("TrapClawPeak", true);
            float timeStretch = DalviLin.mGame.mAudio.GetFramesPerBeat() / mSprite.GetCurrentAnimation().GetDuration();
            mSprite.SetTimeStretch(timeStretch * 2); //magic
            mState = THTrapClawStates.PEEK;

            // On a left wall the claw faces right, and the other way round; any other direction
            // leaves facing and flip as they were.
            switch(AttachDir)
            {
                case THCollisionDirs.Left:
                    mFacing = THFacingDirs.Right;
                    mSprite.SetFlip(SpriteEffects.None);
                    break;
                case THCollisionDirs.Right:
                    mFacing = THFacingDirs.Left;
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    break;
            }
            mAttachedDir = AttachDir;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if(mIsAlive && !mPaused)
            {
                switch(mState)
                {
                    case THTrapClawStates.PEEK:
                        // Distance runs from the hero's collision center to the claw position, and
                        // each axis is tested separately.
                        Vector2 distVec = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() - mPosition;
                        float vertDist = (float)Math.Abs(distVec.Y);
                        float horzDist = (float)Math.Abs(distVec.X);
                        if(vertDist <= VERTICAL_ATTACK_RANGE && horzDist <= HORIZONTAL_ATTACK_RANGE) 
                        {
                            // WE GON ATTACK
                            THSpriteExplosion attackExpl = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("TrapClawDebris", mPosition, null, null, GetAllegiance());
                            if(attackExpl != null)
                            {
                                // The lunge goes the way the claw faces, and the debris sprite
                                // gets the opposite flip to the claw's own flip.
                                if(mFacing == THFacingDirs.Left)
                                {
                                    mVelocity.X = -SPEED;
                                    attackExpl.mSprite.SetFlip(SpriteEffects.None);
                                }
                                else
                                {
                                    mVelocity.X = SPEED;
                                    attackExpl.mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                                }
                            }
                            mSprite.PlayAnimation("TrapClawAttack", true);
                            // The attack animation runs at a quarter of the beat-relative stretch,
                            // where the peek used double.
                            float timeStretch = DalviLin.mGame.mAudio.GetFramesPerBeat() / mSprite.GetCurrentAnimation().GetDuration();
                            mSprite.SetTimeStretch(timeStretch * 0.25f); //magic
                            mState = THTrapClawStates.ATTACK;
                            GetAdditionalSound("Roar2").Play();
                        }
                        else if (mSprite.GetKeyFrameIndex() == 6 && mSprite.GetPreviousFrameIndex() != 6 && distVec.Length() < 27 * 16.0f)
                        {
                            GetAdditionalSound("Roar1").Play();
                        }
                        break;
                    case THTrapClawStates.ATTACK:
                        // Movement uses no collision solver, and the tile checks below decide when
                        // the lunge stops.
                        mPosition += mVelocity * elapsedFrames;
                        THTileMapGroup group = DalviLin.GetGameplay().GetCurrentTileMapGroup();
                        Vector2 frontPos;
                        Vector2 backPos;
                        // Front is the collision edge in the direction of travel and back is the
                        // trailing edge, both at the claw's center height.
                        if(mFacing == THFacingDirs.Left)
                        {
                            frontPos = new Vector2(GetWorldCollisionBounds().GetLeft(), mPosition.Y);
                            backPos = new Vector2(GetWorldCollisionBounds().GetRight(), mPosition.Y);
                        }
                        else
                        {
                            frontPos = new Vector2(GetWorldCollisionBounds().GetRight(), mPosition.Y);
                            backPos = new Vector2(GetWorldCollisionBounds().GetLeft(), mPosition.Y);
                        }

                        // Under the ADDRESS glitch the claw looks up the tile holding its back
                        // edge and never re-attaches. If that tile is neither damageable nor
                        // passable and the front point is also solid, the claw dies; a damageable
                        // tile there lets it keep moving.
                        if ((mGlitchTypes & THGlitchType.ADDRESS) != 0)
                        {
                            Vector2 tilePos = backPos / 16;
                            int x = (int)tilePos.X;
                            int y = (int)tilePos.Y;
                            int index = group.GetTileIndex(x, y);
                            THWorldLayer layer = DalviLin.GetGameplay().GetCurrentWorldLayer();
                            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
                            if (room.GetDamageableTile(index) == null)
                            {
                                if (group.GetPassable(index))
                                {
                                    RectangleF bounds = group.GetBounds(index);
                                    bool hit = false;
                                    hit |= bounds.Intersects(DalviLin.GetGameplay().GetIndra().GetWorldCollisionBounds().CreateBoundingRect());
                                    if (!hit && DalviLin.GetGameplay().GetDrone().GetIsActiveHero())
                                    {
                                        hit |= bounds.Intersects(DalviLin.GetGameplay().GetDrone().GetWorldCollisionBounds().CreateBoundingRect());
                                    }
                                    if (!hit)
                                    {
                                        THDamageableTile damTile = room.GetDamageableTile(index);
                                        if (damTile != null && damTile.GetDamageableTileData().mTimeUntilReconstruct > 0)
                                        {
                                            damTile.Destruct(true);
                                            damTile.RequestReconstruction();
                                        }
                                    }
                                }
                                else if (!group.GetPointPassableOrPlatform(frontPos))
                                {
                                    // Returning here also skips base.UpdateInternal for this
                                    // frame.
                                    Die();
                                    return;
                                }
                            }
                        }
                        else if (!group.GetPointPassableOrPlatform(frontPos) && !group.GetPointPassableOrPlatform(backPos))
                        {
                            if(mFacing == THFacingDirs.Left)
                            {
                                Attach(THCollisionDirs.Left);
                                mPosition.X = ((float)Math.Floor(backPos.X / 16.0f) + 1) * 16.0f;
                                // Re-attach debris has no allegiance, unlike the lunge debris,
                                // which uses the claw's allegiance.
                                THSpriteExplosion debris = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("TrapClawDebris", mPosition, null, null, THAllegiance.NONE);
                                if(debris != null)
                                {
                                    debris.mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                                }
                            }
                            else
                            {
                                Attach(THCollisionDirs.Right);
                                mPosition.X = ((float)Math.Floor(backPos.X / 16.0f)) * 16.0f;
                                THSpriteExplosion debris = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("TrapClawDebris", mPosition, null, null, THAllegiance.NONE);
                                if (debris != null)
                                {
                                    debris.mSprite.SetFlip(SpriteEffects.None);
                                }
                            }
                        }
                        else if (mSprite.GetKeyFrameIndex() == 0 && mSprite.GetPreviousFrameIndex() != 0)
                        {
                            GetAdditionalSound("Roar3").Play();
                        }

                        mSprite.SetPosition(mPosition);
                        break;
                    default:
                        break;
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
