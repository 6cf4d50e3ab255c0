/*
 * Flies the drone as a launched projectile each frame until it hits something or is triggered,
 * then hands it to the drone's deployed state. Init must run before Update: it stores the gun
 * whose weapon data supplies gravity and a speed cap, makes the drone invulnerable and arms a
 * first-frame check, and OnExit removes the invulnerability. Each Update adds gravity, caps the
 * speed, resolves room collision and deploys on a hit or on a fresh press of the gun's action. If
 * Indra is dead, the camera returns to Indra and the drone is killed instead.
 */
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;


namespace WelveRex
{
  internal class THDroneProjectileState : THDroneState
  {
    private THDroneGun mDroneGun;

    /// <summary>
    /// Cleared at the end of the first Update that does not deploy, so the Indra-bounds
    /// repositioning and the ban on deploying by input apply only to that first frame.
    /// </summary>
    private bool mIsFirstFrame = true;

    internal THDroneProjectileState() : base(THHeroStates.PROJECTILE)
    {
    }

    public THCharacterState Init(THCharacter character, THDroneGun droneGun)
    {
      base.Init(character);
      this.mDrone.SetInvulnerable(true);
      this.mDroneGun = droneGun;
      this.mIsFirstFrame = true;
      return this;
    }

    public override bool CanFire(THWeapon weapon)
    {
      return false;
    }

    internal override bool CanBeParalyzed()
    {
      return false;
    }

    public override void OnExit(THCharacterState newState = null)
    {
      this.mDrone.SetInvulnerable(false);
      base.OnExit(newState);
    }

    public override THCharacterState Update(float elapsedFrames)
    {
      THIndra indra = DalviLin.GetGameplay().GetIndra();
      // On Indra's death the camera follows Indra's sprite with smoothing, which is then eased
      // off, and the drone is killed before the state it now reports is returned.
      if (!indra.IsAlive())
      {
        DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(30f);
        DalviLin.GetGameplay().GetCamera().Follow(DalviLin.GetGameplay().GetIndra().GetSprite());
        DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
        this.mDrone.InstaKill();
        return this.mDrone.GetState(this.mDrone.GetStateType());
      }
      indra.SetDroneFiring(true);
      THCollisionResults collision;
      bool collided = false;
      THDrone drone = DalviLin.GetGameplay().GetDrone();
      Vector2 position = this.mDrone.GetPosition();
      Vector2 velocity = this.mDrone.GetVelocity();
      // Gravity is scaled by elapsed frames, so a long frame adds proportionally more downward
      // speed.
      float gravity = this.mDroneGun.mWeaponData.mGravity * elapsedFrames;
      velocity.Y = velocity.Y + gravity;
      float speed = velocity.Length();
      // The cap keeps the direction and only shortens the vector. With a cap of 8, a velocity of
      // (6, 8) has length 10 and direction (0.6, 0.8), so it becomes (4.8, 6.4). The zero check
      // avoids dividing by zero.
      if ((double)speed != 0 && (double)speed > (double)this.mDroneGun.mWeaponData.mMaxProjectileSpeed)
      {
        Vector2 direction = velocity / speed;
        speed = this.mDroneGun.mWeaponData.mMaxProjectileSpeed;
        velocity = direction * speed;
      }
      bool deploy = false;
      if (this.mIsFirstFrame)
      {
        collision = new THCollisionResults(position, Vector2.Zero, 0f, THCollisionDirs.None);
        // A hit on the very first frame means the drone starts out overlapping the room. Its
        // collision result is not used. Instead the drone's bounding rectangle is moved inside
        // Indra's, on each axis separately, and the drone is placed at that rectangle's bottom
        // center with zero velocity.
        collided = THRectanglePhysics.ComputeCharacterVersusRoomCollision(drone, DalviLin.GetGameplay().GetCurrentRoom(), position, this.mDrone.GetLocalCollisionBounds(), velocity, elapsedFrames, false, out collision);
        if (collided)
        {
          RectangleF indraBounds = indra.GetWorldCollisionBounds().CreateBoundingRect();
          RectangleF droneBounds = drone.GetWorldCollisionBounds().CreateBoundingRect();
          if (droneBounds.Left < indraBounds.Left)
          {
            droneBounds.X = indraBounds.Left;
          }
          else if (droneBounds.Right > indraBounds.Right)
          {
            droneBounds.X = indraBounds.Right - droneBounds.Width;
          }
          if (droneBounds.Top < indraBounds.Top)
          {
            droneBounds.Y = indraBounds.Top;
          }
          else if (droneBounds.Bottom > indraBounds.Bottom)
          {
            droneBounds.Y = indraBounds.Bottom - droneBounds.Height;
          }
          position = droneBounds.GetBottomCenter();
          velocity = Vector2.Zero;
          drone.SetPosition(position);
          drone.SetVelocity(velocity);
          deploy = true;
        }
      }
      // This is the normal flight step: the collision results replace both position and velocity.
      if (!collided)
      {
        collided = THRectanglePhysics.ComputeCharacterVersusRoomCollision(drone, DalviLin.GetGameplay().GetCurrentRoom(), position, this.mDrone.GetLocalCollisionBounds(), velocity, elapsedFrames, false, out collision);
        position = collision.mNewPosition;
        velocity = collision.mNewVelocity;
        drone.SetPosition(position);
        drone.SetVelocity(velocity);
      }
      // A hit always stops the drone and deploys it. Otherwise a fresh press of the gun's action
      // deploys it in mid-air, but never on the first frame.
      if (collided)
      {
        velocity = Vector2.Zero;
        drone.SetVelocity(velocity);
        deploy = true;
      }
      else if (!this.mIsFirstFrame && DalviLin.mGame.mInput.ActionDepressed(this.mDroneGun.GetAction()))
      {
        deploy = true;
      }
      // When the move carries the drone out of the room, its vertical velocity is zeroed.
      if (DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().ExitRoom(this.mHero, velocity, elapsedFrames))
      {
        velocity.Y = 0f;
        drone.SetVelocity(velocity);
      }
      if (deploy)
      {
        THDroneHatchConditions hatchCondition = THDroneHatchConditions.ON_GROUND;
        int terrain = 0;
        // ElevateToTerrain chooses the hatch mode. If it finds ground under the drone's bounds it
        // may adjust the position through ref, and the hatch is ON_GROUND; otherwise it is
        // IN_FLIGHT.
        if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref position, drone.GetLocalCollisionBounds().CreateBoundingRect(), false, false, out terrain, drone))
        {
          hatchCondition = THDroneHatchConditions.IN_FLIGHT;
        }
        drone.Deploy(position, hatchCondition);
        return drone.GetState(drone.GetStateType());
      }
      this.mIsFirstFrame = false;
      return this;
    }
  }
}
