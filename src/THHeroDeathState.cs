/*
 * Puts the hero into its death state. Init interrupts attacks, stops motion, pauses input, runs
 * cleanup specific to the hero's type and pushes a THDeathState onto the gameplay state manager.
 * After that, Update does nothing and the hero can't be targeted.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THHeroDeathState : THHeroState
    {
        internal THHeroDeathState() : base(THHeroStates.DEATH) { }

        public override THCharacterState Init(THCharacter character)
        {
            base.Init(character);
            mHero.InterruptAttack();
            mHero.SetVelocity(new Vector2(0, 0));
            mHero.GetInput().SetPaused(true);

            if (mHero is THIndra)
            {
                THIndra indra = mHero as THIndra;

                indra.EnableDroneControl(false);

                // If control was on the drone when THIndra dies, the gameplay hero is switched
                // back to indra.
                if(DalviLin.GetGameplay().GetHero() == DalviLin.GetGameplay().GetDrone())
                {
                    DalviLin.GetGameplay().SetHero(indra);
                }
            }
            else if(mHero is THDrone)
            {
                Vector2 pos = mHero.GetWorldCollisionBounds().GetCenter();
                DalviLin.GetGameplay().GetEffectsManager().StartExplosion("DroneSpriteExplosion", pos, null, null, THAllegiance.NONE);

                // The distortion effect is added only when graphics detail is above 0.
                if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
                {
                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("StaticDeathSpriteDistortion", pos, null, null, THAllegiance.NONE);
                }
            }

            DalviLin.GetGameplay().GetStateManager().AddState(new THDeathState(DalviLin.GetGameplay().GetCurrentRoom(), mHero, true));

            return this;
        }

        internal override bool IsTargetable()
        {
            return false;
        }

        public override THCharacterState Update(float elapsedFrames)
        {
            return this;
        }
    }
}
