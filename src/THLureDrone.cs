/*
 * Drives an NPC that hangs a chain of lure sprites from its Muzzle0 attachment and cycles through
 * four phases: sway, reel in, shock and reel out. While swaying, the chain root swings on a sine
 * between 210 and 330 degrees, and every segment is tested against possible opponents. The first
 * hit stings that opponent, pauses it and starts reeling. Reeling pulls the root and then each
 * link to the muzzle at a fixed speed, and the snared opponent is dragged along with its snare
 * link. On the Attack animation's FIRE frame the opponent is damaged, or an overload explosion
 * goes off, and is unpaused. The chain is then straightened back out over 120 frames and swaying
 * resumes.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    [THFactory(typeof(THLureDrone))]
    class THLureDrone : THNPC
    {
        /// <summary>
        /// Phases of the lure cycle, which UpdateInternal advances in the order LURE, REEL_IN,
        /// SHOCK, REEL_OUT and back to LURE.
        /// </summary>
        private enum THLureDroneState
        {
            LURE,
            REEL_IN,
            SHOCK,
            REEL_OUT
        }

        /// <summary>
        /// Number of sprite links created for the chain; every per-segment loop iterates this many.
        /// </summary>
        const int NUM_LURE_SEGS = 20;
        private THSpriteChain mLure;
        /// <summary>
        /// Divisor for sway speed: mSwayRadians grows by elapsedFrames / 60 per update, so one full
        /// sine cycle of the swing takes about 2π × 60 ≈ 377 frames.
        /// </summary>
        private float FRAMES_PER_SWAY = 60;
        private const float SWAY_DEGREES = 120;
        /// <summary>
        /// Spacing between consecutive segments, and also the distance of the chain root from
        /// Muzzle0 along the sway direction.
        /// </summary>
        private const float LURE_SEG_DISTANCE = 12;
        /// <summary>
        /// Chain physics settings. The inertial multiplier is dropped to 1 when something is caught
        /// and set back to 2.5 when reel-out completes.
        /// </summary>
        private float GRAVITY = -1.5f;
        private float INERTIAL_SMOOTH_FRAMES = 40;
        private float INERTIAL_MULTIPLIER = 2.5f;        
        /// <summary>
        /// Reel-in speed in pixels per frame: each stage lasts its start-to-muzzle distance divided
        /// by 6, so a link 30 pixels from the muzzle takes 5 frames.
        /// </summary>
        private const float REEL_IN_PIXELS_PER_FRAME = 6;
        /// <summary>
        /// Frames spent in SHOCK before the chain returns to its normal look and reel-out starts.
        /// </summary>
        private const float SHOCK_FRAMES = 36;
        /// <summary>
        /// Frames over which reel-out blends the chain root and chain shape from the muzzle back to
        /// the resting pose.
        /// </summary>
        private const float REEL_OUT_FRAMES = 120;
        /// <summary>
        /// Frames over which a snared opponent slides from where it was caught onto its snare link;
        /// after that it tracks the link exactly.
        /// </summary>
        private const float STICK_TO_LURE_FRAMES = 8;
        /// <summary>
        /// Segment tint while luring. Its alpha of 192 makes the chain translucent unless the
        /// platform contrast setting replaces both colours with opaque white.
        /// </summary>
        private Color mLureColor = new Color(255, 255, 255, 192);
        private Color mAttackColor = new Color(255, 255, 255, 255);
        /// <summary>
        /// Sway limits in degrees (set to 210 and 330), the current lure angle between them, and
        /// the sine phase that picks where in that range the root sits.
        /// </summary>
        private float mLeftAngle;
        private float mRightAngle;
        private float mLureAngle;
        private float mSwayRadians;

        /// <summary>
        /// Reel-in progress: -1 while the chain root is being pulled in, then the index of the link
        /// currently moving toward the muzzle; mReelInSegStart is where that stage began.
        /// </summary>
        private int mReelInSeg;
        private Vector2 mReelInSegStart;

        /// <summary>
        /// Frames accumulated in the current reel stage. Reel-in subtracts each completed stage's
        /// duration so that leftover time carries into the next stage; reel-out compares it with
        /// REEL_OUT_FRAMES.
        /// </summary>
        private float mReelFrames;
        private float mShockFrames;
        private float mStickToLureFrames;


        /// <summary>
        /// Opponent caught by the lure, the index of the segment that caught it, its position at
        /// capture, and the centre of its local hurt bounds. The centre is subtracted so that the
        /// hurt centre, not the origin, lands on the link.
        /// </summary>
        THCharacter mSnaredEnemy;
        int mSnareSeg;
        Vector2 mSnareStartPos;
        Vector2 mSnareOffset;


        THLureDroneState mState;
        /// <summary>
        /// Weapons fetched from the weapon factory on room entry: the sting is applied at capture,
        /// and the overload weapon is handed to the overload explosion.
        /// </summary>
        THWeapon mOverloadWeapon, mStingWeapon;


        /// <summary>
        /// Registers Create with the NPC factory under the type name.
        /// </summary>
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THLureDrone", new THNPCCreationDelegate(Create));
        }

        /// <summary>
        /// Only content, data, position and flipH are passed on to the constructor.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THLureDrone(content, npcData, position, flipH);
        }
        

        public THLureDrone(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position, null)
        {
            mPosition = position;

            mSprite.PlayAnimation("Idle", true);
            // Starts the idle animation on a frame chosen by the NPC index modulo 4, so instances
            // with different indices do not animate in lockstep.
            mSprite.SetFrameIndex(mNPCIndex % 4);
            mSprite.SetPosition(position);
            mLeftAngle = 180 + 30;
            mRightAngle = 360 - 30;
            // A phase of 0 gives sin = 0, which maps to amount 0.5 and so to 270 degrees, halfway
            // between 210 and 330; LURE and REEL_OUT use the same mapping.
            mSwayRadians = 0;
            float amount = (float)Math.Sin(mSwayRadians);
            amount = (amount + 1) * 0.5f;
            mLureAngle = MathHelper.Lerp(mLeftAngle, mRightAngle, amount);
            Vector2 dir = THUtil.GetVectorFromAngle(MathHelper.ToRadians(mLureAngle));
            int muzzle0 = mSprite.GetAttachmentIndex("Muzzle0");
            Vector2 muzzle0Pos = mSprite.GetAttachmentPoint(muzzle0);
            // offset from root
            muzzle0Pos += dir * LURE_SEG_DISTANCE;


            // The chain root sits one segment spacing from Muzzle0 in the sway direction.
            mLure = new THSpriteChain(muzzle0Pos, THSpriteChainType.UNIDIRECTIONAL, NUM_LURE_SEGS);
            mLure.SetGravity(GRAVITY);
            mLure.SetInertialMultiplier(INERTIAL_MULTIPLIER);
            mLure.SetInertialSmoothFrames(INERTIAL_SMOOTH_FRAMES);

            float x = 0;
            // With platform contrast enabled, both the lure tint and the attack tint become fully
            // opaque.
            if (DalviLin.mGame.GetSettingsData().mPlatformContrast > 0)
            {
                mLureColor = new Color(255, 255, 255, 255);
                mAttackColor = mLureColor;
            }
            // The first segment gets a zero offset and each later one sits 12 pixels toward
            // negative Y from its predecessor. Frames cycle through the LureSegment key frames, so
            // neighbouring segments show different frames.
            for (int lureSegIndex = 0; lureSegIndex < NUM_LURE_SEGS; lureSegIndex++)
            {
                THSprite s = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
                s.PlayAnimation("LureSegment", true);
                s.SetFrameIndex(lureSegIndex % s.GetKeyFrameCount());
                s.SetTint(mLureColor);
                mLure.SetSprite(s, new Vector2(0, -x), lureSegIndex);
                x = LURE_SEG_DISTANCE;
            }
            // Fully straightens the chain along -Y, giving it its resting shape from the first
            // frame.
            mLure.Straighten(-Vector2.UnitY, 1.0f);
        }

        /// <summary>
        /// Weapons are looked up on room entry rather than in the constructor; UpdateInternal uses
        /// the sting weapon as soon as something is caught.
        /// </summary>
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mStingWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("LureDroneSting");
            mOverloadWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("LureDroneOverload");
        }

        /// <summary>
        /// Combines body and chain bounds so the visual extent includes the dangling lure.
        /// </summary>
        public override RectangleF GetVisualBounds()
        {
            return RectangleF.Union(base.GetVisualBounds(), mLure.GetVisualBounds());
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            THInput input = DalviLin.mGame.mInput;

            // A drone that is dead, paused or damage-stunned freezes in its current state, but the
            // base update below still runs.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                // The overload weapon is ticked on every active frame, whatever the state.
                if (mOverloadWeapon != null)
                {
                    mOverloadWeapon.Update(elapsedFrames);
                }

                switch(mState)
                {
                    case THLureDroneState.LURE:
                        {
                            // The SEIZE hack freezes the sway phase, but the root is still
                            // repositioned from the muzzle each frame.
                            if (!HasStatusHack ( THHackEffectType.SEIZE))
                                mSwayRadians += (elapsedFrames / FRAMES_PER_SWAY);
                            float amount = (float)Math.Sin(mSwayRadians);
                            amount = (amount + 1) * 0.5f;
                            mLureAngle = MathHelper.Lerp(mLeftAngle, mRightAngle, amount);
                            Vector2 dir = THUtil.GetVectorFromAngle(MathHelper.ToRadians(mLureAngle));                            
                            Vector2 muzzle0Pos = mSprite.GetAttachmentPoint("Muzzle0");
                            // offset from root
                            muzzle0Pos += dir * LURE_SEG_DISTANCE;
                            mLure.SetPosition(muzzle0Pos);

                            // Scans only while nothing is held. Segments are checked from index 0
                            // outward; the break leaves the opponent loop and the outer loop
                            // condition stops the scan, so the lowest-index segment that touches
                            // any opponent wins.
                            if (mSnaredEnemy == null)
                            {
                                // Fills the shared static scratch list with candidate opponents,
                                // which the segment loop below reads.
                                GetPossibleOpponents(THCharacter.mOpponentsScratch);
                                for (int lureSeg = 0; lureSeg < NUM_LURE_SEGS && mSnaredEnemy == null; lureSeg++)
                                {
                                    THSprite s = (THSprite)mLure.GetSprite(lureSeg);
                                    for (int opponentIndex = 0; opponentIndex < THCharacter.mOpponentsScratch.Count; opponentIndex++)
                                    {
                                        THCharacter opponent = THCharacter.mOpponentsScratch[opponentIndex];
                                        THCollidable segBounds = s.GetWorldCollisionBounds();
                                        if (segBounds.Intersects(opponent.GetWorldHurtBounds()) )
                                        {
                                            mSnaredEnemy = opponent;
                                            mSnareSeg = lureSeg;
                                            mSnareStartPos = opponent.GetPosition();
                                            mSnareOffset = opponent.GetLocalHurtBounds().mCenter;
                                            THCollisionDirs now;
                                            // The damage direction is Right when the segment is at
                                            // or to the right of the opponent's X, and Left
                                            // otherwise.
                                            if (s.GetPosition().X >= opponent.GetPosition().X)
                                                now = THCollisionDirs.Right;
                                            else
                                                now = THCollisionDirs.Left;
                                            THCollisionResults results = new THCollisionResults();
                                            mSnaredEnemy.TakeDamage(mStingWeapon, this, ref results, now);


                                            // The opponent stays paused while it is reeled in and
                                            // is unpaused on the SHOCK hit.
                                            mSnaredEnemy.SetPaused(true);
                                            break;
                                        }
                                    }
                                }
                                // On capture every segment switches to the attack animation and
                                // tint, the reel starts at the root stage, chain inertia drops to
                                // 1, and the drone's animation runs at half speed until SHOCK.
                                if (mSnaredEnemy != null)
                                {
                                    for (int lureSeg = 0; lureSeg < NUM_LURE_SEGS; lureSeg++)
                                    {
                                        THSprite sprite = (THSprite)mLure.GetSprite(lureSeg);
                                        sprite.PlayAnimation("LureSegmentAttack", true);
                                        sprite.SetTint(mAttackColor);
                                        sprite.SetFrameIndex(lureSeg % sprite.GetKeyFrameCount());
                                    }
                                    mReelInSeg = -1;
                                    mReelInSegStart = mLure.GetPosition();
                                    mReelFrames = 0;
                                    mStickToLureFrames = 0;
                                    mLure.SetInertialMultiplier(1f);
                                    PlayAdditionalSound("Roar", mPosition, 1.0f);
                                    mSprite.SetTimeStretch(0.5f);
                                    mState = THLureDroneState.REEL_IN;
                                }
                            }

                            mLure.Update(elapsedFrames);
                            break;
                        }
                    case THLureDroneState.REEL_IN:
                        {
                            // Muzzle0 is re-read on every update, so the reel target follows the
                            // drone's current animation frame.
                            Vector2 muzzle0Pos = mSprite.GetAttachmentPoint("Muzzle0");
                            mReelFrames += elapsedFrames;
                            // Root stage: the chain root travels from where it was at capture to
                            // the muzzle. When the stage's duration is reached, the root snaps to
                            // the muzzle and link 0 becomes the next stage, starting from its
                            // current position.
                            if (mReelInSeg == -1)
                            {
                                Vector2 deltaVec = mReelInSegStart - muzzle0Pos;
                                // The duration in frames is distance / 6. For example, a root 48
                                // pixels away needs 8 frames, and at mReelFrames = 4 it is drawn
                                // halfway there.
                                float frameDur = deltaVec.Length() / REEL_IN_PIXELS_PER_FRAME;
                                if (mReelFrames >= frameDur)
                                {
                                    mReelFrames -= frameDur;
                                    mLure.SetPosition(muzzle0Pos);
                                    mReelInSeg++;
                                    mReelInSegStart = mLure.GetSprite(mReelInSeg).GetPosition();
                                }
                                else 
                                {
                                    float amount = mReelFrames / frameDur;
                                    Vector2 newPos = Vector2.Lerp(mReelInSegStart, muzzle0Pos, amount);                                    
                                    mLure.SetPosition(newPos);
                                }
                            }
                            else
                            {
                                // Links before the current one are pinned to the muzzle with their
                                // inertia cleared, so the chain physics cannot swing them back
                                // out.
                                for (int seg = 0; seg < mReelInSeg; seg++)
                                {
                                    mLure.GetLink(seg).SetPosition(muzzle0Pos);
                                    mLure.GetLink(seg).ClearIntertia();
                                }
                                THSpriteChainLink link = mLure.GetLink(mReelInSeg);
                                Vector2 deltaVec = mReelInSegStart - muzzle0Pos;
                                float frameDur = deltaVec.Length() / REEL_IN_PIXELS_PER_FRAME;
                                // At most one stage completes per update; any excess time stays in
                                // mReelFrames and counts toward the next link on the following
                                // frames.
                                if (mReelFrames >= frameDur)
                                {
                                    mReelFrames -= frameDur;
                                    link.ClearIntertia();
                                    link.SetPosition(muzzle0Pos);
                                    mReelInSeg++;                                    
                                    // After the last link arrives, the drone plays Attack followed
                                    // by Idle, restores normal animation speed, and enters SHOCK
                                    // with its timer at zero.
                                    if (mReelInSeg >= mLure.GetLinkCount())
                                    {
                                        mShockFrames = 0;

                                        mSprite.PlayAnimation("Attack", true);
                                        mSprite.QueueAnimation("Idle", 0);

                                        mSprite.SetTimeStretch(1.0f);

                                        mState = THLureDroneState.SHOCK;
                                    }
                                    else
                                        mReelInSegStart = mLure.GetSprite(mReelInSeg).GetPosition();
                                }
                                else
                                {
                                    float amount = mReelFrames / frameDur;
                                    Vector2 newPos = Vector2.Lerp(mReelInSegStart, muzzle0Pos, amount);
                                    link.SetPosition(newPos);
                                    link.ClearIntertia();
                                }
                            }
                            mLure.Update(elapsedFrames);
                            // The stick timer is clamped at 8 frames, so snareLerp rises from 0 to
                            // 1 and stays there. For example, after 4 frames the opponent sits
                            // halfway between its capture position and its snare link's position
                            // minus the hurt offset.
                            mStickToLureFrames += elapsedFrames;
                            if (mStickToLureFrames >= STICK_TO_LURE_FRAMES)
                            {
                                mStickToLureFrames = STICK_TO_LURE_FRAMES;
                            }
                            float snareLerp = mStickToLureFrames / STICK_TO_LURE_FRAMES;
                            Vector2 snarePos = Vector2.Lerp(mSnareStartPos, mLure.GetLink(mSnareSeg).GetPosition() - mSnareOffset, snareLerp);                            
                            mSnaredEnemy.SetPosition(snarePos);
                        }
                        break;
                    case THLureDroneState.SHOCK:
                        {
                            // Counts frames since the Attack animation began.
                            mShockFrames += elapsedFrames;

                            // The hit happens once, on the first update that shows the Attack
                            // frame flagged FIRE.
                            if (mSprite.IsNewFrame() && mSprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                            {
                                // An active OVERLOAD hack replaces the melee zap with an explosion
                                // at the drone's own hurt centre with FRIEND allegiance, and the
                                // hack is cancelled so that it triggers only once.
                                THHackEffect overloadHack = GetStatusHack(THHackEffectType.OVERLOAD);
                                if (overloadHack != null)
                                {
                                    THSpriteExplosion ex = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("LureDroneOverloadMasterExplosion", 
                                        GetWorldHurtBounds().mCenter, mOverloadWeapon, null,  THAllegiance.FRIEND);
                                    if (ex != null) ex.SetCausesDamage(true);
                                    overloadHack.Cancel();
                                }
                                else
                                {
                                    PlayAdditionalSound("ElectricBurst", mPosition, 1.0f);
                                    THCollisionResults res = new THCollisionResults();
                                    mSnaredEnemy.TakeDamage(mMeleeWeapon, this, ref res, THCollisionDirs.Bottom);
                                }
                                // Either way, the opponent is released from its pause here.
                                mSnaredEnemy.SetPaused(false);
                            }

                            // After 36 frames the segments revert to the normal animation and
                            // tint, though their frame indexes are not reset, and reel-out begins
                            // with mReelFrames at 0.
                            if (mShockFrames >= SHOCK_FRAMES)
                            {
                                for (int lureSeg = 0; lureSeg < NUM_LURE_SEGS; lureSeg++)
                                {
                                    THSprite sprite = (THSprite)mLure.GetSprite(lureSeg);
                                    sprite.PlayAnimation("LureSegment", true);
                                    sprite.SetTint(mLureColor);
                                }

                                mReelFrames= 0;
                                mState = THLureDroneState.REEL_OUT;
                            }
                            break;
                        }
                    case THLureDroneState.REEL_OUT:                        
                        {
                            // The sway phase is reset, so reel-out aims at the 270-degree centre
                            // pose and LURE resumes swinging from there.
                            Vector2 muzzle0Pos = mSprite.GetAttachmentPoint("Muzzle0");
                            mSwayRadians = 0;
                            float amount = (float)Math.Sin(mSwayRadians);
                            amount = (amount + 1) * 0.5f;
                            mLureAngle = MathHelper.Lerp(mLeftAngle, mRightAngle, amount);
                            Vector2 dir = THUtil.GetVectorFromAngle(MathHelper.ToRadians(mLureAngle));                            
                            Vector2 newLurePos1 = muzzle0Pos + dir * LURE_SEG_DISTANCE;

                            mReelFrames += elapsedFrames;
                            float re;
                            // re is the reel-out fraction. At 60 of 120 frames the root is halfway
                            // from the muzzle to its resting point and the chain is straightened
                            // with factor 0.5. At 120 frames full inertia returns, the opponent
                            // reference is cleared, and scanning resumes on the next LURE update.
                            if (mReelFrames >= REEL_OUT_FRAMES)
                            {
                                re = 1;
                                mLure.SetInertialMultiplier(INERTIAL_MULTIPLIER);
                                mSnaredEnemy = null;
                                mState = THLureDroneState.LURE;
                            }
                            else
                            {
                                re = mReelFrames / REEL_OUT_FRAMES;
                            }
                            newLurePos1 = Vector2.Lerp(muzzle0Pos, newLurePos1, re);
                            mLure.SetPosition(newLurePos1);
                            mLure.Straighten(-Vector2.UnitY, re);
                            mLure.Update(elapsedFrames);
                        }
                        break;
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // The chain is drawn in its own immediate-mode batch using the game's sprite effect,
            // non-premultiplied blending (which suits the translucent tint) and point sampling.
            // base.Draw runs afterwards, so the body is drawn over the chain.
            Effect e = DalviLin.mGame.GetSpriteEffect();
            e.CurrentTechnique = e.Techniques["DefaultTechnique"];

            spriteBatch.Begin(SpriteSortMode.Immediate,
                BlendState.NonPremultiplied,
                SamplerState.PointWrap,
                DepthStencilState.None, RasterizerState.CullNone,
                e
                );
            foreach (EffectPass ep in e.CurrentTechnique.Passes)
            {
                mLure.Draw(spriteBatch);
                ep.Apply();
            }
            spriteBatch.End();
            base.Draw(spriteBatch, camera, effect);
        }
    }
}
