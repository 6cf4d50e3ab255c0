/*
 * A fixed blade that stays folded until the hero's hurt-bounds center is within ATTACK_DISTANCE,
 * then unfolds, spins, and folds again once the hero leaves. UpdateInternal runs a four-state
 * machine that advances on sprite animation completion and, outside HIDDEN, turns the sprite one
 * revolution every 30 frames, in a direction set by mFlipH. Death, pause or damage stun freeze
 * both the machine and the spin.
 */
namespace WelveRex
{
  using System;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Content;
  using Microsoft.Xna.Framework.Graphics;

  [THFactory(typeof(THSpiraBlade))]
  class THSpiraBlade: THNPC
  {
    private const float ATTACK_DISTANCE = 72.0f;
    private const float FRAMES_PER_REVOLUTION = 30.0f;
    /// <summary>
    /// About 4.77 frames per radian, so each elapsed frame turns the blade about 0.21 radians.
    /// </summary>
    private const float FRAMES_PER_RADIAN = FRAMES_PER_REVOLUTION / (float)(Math.PI * 2.0f);

    enum THSpiraBladeState
    {
      HIDDEN,
      UNFOLD,
      SPIN,
      FOLD
    }

    /// <summary>
    /// The blade only faces one direction. Flip H positions it on the other
    /// side of the screen, but rotates it in the other direction.
    /// </summary>
    private bool mFlipH;
    private float mAngle;

    /// <summary>
    /// Starts as HIDDEN, the enum's first value.
    /// </summary>
    private THSpiraBladeState mState;

    /// <summary>
    /// Adds this NPC to the factory.
    /// </summary>
    new public static void AddToFactory()
    {
      THNPCFactory.AddDelegate("THSpiraBlade", Create);
    }

    /// <summary>
    /// Creates this NPC.
    /// </summary>
    new public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
    {
      return new THSpiraBlade(content, npcData, position, flipH);
    }

    public THSpiraBlade(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
      :base(content, npcData, position, null)
    {
      position.Y -= 8.0f;
      mPosition = position;
      mSprite.SetPosition(position);
      // Unfold is loaded but paused, the same paused state the blade returns to after folding.
      mSprite.PlayAnimation("Unfold", true);
      mSprite.SetPaused(true);
      if (flipH)
      {
        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
        mFlipH = true;
      }
    }

    protected override void UpdateInternal(float elapsedFrames)
    {
      if(mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
      {
        bool isHeroNear = false;

        if ((DalviLin.GetGameplay().GetHero().GetWorldHurtBounds().mCenter - mPosition).Length() <= ATTACK_DISTANCE)
          isHeroNear = true;

        switch(mState)
        {
          case THSpiraBladeState.HIDDEN:
            if(isHeroNear)
            {
              mState = THSpiraBladeState.UNFOLD;
              // Every cycle restarts the spin from angle zero.
              mAngle = 0.0f;
              mSprite.SetPaused(false);
              mSprite.PlayAnimation("Unfold", true);
              PlayAdditionalSound("Roar1", mPosition, 1.2f);
            }
            break;

          case THSpiraBladeState.UNFOLD:
            // There is no proximity check here, so an unfold always completes even if the hero has
            // left.
            if (mSprite.IsFinished())
              mState = THSpiraBladeState.SPIN;
            break;

          case THSpiraBladeState.SPIN:
            if(mSprite.IsFinished() && !isHeroNear)
            {
              mState = THSpiraBladeState.FOLD;
              // Folding reuses Unfold played backwards; the reverse flag is cleared on reaching
              // HIDDEN so the next unfold plays forward.
              mSprite.SetReverse(true);
              mSprite.PlayAnimation("Unfold", true);
            }
            break;

          case THSpiraBladeState.FOLD:
            if(mSprite.IsFinished())
            {
              mState = THSpiraBladeState.HIDDEN;
              mSprite.SetPaused(true);
              mSprite.SetReverse(false);
            }
            break;
        }

        // The blade turns during UNFOLD, SPIN and FOLD; with mFlipH the angle increases, otherwise
        // it decreases.
        if(mState != THSpiraBladeState.HIDDEN)
        {
          Vector2 dir = THUtil.GetVectorFromAngle(mAngle);
          if(mFlipH)
            mAngle += elapsedFrames / FRAMES_PER_RADIAN;
          else
            mAngle -= elapsedFrames / FRAMES_PER_RADIAN;
          mSprite.SetAngle(mAngle);
        }
      }

      base.UpdateInternal(elapsedFrames);
    }
  }
}
