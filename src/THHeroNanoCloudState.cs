/*
 * Moves the hero as a drifting cloud that input can steer in any direction; no gravity is applied.
 * Init seeds the speed and direction from the current velocity and sets the top speed from the
 * save's nano cloud level. Update accelerates along the input direction. With no input, it keeps
 * drifting along the last direction while slowing down. Room collision is resolved with lattice
 * collision switched off.
 */
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;


namespace WelveRex
{
  internal class THHeroNanoCloudState : THHeroState
  {
    internal const float DRIFT_ACCELERATION = 0.25f;

    internal const float DRIFT_DECELERATION = 0.1f;

    internal const float DRIFT_SPEED = 1f;

    internal const float SPEED_PER_LEVEL = 1f;

    private float mMaxSpeed;

    private float mCurrentSpeed;

    private float mStartingSpeed;

    /// <summary>
    /// This direction is reused while there is no input, so the cloud keeps drifting as it slows.
    /// </summary>
    private Vector2 mLastDirection;

    internal THHeroNanoCloudState() : base(THHeroStates.NANOCLOUD)
    {
      this.mGrounded = false;
    }

    public override THCharacterState Init(THCharacter character)
    {
      base.Init(character);
      character.GetSprite().PlayAnimation("StandingJump", true);
      bool lockPosition = this.mHero.GetInput().ActionDown(THInputActions.LockPosition);
      this.mHero.SetGroundNPC(null);
      this.mLastDirection = this.mHero.GetVelocity();
      if (!lockPosition)
      {
        this.mCurrentSpeed = this.mLastDirection.Length();
      }
      else
      {
        this.mCurrentSpeed = 0f;
        this.mLastDirection = Vector2.Zero;
      }
      // Turns the entry velocity into a unit direction; a zero speed leaves the zero vector as it
      // is.
      if (this.mCurrentSpeed > 0f)
      {
        this.mLastDirection = this.mLastDirection / this.mCurrentSpeed;
      }
      this.mStartingSpeed = this.mCurrentSpeed;
      // The top speed is 1 plus 1 per level, so level 2 gives 3.
      this.mMaxSpeed = 1f + (float)DalviLin.mGame.GetCurrentSave().GetNanoCloudSpeed() * 1f;
      THAimingSprite sprite = (THAimingSprite)this.mHero.mSprite;
      THDrone drone = this.mHero as THDrone;
      if (drone != null)
      {
        drone.EndTurboZipDamage();
      }
      this.mHero.SetIsOnStairs(false, Vector2.Zero);
      return this;
    }

    public override void OnExit(THCharacterState newState = null)
    {
      base.OnExit(null);
    }

    public override THCharacterState Update(float elapsedFrames)
    {
      this.mHero.SetGroundNPC(null);
      THSurfaceEffect currentFieldEffect = this.mHero.GetCurrentFieldEffect();
      bool lockPosition = this.mHero.GetInput().ActionDown(THInputActions.LockPosition);
      float amount = 0f;
      Vector2 direction = new Vector2(0f, 0f);
      this.mHero.GetInput().GetDirectionalAmount(out direction, out amount);
      if (amount <= 0f)
      {
        direction = this.mLastDirection;
      }
      else
      {
        this.mLastDirection = direction;
      }
      Vector2 velocity = this.mHero.GetVelocity();
      float acceleration = 0f;
      // With no input, or with LockPosition held, the cloud slows by 0.1 per frame down to zero.
      // Paused input stops it outright.
      if (amount == 0f | lockPosition)
      {
        if (this.mHero.GetInputPaused())
        {
          this.mCurrentSpeed = 0f;
        }
        this.mCurrentSpeed = this.mCurrentSpeed - (elapsedFrames * 0.1f);
        this.mCurrentSpeed = MathHelper.Max(this.mCurrentSpeed, 0f);
      }
      else
      {
        // Acceleration scales with the input amount: full input adds 0.25 per frame, up to
        // mMaxSpeed.
        acceleration = elapsedFrames * 0.25f * amount;
        this.mCurrentSpeed = this.mCurrentSpeed + acceleration;
        this.mCurrentSpeed = MathHelper.Min(this.mCurrentSpeed, this.mMaxSpeed);
      }
      float speed = this.mCurrentSpeed;
      velocity = direction * speed;
      // Drag is applied per axis, so a field can slow horizontal and vertical drift differently.
      velocity = velocity * currentFieldEffect.GetDrag();
      Vector2 position = this.mHero.GetPosition();
      // Leaving the room zeroes vertical speed and skips collision for this frame.
      if (DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().ExitRoom(this.mHero, velocity, elapsedFrames))
      {
        velocity.Y = 0f;
        this.mHero.SetVelocity(velocity);
        return this;
      }
      if (this.mHero.GetInput().ActionDown(THInputActions.Down) && DalviLin.GetGameplay().GetCurrentRoom().EnteredDoorFromAbove(this.mHero))
      {
        return this;
      }
      THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
      // Lattice collision is off only for this one collision call and is switched back on right
      // after it.
      currentRoom.DisableLatticeCollision();
      THCollisionResults collision = new THCollisionResults();
      THRectanglePhysics.ComputeCharacterVersusRoomCollision(this.mHero, DalviLin.GetGameplay().GetCurrentRoom(), this.mHero.GetPosition(), this.mHero.GetLocalCollisionBounds(), velocity, elapsedFrames, false, true, out collision);
      currentRoom.EnableLatticeCollision();
      this.mHero.SetPosition(collision.mNewPosition);
      this.mHero.SetVelocity(collision.mNewVelocity);
      return this;
    }
  }
}
