/*
 * Drives a stationary NPC that opens when the hero comes within ATTACK_DISTANCE and closes again
 * once the hero has stayed away long enough. UpdateInternal switches between CLOSE and OPEN, using
 * mCoolDownTicks to time both changes, and does nothing while the NPC is stunned, dead or paused.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
    // THVolg ////////////////////////////////////////////////////////////
    [THFactory(typeof(THVolg))]
    class THVolg : THNPC
    {
        private enum THVolgState
        {
            CLOSE,
            OPEN
        };

        const float ATTACK_DISTANCE = 64.0f;
        /// <summary>
        /// Frames a closed Volg must wait before it can reopen, and frames the hero must spend out
        /// of range before an open one closes.
        /// </summary>
        const float IDLE_COOLDOWN_TICKS = 30.0f;
        const float ATTACK_COOLDOWN_TICKS = 240.0f;

        THVolgState mState;
        Vector2 mStartingPosition;
        /// <summary>
        /// This starts at 0, so the first check in CLOSE can open at once.
        /// </summary>
        float mCoolDownTicks;

        //'********
        //'Factory
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THVolg", Create);
        }
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THVolg(content, npcData, position, mapObject);
        }

        //'********
        //'Constructor
        public THVolg(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("CloseIdle", true);
            // Y is lowered by ATTACK_DISTANCE before the position is stored, so range checks are
            // measured from that point.
            position.Y -= ATTACK_DISTANCE;
            mPosition = position;
            mStartingPosition = position;
            mSprite.SetPosition(position);

            mVelocity = Vector2.Zero;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                switch (mState)
                {
                    case THVolgState.CLOSE:
                        mCoolDownTicks -= elapsedFrames;
                        if (mCoolDownTicks <= 0)
                        {
                            mCoolDownTicks = 0;

                            // Range is the straight-line length from the hero's position to this
                            // shifted position.
                            Vector2 dirToHero = DalviLin.GetGameplay().GetHero().GetPosition() - mPosition;
                            if (dirToHero.Length() <= ATTACK_DISTANCE)
                            {
                                mSprite.PlayAnimation("Open", true);
                                mSprite.QueueAnimation("OpenIdle", 0);
                                GetAdditionalSound("Roar1").Play();
                                mCoolDownTicks = ATTACK_COOLDOWN_TICKS;
                                mState = THVolgState.OPEN;
                            }
                        }
                        break;

                    case THVolgState.OPEN:
                        {
                            Vector2 dirToHero = DalviLin.GetGameplay().GetHero().GetPosition() - mPosition;
                            // The countdown drains only while the hero is out of range. Coming
                            // back into range pauses it without resetting it, so the Volg closes
                            // after 240 frames away in total.
                            if (dirToHero.Length() > ATTACK_DISTANCE)
                            {
                                mCoolDownTicks -= elapsedFrames;
                                if (mCoolDownTicks <= 0)
                                {
                                    // After closing it waits 30 frames before it can reopen.
                                    mCoolDownTicks = IDLE_COOLDOWN_TICKS;
                                    mSprite.PlayAnimation("Close", true);
                                    mSprite.QueueAnimation("CloseIdle", 0);
                                    GetAdditionalSound("Roar1").Play();
                                    mState = THVolgState.CLOSE;
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
