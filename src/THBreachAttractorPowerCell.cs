/*
 * Implements the power cell the breach attractor spawns. It plays a construction animation, tells
 * its attractor when that finishes, and reports its own death back so the attractor can power
 * down. Damage is ignored until Indra has entered the room, and while Elsenova is not offscreen a
 * single hit cannot take all of its hit points.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THBreachAttractorPowerCell))]
    class THBreachAttractorPowerCell : THNPC
    {
        private THBreachAttractorPowerCellState mState;
        private THBreachAttractor mAttractor;
		

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("BreachAttractorPowerCell", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THBreachAttractorPowerCell(content, npcData, position);
        }

        public THBreachAttractorPowerCell(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {

            // The construction animation starts at once; UpdateInternal watches for it to finish.
            mSprite.PlayAnimation("PowerCellConstruction1", true);
            mPosition = position;
            mSprite.SetPosition(position);
            mState = THBreachAttractorPowerCellState.CONSTRUCT;
		}


        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);
        }

        internal void SetAttractor(THBreachAttractor attractor)
        {
            mAttractor = attractor;
        }

        private enum THBreachAttractorPowerCellState
        {
            CONSTRUCT,
            IDLE,
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
		{
            //she's not ready to be killed yet.
            if (!mAttractor.GetIndraInRoom())
            {
                return THDamageResult.NONE;
            }


            // Example: with 5 hit points left and an 8-damage weapon, hit points become 9, more
            // than the hit deals, unless Elsenova is OFFSCREEN. A hit exactly equal to the
            // remaining points is not raised.
            if (weapon.GetDamage() > mHitPoints &&
                mAttractor.GetElsenova().GetState() != THElsenovaState.OFFSCREEN)
			{
				mHitPoints = weapon.GetDamage() + 1;
			}
			
		    return base.TakeDamage(weapon, attacker, ref collisionResults);
		}
		
		public override void BeginDeath()
		{
            base.BeginDeath();

            // The callback is skipped once the attractor is dying or dead, so a cell killed during
            // the attractor's own death does not start the power-down sequence.
            if (mAttractor != null && !mAttractor.IsDyingOrDead())
            {
                mAttractor.OnBreachAttractorPowerCellDeath(this);
            }

        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            float elapsedMultiplier = elapsedFrames;

            if (mIsAlive && !mPaused)
            {
                switch (mState)
                {
                    case THBreachAttractorPowerCellState.CONSTRUCT:
                        // PowerCellComplete is called on the first update where the sprite reports
                        // finished, and the state change keeps it from being called again; this
                        // needs SetAttractor to have been called.
                        if (mSprite.IsFinished())
                        {
                            mAttractor.PowerCellComplete();
                            mState = THBreachAttractorPowerCellState.IDLE;
                            mSprite.PlayAnimation("PowerCellIdle", true);
                        }
                        break;
                    case THBreachAttractorPowerCellState.IDLE:
                        break;
                }

               
            }

            base.UpdateInternal(elapsedMultiplier);
        }

    }
}
