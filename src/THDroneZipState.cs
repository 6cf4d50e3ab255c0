/*
 * Reels the drone along its silk line toward the latch point, then throws it into a jump. Init
 * reads the latch position, angle, tile, action and any ledge NPC from the silk line. It picks a
 * facing and a unit direction from the drone's leading bottom corner, and it blends the reel and
 * release speeds by how long the zip was charged. Each Update shortens the remaining distance and
 * repositions the drone on the line. When the distance reaches zero or Jump is pressed, it hands
 * off to the jump state, and OnExit returns the silk line to its base state.
 */
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;


namespace WelveRex
{
  internal class THDroneZipState : THDroneState
  {
    private THInputActions mAction;

    private Vector2 mLatchPosition;

    private float mLatchAngle;

    private int mLatchTile;

    private THNPC mLedgeNPC;

    private THFacingDirs mZipFacing;

    private Vector2 mZipDirection;

    private float mDistance;

    /// <summary>
    /// These are the source and sub state passed to the jump state on arrival; Init overwrites
    /// both.
    /// </summary>
    private THJumpSourceState mJumpSourceState = THJumpSourceState.ZIPPING;

    private THJumpSubState mJumpSubState = THJumpSubState.MIDJUMP;

    /// <summary>
    /// Speeds are in units per frame. The DEFAULT and TURBO pairs are the two ends that Init blends
    /// between by charge.
    /// </summary>
    private const float DEFAULT_REEL_SPEED = 5f;

    private const float DEFAULT_RELEASE_SPEED = 4f;

    private const float TURBO_REEL_SPEED = 6f;

    private const float TURBO_RELEASE_SPEED = 6f;

    private float mReelSpeed;

    private float mReleaseSpeed;

    internal THDroneZipState() : base(THHeroStates.ZIP)
    {
      this.mGrounded = false;
    }

    public override bool CanFire(THWeapon weapon)
    {
      return true;
    }

    public override THCharacterState Init(THCharacter character)
    {
      return base.Init(character);
    }

    public THCharacterState Init(THCharacter character, bool grounded, float zipChargeFrames)
    {
      this.mGrounded = grounded;
      base.Init(character);
      this.mDrone.SetGroundNPC(null);
      THSprite sprite = this.mDrone.GetSprite() as THSprite;
      Vector2 position = this.mDrone.GetPosition();
      THCollidable worldCollisionBounds = this.mDrone.GetWorldCollisionBounds();
      this.mLatchPosition = this.mDrone.mSilkLine.GetLatchPosition();
      this.mLatchAngle = this.mDrone.mSilkLine.GetLatchAngle();
      this.mLatchTile = this.mDrone.mSilkLine.GetLatchTile();
      this.mAction = this.mDrone.mSilkLine.GetAction();
      this.mLedgeNPC = this.mDrone.mSilkLine.GetLedgeNPC();
      Vector2 latchPosition = this.mLatchPosition;
      Vector2 zipOrigin;
      // A latch at or to the right of the drone faces right and uses the bottom-right corner as
      // the zip origin. Otherwise the drone faces left and uses the bottom-left corner.
      if (this.mLatchPosition.X >= position.X)
      {
        this.mZipFacing = THFacingDirs.Right;
        zipOrigin = new Vector2(worldCollisionBounds.GetRight(), worldCollisionBounds.GetBottom());
      }
      else
      {
        this.mZipFacing = THFacingDirs.Left;
        zipOrigin = new Vector2(worldCollisionBounds.GetLeft(), worldCollisionBounds.GetBottom());
      }
      // The target is raised 2 units above the latch point, since negative Y is up.
      this.mLatchPosition = latchPosition + -Vector2.UnitY * 2f;
      this.mZipDirection = this.mLatchPosition - zipOrigin;
      this.mDistance = this.mZipDirection.Length();
      // A zero distance leaves the direction as the zero vector, which avoids dividing by zero.
      // The first Update then exits at once.
      if (this.mDistance > 0f)
      {
        this.mZipDirection = this.mZipDirection / this.mDistance;
      }
      float chargeFrames = this.mDrone.GetZipChargeFrames();
      float turboSpeedBegin = this.mDrone.GetTurboSpeedBegin();
      // Charge blends between turbo begin and end. With begin 10, end 30 and 20 charge frames,
      // turboAmount is 0.5, so the reel speed is 5.5 and the release speed 5. Below begin the
      // value clamps to 0 and the default speeds apply.
      float turboAmount = (chargeFrames - turboSpeedBegin) / (this.mDrone.GetTurboSpeedEnd() - turboSpeedBegin);
      turboAmount = MathHelper.Clamp(turboAmount, 0f, 1f);
      bool hasZaltu = this.mDrone.GetSaveData().GetHasZaltu();
      this.mReelSpeed = MathHelper.Lerp(5f, 6f, turboAmount);
      this.mReleaseSpeed = MathHelper.Lerp(4f, 6f, turboAmount);
      // Any turbo charge, or owning Zaltu, makes the jump count as a turbo zip. Reaching turbo
      // damage begin, or owning Zaltu, also selects the damaging sub state, and further down it
      // plays TurboZip instead of the jump sound and GrappleHang.
      if (turboAmount > 0f | hasZaltu)
      {
        this.mJumpSourceState = THJumpSourceState.TURBO_ZIPPING;
        if (chargeFrames >= this.mDrone.GetTurboDamageBegin() | hasZaltu)
        {
          this.mJumpSubState = THJumpSubState.TURBOZIPDAMAGE;
        }
        else
        {
          this.mJumpSubState = THJumpSubState.TURBOZIP;
        }
      }
      else
      {
        this.mJumpSourceState = THJumpSourceState.ZIPPING;
        this.mJumpSubState = THJumpSubState.MIDJUMP;
      }
      if (chargeFrames >= this.mDrone.GetTurboDamageBegin() | hasZaltu)
      {
        sprite.PlayAnimation("TurboZip", true);
      }
      else
      {
        this.mHero.GetJumpSound().Play(this.mHero.GetPosition());
        sprite.PlayAnimation("GrappleHang", true);
      }
      this.mDrone.mSilkLine.EnterZip();
      return this;
    }

