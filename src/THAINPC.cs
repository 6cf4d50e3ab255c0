/*
 * Builds and runs an AI-driven NPC from its THNPCData: a set of actions made by the gameplay's
 * action factory, plus a walking or flying locomotor paired with a matching AI component, and a
 * vision cone and emote sprite when the AI component asks for them. Each update first cools down
 * attacks, moves the locomotor and handles turn animations, then runs the base update. After that
 * it runs the AI component, the emote and cone, and every action. Both halves run only while the
 * NPC is alive, not dying and not paused. The locomotor and the actions report back through the
 * On... callbacks, which set mState and the attack cooldown.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THAINPC : THNPC
    {
        protected THAIComponent mAIComponent;
        protected THLocomotorComponent mLocomotorComponent;
        protected THVisionCone mVisionCone;
        protected THSprite mAIEmote;
        /// <summary>
        /// Written only by the callbacks below (EnterIdle, OnActionBegin, OnJump, OnFall, OnWalk,
        /// OnFly) and read through GetState.
        /// </summary>
        protected THAINPCState mState;
        /// <summary>
        /// Frames left before the next attack. It counts down in UpdateInternal, never below zero
        /// and only while not damage-stunned, and is refilled by OnActionFinished.
        /// </summary>
        protected float mCoolDown;
        /// <summary>
        /// The three action collections are filled only by AddAction, so they stay in step. All
        /// three stay null when the NPC data lists no actions.
        /// </summary>
        protected List<THAIAction> mActions;
        protected Dictionary<THAIActionType, List<THAIAction>> mActionTypeDictionary;
        protected Dictionary<string, THAIAction> mActionNameDictionary;
        /// <summary>
        /// Round-robin counter used by ComputeRangedAction; it only ever increases.
        /// </summary>
        protected int mRangedActionNum = 0;
        /// <summary>
        /// True while the Turn animation plays; UpdateInternal keeps the sprite on its old facing
        /// until it finishes.
        /// </summary>
        protected bool mIsTurning;

        public THAINPC(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject) : base(content, npcData, position, mapObject)
        {
            mState = THAINPCState.IDLE;

            THAIActionFactory actionFactory = DalviLin.GetGameplay().GetAIActionFactory();

            // Create actions
            for (int i = 0; i < npcData.mActions.Count; i++)
            {
                THAIActionData actionData = npcData.mActions[i];
                THAIAction action = actionFactory.Create(actionData, this, content);
                AddAction(action);
            }

            // The locomotor and AI component are chosen as a matched pair; the calls on
            // mAIComponent below rely on one of these cases having set it.
            switch (npcData.mLocomotorData.mLocomotorType)
            {
                case THLocomotorType.WALKING:
                    mLocomotorComponent = new THWalkingLocomotorComponent(this, mapObject, npcData.mLocomotorData, content, position);
                    mAIComponent = new THWalkingAIComponent(this, npcData.mAIData);
                    break;

                case THLocomotorType.FLYING:
                    mLocomotorComponent = new THFlyingLocomotorComponent(this, mapObject, npcData.mLocomotorData, content, position);
                    mAIComponent = new THFlyingAIComponent(this, npcData.mAIData);
                    break;
            }

            // The cone is handed to the AI component so that it can use the same cone it draws.
            if (mAIComponent.ShowVisionCone())
            {
                mVisionCone = new THVisionCone(content, mAIComponent.GetFOV(), mAIComponent.GetVisionRange());
                mAIComponent.SetVisionCone(mVisionCone);
            }
            if (mAIComponent.ShowEmotes())
            {
                // The emote starts on a looping Suspicion animation but hidden;
                // UpdateEmoteAndVisionCone lets the AI component drive it each frame.
                mAIEmote = new THSprite(DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsData(), DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsTexture());
                mAIEmote.PlayAnimation("Suspicion", true);
                mAIEmote.SetVisible(false);
            }

            // Runs last, so the AI component starts with its vision cone already attached.
            mAIComponent.Initialize();
        }

        public override void OnRoomActivate()
        {
            base.OnRoomActivate();
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // mActions is null when the NPC data has no actions.
            if (mActions != null)
            {
                // Notify each of our actions that we just transferred to a new room
                foreach (THAIAction a in mActions)
                {
                    a.OnRoomEnter(room);
                }
            }
        }

        /// <summary>
        /// The base applies the hack first; an allegiance change also tells the AI component, so it
        /// can react to its new side.
        /// </summary>
        protected override void ApplyStatusHack(THHackEffect hack)
        {
            base.ApplyStatusHack(hack);
            THHackEffectType type = hack.mData.mType;
            if (type == THHackEffectType.ALLEGIANCE)
            {
                mAIComponent.OnAllegianceChanged();
            }
        }

        public override RectangleF GetVisualBounds()
        {
            // To correctly cull vision cone, we need to take in to account both our sprite bounds AND the vision cone bounds if we have it
            if (mVisionCone == null)
            {
                return base.GetVisualBounds();
            }
            // For example, a sprite at (0,0,32,32) and a cone at (16,-20,100,60) give a union of
            // (0,-20,116,60).
            return RectangleF.Union(base.GetVisualBounds(), mVisionCone.GetVisualBounds());
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy. It returns null, not an empty list,
        /// when no action of that type was added, so callers must check.
        /// </summary>
        internal List<THAIAction> GetActions(THAIActionType actionType)
        {
            if (mActionTypeDictionary != null && mActionTypeDictionary.ContainsKey(actionType))
            {
                return mActionTypeDictionary[actionType];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for an unknown name; when several actions share a name, the one added last
        /// is returned.
        /// </summary>
        internal THAIAction GetAction(String name)
        {
            if (mActionNameDictionary != null && mActionNameDictionary.ContainsKey(name))
            {
                return mActionNameDictionary[name];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// All three collections are created together on the first call, so a non-null mActions
        /// means the dictionaries exist too. A duplicate name keeps both actions in the list and
        /// type index, but the name index points at the later one.
        /// </summary>
        protected void AddAction(THAIAction action)
        {
            if (mActions == null)
            {
                mActions = new List<THAIAction>();
                mActionTypeDictionary = new Dictionary<THAIActionType, List<THAIAction>>();
                mActionNameDictionary = new Dictionary<string, THAIAction>();
            }

            if (mActionTypeDictionary.ContainsKey(action.GetActionType()) == false)
            {
                mActionTypeDictionary[action.GetActionType()] = new List<THAIAction>();
            }

            mActions.Add(action);
            mActionTypeDictionary[action.GetActionType()].Add(action);
            mActionNameDictionary[action.GetName()] = action;
        }

        /// <summary>
        /// True only when a target enemy exists and its centre lies within the configured aggro
        /// band, widened by the target's size.
        /// </summary>
        internal bool IsInAggroRange()
        {
            THOpponentInfo opponent = GetAIComponent().TargetEnemy;
            if (opponent != null)
            {
                float minRange = mNPCData.mAIData.mMinAggroRange;
                float maxRange = mNPCData.mAIData.mMaxAggroRange;

                // Account for the width of the target when computing the availability of this melee attack (we can get credit per
                // pixel we are inside the target, not just based on our distance from their center pos)
                float distanceModifier = opponent.mLastKnownBounds.GetExtents().X * 0.5f;
                minRange += distanceModifier;
                maxRange += distanceModifier;

                float distance = (opponent.mCharacter.GetPosition() - GetPosition()).Length();
                // Both ends are inclusive; the distance runs between centre positions.
                if (distance >= minRange && distance <= maxRange)
                {
                    return true;
                }
            }
            return false;
        }

        internal THMapObject GetMapObject()
        {
            return mMapObject;
        }

        internal THAINPCState GetState()
        {
            return mState;
        }

        internal THAIComponent GetAIComponent()
        {
            return this.mAIComponent;
        }

        internal THLocomotorComponent GetLocomotorComponent()
        {
            return this.mLocomotorComponent;
        }

        internal THVisionCone GetVisionCone()
        {
            return this.mVisionCone;
        }

        internal THSprite GetAIEmote()
        {
            return this.mAIEmote;
        }

        internal float GetCoolDown()
        {
            return mCoolDown;
        }

        internal void SetCoolDown(float cooldown)
        {
            mCoolDown = cooldown;
        }

        internal override bool CanBeBackStabbedBy(THCharacter attacker)
        {
            return mAIComponent.CanBeBackStabbed(attacker);
        }

		/// <summary>
		/// Without a locomotor nothing moves. closestPosition is then the current position and the
		/// result is NONE.
		/// </summary>
		internal virtual THPathFindingResults RequestLocomote(Vector2 locomoteTarget, out Vector2 closestPosition)
        {
            if (mLocomotorComponent != null)
            {
                return mLocomotorComponent.RequestLocomote(locomoteTarget, out closestPosition);
            }
            closestPosition = mPosition;
            return THPathFindingResults.NONE;
        }

        internal void CancelLocomote()
        {
            if (mLocomotorComponent != null)
            {
                mLocomotorComponent.CancelLocomote();
            }
        }

        /// <summary>
        /// Stops any movement before marking the NPC idle; subclasses may override it to add more.
        /// </summary>
        internal virtual void EnterIdle()
        {
            if (mLocomotorComponent != null)
            {
                mLocomotorComponent.CancelLocomote();
            }
            mState = THAINPCState.IDLE;
        }

        internal void OnCollisionChanged()
        {
            if (mLocomotorComponent != null)
            {
                mLocomotorComponent.OnCollisionChanged();
            }
            mAIComponent.OnCollisionChanged();
        }

        /// <summary>
        /// Empty hooks that subclasses override.
        /// </summary>
        internal virtual void OnEnterAggro()
        {
        }

        internal virtual void OnEnterHunting()
        {
        }

        internal virtual void OnExitAggro()
        {
        }

        internal virtual void OnEnterPatrol()
        {
        }

        internal virtual void OnEnterInvestigation()
        {
        }

        internal virtual void OnExitInvestigation()
        {
        }

        /// <summary>
        /// Cycles through the given list in turn. With 3 actions, calls 0, 1, 2 and 3 pick indexes
        /// 0, 1, 2 and 0. The list must not be empty, since a Count of 0 makes the modulo throw.
        /// </summary>
        internal virtual THAIAction ComputeRangedAction(List<THAIAction> rangedActions)
        {
            THAIAction chosenAction = rangedActions[mRangedActionNum % rangedActions.Count];
            chosenAction.ComputeDesiredPosition();
            mRangedActionNum++;
            return chosenAction;
        }

        internal void OnActionBegin(THAIAction action)
        {
            // Movement stops so the action starts from where the NPC stands.
            mLocomotorComponent.CancelLocomote();
            mState = THAINPCState.ACTION;
        }

        /// <summary>
        /// mState is left unchanged here. The cooldown comes from the action's weapon when it has
        /// one, and otherwise from the AI component's default.
        /// </summary>
        internal void OnActionFinished(THAIAction action)
        {
            mAIComponent.OnActionFinished();

            if (action.GetWeapon() != null)
            {
                SetCoolDown(action.GetWeapon().GetCoolDown());
            }
            else
            {
                SetCoolDown(mAIComponent.GetDefaultCooldown());
            }
        }

        /// <summary>
        /// Jumping and falling share the JUMP state; only a jump plays the sound.
        /// </summary>
        internal virtual void OnJump()
        {
            PlayAdditionalSound("Jump", mPosition, 1f);
            mState = THAINPCState.JUMP;
        }

        internal virtual void OnFall()
        {
            mState = THAINPCState.JUMP;
        }

        internal virtual void OnWalk()
        {
            mState = THAINPCState.WALK;
        }

        internal virtual void OnFly()
        {
            mState = THAINPCState.FLY;
        }

        /// <summary>
        /// Plays the landing sound but leaves mState as it was.
        /// </summary>
        internal virtual void OnLand()
        {
            PlayAdditionalSound("Land", mPosition, 1f);
        }

        internal void OnReachedLocomoteTarget(Vector2 targetPosition)
        {
            mAIComponent.OnReachedLocomoteTarget(targetPosition);
        }

        internal void FaceEnemy()
        {
            // A positive offset faces right; zero or a negative offset faces left.
            if (mAIComponent.LastKnownEnemyOffset.X > 0)
            {
                SetFacing(THFacingDirs.Right);
            }
            else
            {
                SetFacing(THFacingDirs.Left);
            }
        }

        public override THCharacter GetTargetEnemy()
        {
            THOpponentInfo targetOpponent = mAIComponent.TargetEnemy;
            if (targetOpponent != null)
            {
                return targetOpponent.mCharacter;
            }
            return null;
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // The base resolves the damage first, so the AI component reacts with the final
            // result.
            THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);
            mAIComponent.OnTakeDamage(weapon, attacker, ref collisionResults, result);
            return result;
        }

        public override void Shutdown()
        {
            // The cone and actions are shut down before the base class shuts down.
            if (mVisionCone != null)
            {
                mVisionCone.Shutdown();
            }
            if (mActions != null)
            {
                foreach (THAIAction a in mActions)
                {
                    a.Shutdown();
                }
            }
            base.Shutdown();
        }

        public override void BeginDeath()
        {
            base.BeginDeath();
            if (mAIEmote != null)
            {
                mAIEmote.SetVisible(false);
            }
            // Nulling the cone makes GetVisualBounds and DrawPostFG skip it for the rest of the
            // death.
            if (mVisionCone != null)
            {
                mVisionCone.Shutdown();
                mVisionCone = null;
            }
        }

        private void UpdateEmoteAndVisionCone(float elapsedFrames, Vector2 eyePos, float visionAngle)
        {
            if (mAIEmote != null)
            {
                // The AI component updates the emote's state before the sprite advances its
                // animation and follows GetEmotePosition.
                mAIComponent.UpdateEmote();
            }
            if (mAIComponent.ShowVisionCone())
            {
                mVisionCone.Update(elapsedFrames, this, eyePos, visionAngle);
            }

            if (mAIEmote != null)
            {
                mAIEmote.Update(elapsedFrames);
                mAIEmote.SetPosition(GetEmotePosition());
            }
        }

        /// <summary>
        /// Converts the local collision rectangle to 16-pixel tiles using integer division. For
        /// example, X 40 and Width 20 become X 2 and Width 1; -8 truncates toward zero and becomes
        /// 0.
        /// </summary>
        internal Rectangle GetLocalTileBounds()
        {
            Rectangle bounds = (Rectangle)GetLocalCollisionBounds().CreateBoundingRect();
            bounds = new Rectangle(bounds.X / 16, bounds.Y / 16, bounds.Width / 16, bounds.Height / 16);
            return bounds;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mIsDying && !mPaused)
            {
                if (mDamageStunFrames == 0)
                {
                    // Cool down our attacks
                    mCoolDown = Math.Max(0, mCoolDown - elapsedFrames);
                }

                if (mLocomotorComponent != null)
                {
                    mLocomotorComponent.Update(elapsedFrames);
                }

                // While Turn plays, the sprite keeps its old facing. When Turn finishes, walk or
                // run resumes according to the locomotor's speed and the sprite flips. Example:
                // sprite facing Left with mFacing set to Right starts Turn while still facing
                // Left, and ends facing Right.
                if (mHasTurnAnim)
                {
                    THFacingDirs currentFacing = mSprite.GetFacing();
                    if (mIsTurning && mSprite.IsFinished())
                    {
                        mIsTurning = false;
                        THLocomotorSpeedCategory speedCategory = (THLocomotorSpeedCategory)mLocomotorComponent.GetSpeedCategory();
                        switch (speedCategory)
                        {
                            case THLocomotorSpeedCategory.NONE:
                            case THLocomotorSpeedCategory.MIN:
                                mSprite.PlayAnimation(GetAnimation("Walk"), true);
                                break;
                            case THLocomotorSpeedCategory.MAX:
                                mSprite.PlayAnimation(GetAnimation("Run"), true);
                                break;
                        }
                        if (currentFacing == THFacingDirs.Left)
                        {
                            currentFacing = THFacingDirs.Right;
                        }
                        else
                        {
                            currentFacing = THFacingDirs.Left;
                        }
                    }

                    // A new turn starts only when none is in progress, so a facing change made
                    // mid-turn waits until the current turn completes.
                    if (currentFacing != mFacing && !mIsTurning)
                    {
                        mIsTurning = true;
                        mSprite.PlayAnimation(GetAnimation("Turn"), true);
                    }
                    mSprite.SetFacing(currentFacing);
                }
                else
                {
                    mSprite.SetFacing(mFacing);
                }
            }

            // Runs between the locomotion and AI steps, and also while dead, dying or paused.
            base.UpdateInternal(elapsedFrames);

            if (mIsAlive && !mIsDying && !mPaused)
            {
                // The eye position and angle are computed once and shared by the AI component and
                // the vision cone.
                Vector2 eyePos = GetEyePosition();
                float visionAngle = GetEyeAngle();
                mAIComponent.Update(elapsedFrames, eyePos, visionAngle);

                // Update emote and vision cone
                UpdateEmoteAndVisionCone(elapsedFrames, eyePos, visionAngle);

                if (mActions != null)
                {
                    // Update our actions
                    foreach (THAIAction a in mActions)
                    {
                        a.Update(elapsedFrames);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the turn state and snaps the sprite to mFacing; the animation that was playing is
        /// not changed.
        /// </summary>
        protected void InterruptTurning()
        {
            mIsTurning = false;
            mSprite.SetFacing(mFacing);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);
        }

        public override void DrawPostFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.DrawPostFG(spriteBatch, camera, effect);
            // The cone is drawn after the foreground, and only while it still exists, since
            // BeginDeath clears it.
            if (mAIComponent.ShowVisionCone() && mVisionCone != null)
            {
                mVisionCone.Draw(spriteBatch, camera);
            }
        }

        public override void DrawPreFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.DrawPreFG(spriteBatch, camera, effect);

            // Draw emote
            Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();
            // The emote uses the sprite effect with its DefaultTechnique, inside its own Begin/End
            // pair.
            spriteEffect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

            if (mAIEmote != null)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, spriteEffect);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    mAIEmote.Draw(spriteBatch);
                    pass.Apply();
                }
                spriteBatch.End();
            }
        }
    }
}
