/*
 * Keeps the hero in a paralysis state with no per-frame behaviour. Update never changes the state,
 * so it ends only when switched from outside, and only HACK weapons can fire meanwhile.
 */
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;


namespace WelveRex
{
  internal class THHeroParalysisState : THHeroState
  {
    internal THHeroParalysisState() : base(THHeroStates.PARALYSIS)
    {
      this.mGrounded = false;
    }

    public override THCharacterState Init(THCharacter character)
    {
      base.Init(character);
      return this;
    }

    public override bool CanFire(THWeapon weapon)
    {
      if (weapon.GetWeaponType() != THWeaponType.HACK)
      {
        return false;
      }
      return true;
    }

    public override THCharacterState Update(float elapsedFrames)
    {
      return this;
    }
  }
}
