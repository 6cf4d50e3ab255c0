/*
 * Fires a branching beam: a tree of laser segments that grows outward from the muzzle along
 * randomly forked paths and then retracts from its base. THVoranj owns the root THVoranjLaser,
 * whose constructor recursively builds every node once, each with its own THLaser. When the action
 * input is held and no beam is running, Update rebuilds the tree's geometry from the current
 * position and angle. Each frame after that, it passes a head distance and a tail distance, both
 * measured along the branches, down the tree. Each node shows only the part of its segment lying
 * between those distances, and a branch stops feeding its children once its laser reports surface
 * contact.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    /// <summary>
    /// One segment of the beam tree, holding its own laser, a parent link used for accumulated
    /// length, and a child array that is null at the deepest level.
    /// </summary>
    class THVoranjLaser
    {
        public THLaser mLaser;
        public THVoranjLaser[] mChildren;
        private THVoranjLaser mParent;
        
        private int mBranchLevel;
        
        private const float ANGLE_MIN = 0;
        /// <summary>
        /// Upper bound, in radians, of the random angle by which a child deviates from its parent's
        /// direction.
        /// </summary>
        private const float ANGLE_MAX = 0.3926991f;
        public const float CHILD_LENGTH = 48f;
        public const float ROOT_LENGTH = 16f;
        public float mAngle;
        public float mLength;
        /// <summary>
        /// Distance along the path from the root start to this segment's end, which is its own
        /// length plus the parent's accumulated length. With ROOT_LENGTH 16 and CHILD_LENGTH 48, a
        /// depth-2 node gets 16 + 48 + 48 = 112.
        /// </summary>
        public float mAccumulatedLength;
        Vector2 mStartPos;
        Vector2 mEndPos;
        
        /// <summary>
        /// Builds the whole subtree eagerly, giving each child branchLevel - 1. The root THVoranj
        /// creates (level 6, two children) therefore yields 127 nodes.
        /// </summary>
        public THVoranjLaser(THVoranjLaser parent, int branchLevel, int numChildren, THWeapon weapon, ContentManager content, Texture2D laserTexture, float width,
                                    THSpriteData spriteData, Texture2D spriteTexture, string impactAnimation)
        {
            mParent = parent;

            mLaser = new THLaser(weapon, content, laserTexture, 5f, spriteData, spriteTexture, impactAnimation);
            mLaser.SetImpactColor(new Color(138, 255, 103));
            mLaser.SetRenderType(THRenderType.Alpha);

            mBranchLevel = branchLevel;
            // A branchLevel of zero leaves mChildren null, which every recursive method checks.
            if (branchLevel > 0)
            {
                mChildren = new THVoranjLaser[numChildren];
                for (var i = 0; i < numChildren; i++)
                {
                    mChildren[i] = new THVoranjLaser(this, mBranchLevel - 1, numChildren, weapon, content, laserTexture, width, spriteData, spriteTexture, impactAnimation);
                }
            }
        }

        /// <summary>
        /// Releases this node's laser first, then every descendant's, depth first.
        /// </summary>
        internal void Shutdown()
        {
            mLaser.Shutdown();
            if (mChildren != null)
            {
                for (var i = 0; i < mChildren.Length; i++)
                {
                    mChildren[i].Shutdown();
                }
            }
        }

        /// <summary>
        /// Recomputes geometry for this subtree and hides all its lasers, and must run after each
        /// new shot because Update reads the stored start, angle and lengths. Children are rebuilt
        /// only after this node's fields are set, so each child adds an up-to-date parent
        /// accumulated length.
        /// </summary>
        internal void RebuildTree(Vector2 startPos, float angle, float length, THCharacter character)
        {
            mAngle = angle;
            mLength = length;
            mAccumulatedLength = length;
            mStartPos = startPos;
            if (mParent != null)
            {
                mAccumulatedLength += mParent.mAccumulatedLength;
            }
            mEndPos = new Vector2((float)Math.Cos(angle) * length, (float)Math.Sin(angle) * length);
            mEndPos += startPos;

            mLaser.SetStartPos(startPos);
            mLaser.SetEndPos(mEndPos);
            mLaser.SetVisible(false);

            if (mChildren != null)
            {
                // The first child takes a positive offset and the second a negative one, so two
                // children fork to both sides of the parent's direction. Each offset is a random
                // fraction of ANGLE_MAX.
                bool altAngle = false;
                foreach (var child in mChildren)
                {
                    var angleOffset = MathHelper.Lerp(ANGLE_MIN, ANGLE_MAX, (float)character.GetRandom().NextDouble());
                    if (altAngle)
                    {
                        angleOffset = -angleOffset;
                    }
                    altAngle = !altAngle;
                    angleOffset += mAngle;
                    child.RebuildTree(mEndPos, angleOffset, CHILD_LENGTH, character);
                }    
            }
        }

        internal void SetVisibleRecursive(bool onoff)
        {
            mLaser.SetVisible(onoff);
            if (mChildren != null)
            {
                foreach (var child in mChildren)
                {
                    child.SetVisibleRecursive(onoff);
                }
            }
        }
        
        /// <summary>
        /// Applies one color to every laser in the subtree; THVoranj calls this on each draw to
        /// fade the whole beam.
        /// </summary>
        internal void SetColor(Color color)
        {
            mLaser.SetColor(color);
            if (mChildren != null)
            {
                foreach (var child in mChildren)
                {
                    child.SetColor(color);
                }
            }
        }
        
        /// <summary>
        /// Shows the part of this segment between startDistance (tail) and endDistance (head), both
        /// measured from the root start along the path. Example: with the head at 40, the root
        /// (length 16) is drawn at full length. A depth-1 child (parent accumulated 16) is drawn 40
        /// - 16 = 24 long.
        /// </summary>
        internal void Update(float elapsedFrames, THCharacter character, float startDistance, float endDistance)
        {
            var parentAccumulatedLength = 0f;
            if (mParent != null)
            {
                parentAccumulatedLength = mParent.mAccumulatedLength;
            }            
            var surfaceContact = false;
            // The head has not reached this segment yet, so it is hidden and its subtree is
            // skipped, since every node below has a larger parent accumulated length.
            if (endDistance > parentAccumulatedLength)
            {
                mLaser.SetStartPos(mStartPos);
                var targetDist = endDistance - parentAccumulatedLength;
                targetDist = Math.Min(targetDist, mLength);
                targetDist = Math.Max(targetDist, 1); //the min needs to be > 0 or the cable gets "stuck" at point 0
                var newEndPos = mStartPos + new Vector2((float)Math.Cos(mAngle) * targetDist, (float)Math.Sin(mAngle) * targetDist);
                mLaser.SetEndPos(newEndPos);
                mLaser.Update(elapsedFrames, character);

                // Read after updating the laser at the head's extent; contact stops the beam from
                // growing into this node's children.
                surfaceContact = mLaser.GetSurfaceContact();

                // The tail has not yet passed this segment's end, so part of it is still shown.
                if (startDistance <= mAccumulatedLength)
                {
                    var startDist = startDistance - parentAccumulatedLength;
                    // The tail falls inside the segment, so the start moves forward along the
                    // segment's direction and the beam appears to retract from its base. The check
                    // uses the laser's length as it stands after its update.
                    if (startDist > 0f && startDist < mLaser.GetLength())
                    {
                        var newStartPos = mStartPos + new Vector2((float)Math.Cos(mAngle) * startDist, (float)Math.Sin(mAngle) * startDist); 
                        mLaser.SetStartPos(newStartPos);
                        mLaser.SetEndPos(newEndPos);
                    }
                    mLaser.SetVisible(true);
                }
                else
                {
                    mLaser.SetVisible(false);
                }
            }
            else
            {
                mLaser.SetVisible(false);
                return;
            }

            // Children are visited only when this segment touched no surface, so a blocked branch
            // does not extend past the contact and its subtree is not updated on that frame.
            if (mChildren != null && surfaceContact == false)
            {
                foreach (var child in mChildren)
                {
                    child.Update(elapsedFrames, character, startDistance, endDistance);
                }        
            }
        }
        
        /// <summary>
        /// Draws this node's laser before its children, recursing through the whole subtree.
        /// </summary>
        internal void Draw(SpriteBatch spriteBatch, THCamera camera)
        {
            mLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
            if (mChildren != null)
            {
                foreach (var child in mChildren)
                {
                    child.Draw(spriteBatch, camera);
                }    
            }
        }
    }
    /// <summary>
    /// Weapon that drives the beam tree. After each shot mLerp runs from 1 down to 0 over
    /// LERP_FRAMES frames and sets how far the head and tail have travelled.
    /// </summary>
    class THVoranj : THWeapon
    {
        THSpriteExplosionData mMuzzleFlashData;
        const int NUM_BRANCHES = 2;
        const int BRANCH_LEVELS = 7;
        const float LERP_FRAMES = 12;
        float mLerp;
        public THVoranjLaser mRootLaser;
        public THVoranj(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            :
            base(content, weaponData, spriteData, texture)
        {
            mMuzzleFlashData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteExplosionData(GetMuzzleFlashName());
            var laserTexture = content.Load<Texture2D>("Art/Textures/Effects/" + GetLaserTexture());
            // BRANCH_LEVELS - 1 is passed because the root itself counts as one level, giving
            // seven levels in all.
            mRootLaser = new THVoranjLaser(null, BRANCH_LEVELS - 1, NUM_BRANCHES, this, content, laserTexture, 5f, spriteData, texture, GetImpactName());
        }

        public override void Shutdown()
        {
            mRootLaser.Shutdown();
            base.Shutdown();
        }
        
        /// <summary>
        /// Does nothing; a shot starts in Update when the action input is held and no beam is
        /// animating.
        /// </summary>
        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
        }
        
        /// <summary>
        /// Keeps updates running while a beam is still animating, even if the weapon is no longer
        /// equipped.
        /// </summary>
        public override bool RequiresUpdate()
        {
            return IsEquipped() || mLerp > 0f;
        }
        
        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
         	base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            // The character is read as THIndra to query its input below.
            var indra = character as THIndra;
            
            mIsFiring = false;
            // A new shot can only start once the previous beam has finished and mLerp is back at
            // zero.
            if (mLerp <= 0f)
            {
                if (canFire && mEquipped && indra.mInput.ActionDepressed(mAction))
                {
                    mIsFiring = true;
                    mLerp = 1f;
                    // Tree geometry, including the random branch angles, is fixed at the moment of
                    // firing, so the beam does not follow later changes in aim.
                    mRootLaser.RebuildTree(position, angle, THVoranjLaser.ROOT_LENGTH, character);
                    var explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(GetMuzzleFlashName(), Vector2.Zero, this, character, character.GetSprite(), "Muzzle0", character.GetAllegiance());
                    if (explosion != null)
                    {
                        explosion.SetOverallScale(GetMuzzleFlashScale());
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // At one frame per update, 12 updates take mLerp from 1 to 0.
                mLerp -= elapsedFrames / LERP_FRAMES;
                // Once mLerp drops below zero, the beam is hidden and the weapon reports no
                // update. Landing exactly on zero still runs one last update at full extent.
                if (mLerp < 0f)
                {
                    mLerp = 0f;
                    mRootLaser.SetVisibleRecursive(false);
                    return false;
                }
            }

            // 304 equals ROOT_LENGTH plus six CHILD_LENGTH segments (16 + 288), the accumulated
            // length of the deepest nodes, so the head reaches the tips as mLerp reaches 0. The
            // tail follows at half the head's distance, so at mLerp 0.5 the head is at 152 and the
            // tail at 76. On the firing frame mLerp is 1, so the head is at 0 and nothing shows
            // yet.
            var finalDistance = 304 * (1 - mLerp);
            var startDist = finalDistance * 0.5f;
            
        	mRootLaser.Update(elapsedFrames, character, startDist, finalDistance);
            return true;
        }
        
        public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
        {
            // Color.White scaled by mLerp * 4 clamps to full white until mLerp falls to 0.25 and
            // then fades out, so at mLerp 0.125 the color is at half intensity.
            if (mLerp > 0f)
            {
                mRootLaser.SetColor(Color.White * mLerp * 4f);
                mRootLaser.Draw(spriteBatch, camera);
            }
        }
    }
}
