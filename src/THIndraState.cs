/*
 * Provides the base for this hero's states, which keeps a typed hero reference, and the hatch
 * state that plays the wake-up animation. The hatch state keeps the hero facing right, blocks
 * firing and targeting, and when the animation ends either queues the after-drown dialog or
 * restores input. It then notifies the room of the spawn and switches to idle.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THIndraState : THHeroState
    {
        public THIndra mIndra;

        internal THIndraState(THHeroStates type) : base(type)
        {
        }

        public override THCharacterState Init(THCharacter character)
        {
            base.Init(character);
            // The cast throws if the state is given a character that is not this hero type.
            this.mIndra = (THIndra)character;
            return this;
        }
    }

	class THIndraHatchState : THIndraState
	{
		internal THIndraHatchState()
			: base(THHeroStates.HATCH)
		{
		}

		public override THCharacterState Init(THCharacter character)
		{
			base.Init(character);

			this.mIndra.GetSprite().SetPaused(false);
			this.mIndra.GetSprite().PlayAnimation("WakeUp", true);

			this.mIndra.SetFacing(THFacingDirs.Right);
			this.mIndra.GetSprite().SetFacing(THFacingDirs.Right);
			this.mIndra.LockFacing(false);

			// A zero-length update applies the new animation without advancing time.
			this.mIndra.GetSprite().Update(0.0f);
			this.mIndra.SetVelocity(new Vector2(0.0f, 0.0f));

			this.mIndra.SetIsAlive(true);

			return this;
		}

		public override bool CanFire(THWeapon weapon)
		{
			return false;
		}
		
		internal override bool IsTargetable()
		{
			return false;
		}

		public override THCharacterState Update(float elapsedFrames)
		{
			mIndra.SetFacing(THFacingDirs.Right);
			mIndra.GetSprite().SetFacing(THFacingDirs.Right);

			if (this.mCharacter.GetSprite().IsFinished())
			{
				// The first time, the dialog is queued and input is left unchanged; afterwards
				// input is cleared and unpaused directly.
				if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_AfterDrown"))
				{
					THCutsceneState dialog = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_AfterDrown", DalviLin.GetGameplay().GetContent(), null);
					if (dialog != null)
					{
						DalviLin.mGame.AddUIState(dialog);
					}
				}
				else
				{
					mIndra.GetInput().Clear();
					mIndra.SetInputPaused(false);
				}
				DalviLin.GetGameplay().GetCurrentRoom().OnHeroSpawned();
				mIndra.PlayIdleAnim(true);
				return mIndra.SetState(THHeroStates.IDLE);
			}
			return this;
		}
	}
}
