/*
 * Builds a stun-drone enemy on the shared AI NPC base. It registers with the NPC factory, wires
 * its melee attack action, and plays animations from the base class's state callbacks. An optional
 * electric-arc sprite rides on the Muzzle0 attachment. It is hidden when the melee attack begins
 * and shown again when the attack animation ends, which is also when the ACTION state finishes the
 * action.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THStunDrone))]
    class THStunDrone : THAINPC
    {
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THStunDrone", new THNPCCreationDelegate(THStunDrone.Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THStunDrone(content, npcData, position, mapObject);
        }

        THSprite mArcSprite;
        THAIAction mMeleeAction;

        bool mHasArcSprite = true;

        public THStunDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {
            // mapObject is read without a null check, so this constructor needs a map object; this
            // property decides whether the arc sprite exists.
            mHasArcSprite = mapObject.GetPropertyAsBool("HasArcSprite");

            mMeleeAction = GetAction("StunDroneMeleeAttack");
            // BeginMeleeAttack runs whenever this action begins.
            mMeleeAction.OnBegin = BeginMeleeAttack;

            mSprite.PlayAnimation("Idle", true);

            if (mHasArcSprite)
            {
                // Shares the body's sprite data and texture and follows the Muzzle0 attachment
                // point.
                mArcSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
                mArcSprite.PlayAnimation("ElectricArcIdle", true);
                mSprite.AttachSprite(mArcSprite, mSprite.GetAttachmentIndex("Muzzle0"));
            }

            mSprite.SetPosition(position);
        }

        internal override void EnterIdle()
        {
            // Avoids restarting the Idle animation when already idle; OnWalk guards Walk the same
            // way.
            if (mState != THAINPCState.IDLE)
            {
                mSprite.PlayAnimation("Idle", true);
            }

            base.EnterIdle();
        }

        internal override void OnJump()
        {
            mSprite.PlayAnimation("Jump", true);

            base.OnJump();
        }

        internal override void OnFall()
        {
            mSprite.PlayAnimation("Jump", false);

            base.OnFall();
        }

        internal override void OnWalk()
        {
            if (mState != THAINPCState.WALK)
            {
                mSprite.PlayAnimation("Walk", true);
            }

            base.OnWalk();
        }

        void BeginMeleeAttack(THAIAction action)
        {
            PlayAdditionalSound("MeleeAttack", mPosition, 1.0f);
            mSprite.PlayAnimation("Attack", true);

            if (mArcSprite != null)
            {
                mArcSprite.SetVisible(false);
            }
        }

        public override void SetPosition(Vector2 position)
        {
            // An out-of-bounds position is only reported, and it is still applied.
            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().Contains(position))
            {
                THDebug.Print("Position is out of bound!");
            }

            base.SetPosition(position);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // All state handling pauses while damage stun frames remain; the base update still
            // runs.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                switch (mState)
                {
                    case THAINPCState.IDLE:
                    case THAINPCState.JUMP:
                        break;
                    case THAINPCState.WALK:
                        // Plays footsteps on key frames 1 and 3, only on the update where the key
                        // frame changes.
                        if (mSprite.IsNewFrame() && (mSprite.GetKeyFrameIndex() == 1 || mSprite.GetKeyFrameIndex() == 3))
                        {
                            PlayAdditionalSound("FootStep", mPosition, 1.0f);
                        }
                        break;
                    case THAINPCState.ACTION:
                        // The end of the attack animation ends the action: the arc is shown again
                        // and the current action is finished.
                        THAIAction action = mAIComponent.GetNextAction();

                        if (mSprite.IsFinished())
                        {
                            if (mArcSprite != null)
                            {
                                mArcSprite.SetVisible(true);
                            }

                            action.Finish();
                        }
                        break;
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
