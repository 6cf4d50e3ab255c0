/*
 * Shows a possessed copy of Indra: it clones her current aiming sprite, holds it on a crouching
 * animation facing her current direction, and attaches a nano swarm effect to that sprite. Its
 * single state does nothing, so all behaviour comes from the base class, and Shutdown releases the
 * swarm before the base shutdown.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    [THFactory(typeof(THIndraPossessed))]
    class THIndraPossessed : THNPC
    {
        #region Type Declarations

        enum THIndraPossessedState
        {
            IDLE,
        }

        #endregion

        private THIndraPossessedState mState;
        private THNanoSwarm mSwarm;

        public static void AddToFactory()
        {
            // This factory key keeps the TH prefix, unlike the other NPC keys, so map data must
            // use this exact string.
            THNPCFactory.AddDelegate("THIndraPossessed", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THIndraPossessed(content, npcData, position, mapObject);
        }

        public THIndraPossessed(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            THAimingSprite indraSprite = DalviLin.GetGameplay().GetIndra().GetSprite() as THAimingSprite;

            // The flip and pause below act on the cloned sprite object rather than on Indra's own
            // sprite object.
            mSprite = indraSprite.ShallowClone();
            mState = THIndraPossessedState.IDLE;
            (mSprite as THAimingSprite).SetAiming(THAimingDirs.H);
            mSprite.PlayAnimation("FromConcentrateCrouching", true);
            // Pausing right after starting the animation holds the pose instead of playing it.
            mSprite.SetPaused(true);

            // Facing is copied from Indra's sprite at creation time and is not updated later.
            if (DalviLin.GetGameplay().GetIndra().GetSprite().GetFacing() == THFacingDirs.Left)
            {
                mFacing = THFacingDirs.Left;
                mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }

            //Add Nano Swarm
            THParticleManager pManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            Effect glowEffect = DalviLin.GetGameplay().GetIndraEffect();

            // The swarm follows the cloned sprite and uses Indra's glow effect.
            mSwarm = new THNanoSwarm(pManager, mSprite, glowEffect, 24,24,4);



        }

        public override void Shutdown ()
        {
            // The swarm is shut down first, then the base NPC.
            mSwarm.Shutdown();
            base.Shutdown();
	    }

        internal THNanoSwarm GetSwarm()
        {
            return mSwarm;
        }

        internal override Vector2 GetMouthPosition()
        {
             // The mouth sits 23 units above mPosition.
             Vector2 pos = mPosition;
             pos.Y -= 23;
             return pos;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // The update is skipped while any damage stun frames remain.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                switch (mState)
                {
                    case THIndraPossessedState.IDLE:
                        break;
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsVisible)
                base.Draw(spriteBatch, camera, effect);
        }

       
    }
}