    public override void OnExit(THCharacterState newState = null)
    {
      base.OnExit(null);
      this.mDrone.mSprite.SetPaused(false);
      this.mDrone.mSilkLine.RevertToBaseState();
      // Position smoothing is eased off only when the camera currently has some.
      if (DalviLin.GetGameplay().GetCamera().GetPositionSmoothing() > 0f)
      {
        DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
      }
    }

    /// <summary>
    /// Switches the drone to the jump state and initialises it with the given sub state and the
    /// source state fixed in Init.
    /// </summary>
    internal THCharacterState ExitZip(THDrone drone, THJumpSubState subState, float elapsedFrames)
    {
      THHeroJumpState jumpState = drone.SetState(THHeroStates.JUMP) as THHeroJumpState;
      jumpState.Init(drone, subState, this.mJumpSourceState);
      return jumpState;
    }

    /// <summary>
    /// Moves the latch to the ledge NPC's top corner on the drone's side of its center, so the
    /// target follows a moving NPC. The zip direction stays as computed in Init.
    /// </summary>
    internal void UpdateLedgeNPC()
    {
      RectangleF ledgeBounds = this.mLedgeNPC.GetWorldCollisionBounds().CreateBoundingRect();
      if (this.mDrone.GetPosition().X > ledgeBounds.Center.X)
      {
        this.mLatchPosition = ledgeBounds.GetTopRight();
      }
      else
      {
        this.mLatchPosition = ledgeBounds.GetTopLeft();
      }
    }

    public override THCharacterState Update(float elapsedFrames)
    {
      if (this.mDistance > 0f)
      {
        this.mDistance = this.mDistance - (elapsedFrames * this.mReelSpeed);
      }
      // The remaining distance is held between 0 and 84 units.
      this.mDistance = MathHelper.Clamp(this.mDistance, 0f, 12f * 7f);
      THCollidable worldCollisionBounds = this.mDrone.GetWorldCollisionBounds();
      Vector2 zipAnchor;
      if (this.mZipFacing == THFacingDirs.Left)
      {
        zipAnchor = new Vector2(worldCollisionBounds.GetLeft(), worldCollisionBounds.GetBottom());
      }
      else
      {
        this.mZipFacing = THFacingDirs.Right;
        zipAnchor = new Vector2(worldCollisionBounds.GetRight(), worldCollisionBounds.GetBottom());
      }
      if (this.mLedgeNPC != null)
      {
        this.UpdateLedgeNPC();
      }
      // Places the drone so that its anchor corner sits mDistance behind the latch along the zip
      // direction. Adding (position - anchor) turns that corner back into the drone's own
      // position.
      Vector2 newPosition = this.mLatchPosition - this.mZipDirection * this.mDistance + (this.mDrone.GetPosition() - zipAnchor);
      // Velocity is set to the release speed along the line, so the jump state starts with it as
      // momentum.
      Vector2 newVelocity = this.mZipDirection * this.mReleaseSpeed;
      this.mDrone.SetVelocity(newVelocity);
      this.mDrone.SetPosition(newPosition);
      if (this.mDistance <= 0f)
      {
        return this.ExitZip(this.mDrone, this.mJumpSubState, elapsedFrames);
      }
      // Pressing Jump mid-zip drops out early as a fall.
      if (this.mDrone.mInput.ActionDepressed(THInputActions.Jump))
      {
        return this.ExitZip(this.mDrone, THJumpSubState.FALL, elapsedFrames);
      }
      return this;
    }

    private enum THDroneZipSubState
    {
      CHARGING,
      ZIP
    }
  }
}
