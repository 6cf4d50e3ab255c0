/*
 * Keeps the hero still on the ground while hacking, with its velocity zeroed at the start. The
 * hero falls if it loses footing, and leaves through a jump or a drop through a platform when Jump
 * is pressed.
 */
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;


namespace WelveRex
{
  internal class THHeroHackingState : THHeroState
  {
    internal THHeroHackingState() : base(THHeroStates.HACK)
    {
    }

    public override THCharacterState Init(THCharacter character)
    {
      base.Init(character);
      this.mHero.SetVelocity(new Vector2(0f, 0f));
      return this;
    }

    public override THCharacterState Update(float elapsedFrames)
    {
      int terrain;
      // The ground NPC is read before ElevateToTerrain and restored after it, so the hero stays on
      // an NPC it was standing on.
      THNPC groundNPC = this.mHero.GetGroundNPC();
      Vector2 position = this.mHero.GetPosition();
      if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref position, this.mHero.GetLocalCollisionBounds().CreateBoundingRect(), true, true, out terrain, this.mHero))
      {
        this.mHero.SetPosition(position);
        THHeroJumpState fallState = (THHeroJumpState)this.mHero.SetState(THHeroStates.JUMP);
        return fallState.Init(this.mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT);
      }
      this.mHero.SetGroundNPC(groundNPC);
      // Without a fresh Jump press, the hero stays in the hacking state.
      if (!this.mHero.GetInput().ActionDepressed(THInputActions.Jump))
      {
        return this;
      }
      // Down together with Jump drops through a platform that allows it. Otherwise a normal jump
      // starts and is updated in the same frame.
      if (this.mHero.GetInput().ActionDown(THInputActions.Down) && DalviLin.GetGameplay().GetCurrentTileMapGroup().CanFallThroughPlatform(this.mHero.GetWorldCollisionBounds().CreateBoundingRect()))
      {
        THHeroJumpState dropState = (THHeroJumpState)this.mHero.SetState(THHeroStates.JUMP);
        return dropState.Init(this.mHero, THJumpSubState.FALL, THJumpSourceState.FALLING_THROUGH_PLATFORM);
      }
      THHeroJumpState jumpState = (THHeroJumpState)this.mHero.SetState(THHeroStates.JUMP);
      return jumpState.Init(this.mHero, THJumpSubState.STARTJUMP, THJumpSourceState.DEFAULT).Update(elapsedFrames);
    }
  }
}
