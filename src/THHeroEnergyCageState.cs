/*
 * Holds the hero in an energy cage until Release is called. It then waits for the dissolve
 * animation to finish before dropping the hero into a fall. No weapon can fire meanwhile.
 */
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;


namespace WelveRex
{
  internal class THHeroEnergyCageState : THHeroState
  {
    private bool mReleased;

    internal THHeroEnergyCageState() : base(THHeroStates.ENERGYCAGE)
    {
      this.mGrounded = false;
    }

    public override THCharacterState Init(THCharacter character)
    {
      base.Init(character);
      this.mReleased = false;
      this.mHero.GetSprite().PlayAnimation("EnergyCageForm", true);
      // The form animation plays once, then the queued cage animation follows.
      this.mHero.GetSprite().QueueAnimation("EnergyCage", 0);
      return this;
    }

    public override bool CanFire(THWeapon weapon)
    {
      return false;
    }

    internal void Release()
    {
      this.mHero.GetSprite().PlayAnimation("EnergyCageDissolve", true);
      this.mReleased = true;
    }

    public override THCharacterState Update(float elapsedFrames)
    {
      // Checking mReleased first keeps the cage up until Release, even if the current animation
      // finishes.
      if (this.mReleased && this.mHero.GetSprite().IsFinished())
      {
        return ((THHeroJumpState)this.mHero.SetState(THHeroStates.JUMP)).Init(this.mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT);
      }
      return this;
    }
  }
}
