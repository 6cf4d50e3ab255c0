/*
 * Builds and runs a boss NPC made of a Spine-animated body plus six child sub-NPCs (engine, two
 * cannons, head, gatling, tail). Each child is spawned through the NPC factory, added to the
 * current room and bound to a bone of the body. Three AI actions drive the attacks. Missile and
 * cannon attacks play an animation whose Spine events fire the shots and whose end finishes the
 * action. The gatling action only powers the gatling up, and the gatling then runs its own firing
 * cycle. The body cannot be hit or hacked until three children have died.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace WelveRex
{
    [THFactory(typeof(THHunterDrone))]
    class THHunterDrone : THAINPC
    {
        private enum THHunterDroneState
        {
            IDLE,
            FIRE_MISSILES,
            FIRE_CANNONS,
        };

        private const float MAX_SPEED = 5.0f;
        private const float ACCELERATION = 0.1f;
        private const float PAUSE1_TICKS = 15.0f;
        private const float PAUSE2_TICKS = 120.0f;
        private const float SOUND_FADE_TICKS = 120.0f;
        private const float MAX_PITCH = 0.25f;
        private const float MIN_PITCH = -0.25f;
        private const float BASE_PITCH = 0.0f;

        /// <summary>
        /// Child parts created in the constructor; each is parented to a bone of mSpineSprite, and
        /// Draw renders them in a fixed layer order around the body.
        /// </summary>
        private THHunterDroneCannon        mFrontCannon;
        private THHunterDroneEngine        mEngine;
        private THHunterDroneCannon        mRearCannon;
        private THHunterDroneGatling       mGatling;
        private THSpineSubNPC              mHead;
        private THSpineSubNPC              mTail;
        private THSpineSprite              mSpineSprite;
        private THSoundEffect              mSoundLoop;
        private THAIAction                 mMissileAction;
        private THAIAction                 mCannonAction;
        private THAIAction                 mGatlingAction;

        /// <summary>
        /// Counts cannon volleys begun since the last missile volley; ExecuteFireMissiles resets it
        /// to zero and ComputeRangedAction switches to missiles once it reaches
        /// ATTACKS_UNTIL_MISSILE.
        /// </summary>
        private int                        mAttackCount;
        /// <summary>
        /// Number of child sub-NPCs that have died, raised by one per OnSubNPCDied call; reaching
        /// CHILDREN_TO_WEAKEN enables body collision and hacking.
        /// </summary>
        private int                        mChildrenDead;
        private const int                  ATTACKS_UNTIL_MISSILE = 3;
        private const int                  CHILDREN_TO_WEAKEN    = 3;

        public static void AddToFactory()
        {
            // Registers Create under this type name so the NPC factory can build the drone by
            // name.
            THNPCFactory.AddDelegate("THHunterDrone", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject,
            THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THHunterDrone(content, npcData, position, flipH, mapObject);
        }

        /// <summary>
        /// Order matters here: the actions are fetched and given their callbacks before the cannons
        /// and gatling receive them in SetParent, and the sprite cast happens before any child is
        /// bound to its bones.
        /// </summary>
        public THHunterDrone(ContentManager content, THNPCData npcData, Vector2 position,
            bool flipH, THMapObject mapObject) : base(content, npcData, position, mapObject)
        {
            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();

            mMissileAction = GetAction("HunterDroneMissileAttack");
            mCannonAction  = GetAction("HunterDroneCannonAttack");
            mGatlingAction = GetAction("HunterDroneGatlingAttack");

            mMissileAction.OnBegin   = BeginFireMissiles;
            mMissileAction.OnExecute = ExecuteFireMissiles;
            mCannonAction.OnBegin    = BeginFireCannons;
            mCannonAction.OnExecute  = ExecuteFireCannons;
            mGatlingAction.OnBegin   = BeginFireGatling;

            mSpineSprite = (THSpineSprite) mSprite;
            mSpineSprite.SetPosition(position);

            // The loop sound is created looped, paused and at zero volume; OnRoomEnter plays it
            // and OnRoomExit stops it.
            mSoundLoop = GetAdditionalSound("SoundLoop");
            mSoundLoop.SetLooped(true);
            mSoundLoop.Pause();
            mSoundLoop.SetVolume(0.0f);

            // flipH picks the facing direction and mirrors the body sprite to match.
            if (flipH) 
            {
                mFacing = THFacingDirs.Left;
                mSpineSprite.SetFlip(SpriteEffects.FlipHorizontally);
            }
            else
            {
                mFacing = THFacingDirs.Right;
                mSpineSprite.SetFlip(SpriteEffects.None);
            }

            mSpineSprite.SetVisible(true);
            // Animation changes blend over PAUSE1_TICKS, 15 frames.
            mSpineSprite.SetBlendFrames(PAUSE1_TICKS);

            // Each child is created with no map object at the drone's position, added to the room
            // so it updates itself, then bound to this drone by bone name, render prefix and
            // collision-bounds name.
            mEngine = (THHunterDroneEngine)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "HunterDroneEngine", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mEngine);
            mEngine.SetParent(this, "bodybone", "engine", "boundsengine");

            mFrontCannon = (THHunterDroneCannon)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "HunterDroneCannon", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mFrontCannon);
            mFrontCannon.SetParent(this, mCannonAction, "bodybone", "cannonfront", "boundscannonfront");

            mRearCannon = (THHunterDroneCannon)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "HunterDroneCannon", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mRearCannon);
            mRearCannon.SetParent(this, mCannonAction, "bodybone", "cannonrear", "boundscannonrear");

            // The engine keeps both cannons so an OVERHEAT hack applied to it can damage them too.
            mEngine.SetCannons(mFrontCannon, mRearCannon);

            mHead = (THSpineSubNPC)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "HunterDroneHead", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mHead);
            mHead.SetParent(this, "headbone", "head", "boundshead");

            mGatling = (THHunterDroneGatling)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "HunterDroneGatling", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mGatling);
            mGatling.SetParent(this, mGatlingAction, "gatlingbone", "gatling", "boundsgatling");

            mTail = (THSpineSubNPC)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "HunterDroneTail", mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mTail);
            mTail.SetParent(this, "bodybone", "tail", "boundstail");

            // Starts idle. EnterIdle replays the idle animation only when the base state is not
            // already IDLE.
            EnterIdle();

            // Drone combat disabled until enough children are dead.
            mSpineSprite.UpdateCollisionBounds();
            mSpineSprite.SetCollisionFlags("CollisionBounds", THSpriteCollisionFlags.DISABLED);
         }

        /// <summary>
        /// The count from before the increment is kept so collision is re-enabled only on the
        /// crossing of CHILDREN_TO_WEAKEN, e.g. 2 before and 3 after, and not again on later
        /// deaths.
        /// </summary>
        internal override void OnSubNPCDied(THSubNPC subNPC)
        {
            int numChildrenDead = mChildrenDead;
            mChildrenDead++;

            // Change action when our turrets are also dead.
            THAIAction action = mAIComponent.GetNextAction();
            // If the current action relies on a part that just became unable to fire (the gatling,
            // or both cannons), that action is finished and a new one computed at once.
            if (subNPC == mGatling && action == mGatlingAction)
            {
                action.Finish();
                mAIComponent.ComputeNextActionAndBeginLocomote();
            }
            else if (action == mCannonAction && mFrontCannon.IsDyingOrDead() && mRearCannon.IsDyingOrDead())
            {
                action.Finish();
                mAIComponent.ComputeNextActionAndBeginLocomote();
            }

            // Enable drone combat when enough children are dead.
            if (numChildrenDead < CHILDREN_TO_WEAKEN && 
                mChildrenDead >= CHILDREN_TO_WEAKEN)
            {
                mSpineSprite.UnSetCollisionFlags("CollisionBounds", THSpriteCollisionFlags.DISABLED);
            }
        }

        /// <summary>
        /// Hackable only after CHILDREN_TO_WEAKEN children have died, and only while not every hack
        /// listed in the NPC data is active; a null status-hack list counts as none active.
        /// </summary>
        public override bool IsHackable()
        {
            if (mChildrenDead < CHILDREN_TO_WEAKEN)
            {
                return false;
            }

            int maxHacks = mNPCData.mHackInfo.Count;
            if (mStatusHacks != null && mStatusHacks.Count == maxHacks)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns only the angle of the "EyePos" attachment; the position output is discarded.
        /// </summary>
        internal override float GetEyeAngle()
        {
            Vector2 position;
            float angle;
            mSpineSprite.GetAttachmentPointAndAngle("EyePos", out position, out angle);
            return angle;
        }
            
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // The loop plays from the drone's position each time its room is entered, after the
            // base handling.
            mSoundLoop.Play(mPosition);
        }

        public override void OnRoomExit(THRoom room)
        {
            mSoundLoop.Stop();

            base.OnRoomExit(room);
        }

        /// <summary>
        /// Skipping the replay when already idle keeps the looping idle animation from restarting
        /// each time idle is re-entered.
        /// </summary>
        internal override void EnterIdle()
        {
            if (mState != THAINPCState.IDLE)
            {
                mSpineSprite.PlayAnimation("idle", true);
                mSpineSprite.SetLooping(true);
            }
            base.EnterIdle();
        }

        internal override void OnWalk()
        {
            mSprite.PlayAnimation("Flap", false);
            base.OnWalk();
        }

        // Missile Volley 

        private void BeginFireMissiles(THAIAction action)
        {
            // "MissilesFired" from this animation reaches ExecuteFireMissiles through OnEvent, and
            // its end finishes the action through OnFinishedFiringMissiles.
            mSpineSprite.PlayAnimation("firemissiles", true);
            mSpineSprite.SetLooping(false);
            mSpineSprite.SetOnFinishDelegate(OnFinishedFiringMissiles);
            mSpineSprite.SetOnEventDelegate(OnEvent);

            THSoundEffect powerUp = GetAdditionalSound("MissilePowerUp");
            powerUp.Play(mPosition);
        }

        private void BeginFireCannons(THAIAction action)
        {
            // Same pattern as missiles: "CannonsFired" runs ExecuteFireCannons and the animation's
            // end finishes the action.
            mSpineSprite.PlayAnimation("firecannons", true);
            mSpineSprite.SetLooping(false);
            mSpineSprite.SetOnFinishDelegate(OnFinishedFiringCannons);
            mSpineSprite.SetOnEventDelegate(OnEvent);

            THSoundEffect powerUp = GetAdditionalSound("CannonPowerUp");
            powerUp.Play(mPosition, 1.1f);

            // Each cannon volley begun counts toward ATTACKS_UNTIL_MISSILE; after three, the next
            // ranged choice is missiles.
            mAttackCount++;
        }

        private void BeginFireGatling(THAIAction action)
        {
            // Powers up only when the gatling is idle with no cooldown left; the gatling's own
            // update then fires the volley and finishes mGatlingAction.
            if (mGatling.CanFire())
            {
                mGatling.PowerUp();
            }
         }

        /// <summary>
        /// Fires the action's weapon once from each missile bone at that bone's angle, then resets
        /// the volley counter so cannons can be chosen again.
        /// </summary>
        private void ExecuteFireMissiles(THAIAction action)
        {
            Vector2 position;
            float   angle;
            mSpineSprite.GetBonePositionAndAngle("missilefrontbone", out position, out angle);
            action.GetWeapon().Fire(this, "missilefrontbone", GetAllegiance(), angle);
            mSpineSprite.GetBonePositionAndAngle("missilerearbone", out position, out angle);
            action.GetWeapon().Fire(this, "missilerearbone", GetAllegiance(), angle);

            THSoundEffect sfx = GetAdditionalSound("MissileFire");
            sfx.Play(mPosition);

            mAttackCount = 0;
        }

        /// <summary>
        /// Priority: a live gatling already FIRING; then missiles if three cannon volleys have
        /// begun since the last missile volley or either cannon is dying or dead; otherwise
        /// cannons, falling back to missiles when the cannon action cannot compute a desired
        /// position. Example: mAttackCount 3 with both cannons alive gives missiles.
        /// </summary>
        internal override THAIAction ComputeRangedAction(List<THAIAction> rangedActions)
        {
            // If the gatling is available, use that.
            if (!mGatling.IsDyingOrDead() && 
                 mGatling.GetState() == THHunterDroneGatlingState.FIRING)
            {
                mGatlingAction.ComputeDesiredPosition();
                return mGatlingAction;
            }
            else if (mAttackCount >= ATTACKS_UNTIL_MISSILE ||
                     mFrontCannon.IsDyingOrDead() ||
                     mRearCannon.IsDyingOrDead())
            {
                mMissileAction.ComputeDesiredPosition();
                return mMissileAction;
            }
            else
            {
                // Try the cannons.  Use missiles if this doesn't work.
                if (!mCannonAction.ComputeDesiredPosition())
                {
                    mMissileAction.ComputeDesiredPosition();
                    return mMissileAction;
                }

                return mCannonAction;
            }
        }

        // Cannons

        private void ExecuteFireCannons(THAIAction action)
        {
             // Rear fires before front; each cannon fires three shots from muzzle points named by
             // the prefix plus 1 to 3.
             mRearCannon.Fire("cannonmuzzlerear");
             mFrontCannon.Fire("cannonmuzzlefront");
        }

        /// <summary>
        /// Reacts only to the end of "firemissiles"; the delegate is cleared so later animations do
        /// not call it, then the current action is finished.
        /// </summary>
        internal void OnFinishedFiringMissiles(THBaseSprite sprite, String animationName)
        {
            if (animationName == "firemissiles")
            {
                sprite.SetOnFinishDelegate(null);
                mAIComponent.GetNextAction().Finish();
            }
        }

        internal void OnFinishedFiringCannons(THBaseSprite sprite, String animationName)
        {
            if (animationName == "firecannons")
            {
                sprite.SetOnFinishDelegate(null);
                mAIComponent.GetNextAction().Finish();
            }
        }

        /// <summary>
        /// Both events run the current action's Execute, which is ExecuteFireMissiles or
        /// ExecuteFireCannons depending on which action started the animation.
        /// </summary>
        internal void OnEvent(THBaseSprite sprite, String eventName)
        {
            if (eventName == "MissilesFired")
            {
                mAIComponent.GetNextAction().Execute();
            } 
            else if (eventName == "CannonsFired")
            {
                mAIComponent.GetNextAction().Execute();
            }
        }

        /// <summary>
        /// On HARD the result is the data speed factor times 1.05 (e.g. 1.0 gives 1.05), bypassing
        /// the base calculation; other difficulties use the base value.
        /// </summary>
        public override float GetSpeedFactor()
        {
            if (DalviLin.mGame.GetCurrentSave().mDifficulty == THDifficultySetting.HARD)
            {
                return mNPCData.mSpeedFactor * 1.05f;
            }
            else
            {
                return base.GetSpeedFactor();
            }
        }

        /// <summary>
        /// While alive and aggro with a target seen this frame and not in an action, the gatling is
        /// powered up whenever it can fire, so it spins up between other attacks.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mIsDying)
            {
                THOpponentInfo opponent = mAIComponent.TargetEnemy;

                if (opponent != null && opponent.mSeenThisFrame &&
                    mAIComponent.GeStateType() == THAIStateType.AGGRO &&
                    mState != THAINPCState.ACTION && 
                    mGatling.CanFire())
                {
                    mGatling.PowerUp();
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Unlocks the drone trophy if not yet unlocked and records the NPC's name as a key point
        /// in the current save.
        /// </summary>
        public override void BeginDeath()
        {
            base.BeginDeath();

            if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.HunterDrone))
            {
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.HunterDrone);
            }

            DalviLin.mGame.GetCurrentSave().AddKeyPoint(mNPCData.mName);
        }
        /// <summary>
        /// After the base death, every child not already dying or dead is set dead so no part
        /// remains active without the body.
        /// </summary>
        public override void Die()
        {
            base.Die();

            // Turn off children that remain.

            if (!mEngine.IsDyingOrDead())
            {
                mEngine.SetDead();
            }

            if (!mFrontCannon.IsDyingOrDead()) 
            {
                mFrontCannon.SetDead();
            }

            if (!mRearCannon.IsDyingOrDead()) 
            {
                mRearCannon.SetDead();
            }

            if (!mGatling.IsDyingOrDead()) 
            {
                mGatling.SetDead();
            }

            if (!mHead.IsDyingOrDead()) 
            {
                mHead.SetDead();
            }

            if (!mTail.IsDyingOrDead())
            {
                mTail.SetDead();
            }
        }

        /// <summary>
        /// The passed effect is replaced by the game's Spine effect. Layers: tail and gatling
        /// behind the body, then the body's "main" slots positioned at "bodybone", then head, rear
        /// cannon, engine and front cannon on top.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect) 
        {
            if (mIsAlive && mSprite.GetVisible()) 
            {
                effect = DalviLin.mGame.GetSpineEffect();

                mTail.CustomDraw(spriteBatch, camera, effect);
                mGatling.CustomDraw(spriteBatch, camera, effect);

                mSpineSprite.SetEffect(effect);
                BeginNPCDraw(effect);
                Vector2 position = mSpineSprite.GetAttachmentPoint("bodybone");
                THGraphics.SetEffectParameter(effect, "ObjectPosition", position);
                mSpineSprite.DrawMatching("main");
                EndNPCDraw();

                mHead.CustomDraw(spriteBatch, camera, effect);
                mRearCannon.CustomDraw(spriteBatch, camera, effect);
                mEngine.CustomDraw(spriteBatch, camera, effect);
                mFrontCannon.CustomDraw(spriteBatch, camera, effect);
            }
        }
    }
}
