/*
 * Simulates a weapon projectile that falls under gravity until it lands on terrain, then rolls
 * along the ground at the weapon's projectile speed until a collision detonates it. THRollingRazor
 * is the weapon and is registered with the weapon factory. It creates THRollingRazorProjectile
 * instances that keep a reference back to it for the projectile speed and animation names. Each
 * projectile runs a two-state machine in Update. AIRBORNE applies gravity and swept collision, and
 * a bottom contact that ElevateToTerrain confirms switches the projectile to ROLLING. Losing
 * terrain while rolling returns it to AIRBORNE.
 */
namespace WelveRex
{
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Audio;
  using Microsoft.Xna.Framework.Content;
  using Microsoft.Xna.Framework.Graphics;

  internal class THRollingRazorProjectile : THProjectile
  {
    /// <summary>
    /// Movement mode of the projectile; Fire always starts it in AIRBORNE.
    /// </summary>
    enum THRollingRazorState
    {
      AIRBORNE,
      ROLLING
    }

    /// <summary>
    /// True only while in ROLLING: it is set on landing, cleared when the ground is lost, and
    /// passed to the physics calls as their grounded flag.
    /// </summary>
    bool mGrounded;
    /// <summary>
    /// Added to vertical speed per elapsed frame. From rest, with one frame per update, the speed
    /// reaches the 5.0 cap on the 13th update (0.4 × 12 = 4.8, then 5.2 is clamped to 5.0).
    /// </summary>
    const float GRAVITY = 0.4f;

    THRollingRazorState mState;

    public THRollingRazorProjectile( THWeapon weapon ) : base( weapon )
    {
    }

    public override void Fire( THCharacter character, THAllegiance allegiance, Vector2 position, float angle )
    {
      base.Fire( character, allegiance, position, angle );

      // Every shot starts falling, whatever state the projectile held before.
      mState = THRollingRazorState.AIRBORNE;
      mGrounded = false;

      // Breach mode uses the weapon's breach variant of the projectile animation. The cast
      // requires that the projectile belong to a THRollingRazor, which CreateProjectile ensures
      // for the instances it makes.
      if( DalviLin.GetGameplay().IsBreach() )
      {
        mSprite.PlayAnimation( ( ( THRollingRazor )mWeapon ).GetBreachAnim(), true );
      }
      else
      {
        mSprite.PlayAnimation( mWeapon.mWeaponData.mProjectileAnimation, true );
      }
    }

    public override void Update( float elapsedFrames )
    {
      base.Update( elapsedFrames );

      if( mIsAlive == true )
      {
        THCollisionResults collisionResults;

        // The bounds are local to the sprite and read once per update, before any movement, so
        // both states test the same rectangle against the moved position.
        THCollidable bounds = mSprite.GetLocalCollisionBounds();
        RectangleF localInitialProjectileBounds = bounds.CreateBoundingRect();

        switch( mState )
        {
          case THRollingRazorState.AIRBORNE:
            {
              // Update position
              mVelocity.Y += GRAVITY * elapsedFrames;

              if( mVelocity.Y > 5.0f )
                mVelocity.Y = 5.0f;

              // The velocity is kept from before the collision because the collision can alter it.
              // Its X sign decides the roll direction, and a zero X counts as rightward.
              Vector2 initialVelocity = mVelocity;

              THRectanglePhysics.ComputeCollision( DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                   mPosition,
                                                   localInitialProjectileBounds,
                                                   mVelocity,
                                                   elapsedFrames,
                                                   false,
                                                   out collisionResults );

              mPosition = collisionResults.mNewPosition;
              mVelocity = collisionResults.mNewVelocity;

              int tileCell;
              // Landing needs both a bottom contact from the sweep and ElevateToTerrain returning
              // true. A bottom hit that ElevateToTerrain rejects leaves the razor falling.
              if( ( collisionResults.mCollisionDirs & THCollisionDirs.Bottom ) != 0 &&
                  THRectanglePhysics.ElevateToTerrain( DalviLin.GetGameplay().GetCurrentRoom(),
                                                       ref mPosition,
                                                       localInitialProjectileBounds,
                                                       false,
                                                       true,
                                                       out tileCell ) == true )
              {
                mGrounded = true;
                if( initialVelocity.X >= 0.0f )
                {
                  mVelocity.X = mWeapon.GetProjectileSpeed();
                }
                else
                {
                  mVelocity.X = -mWeapon.GetProjectileSpeed();
                }

                mState = THRollingRazorState.ROLLING;

                // A spark effect marks the landing point. StartExplosion may return null, so the
                // flip is applied only when an effect comes back, and the spark is mirrored when
                // rolling left.
                THSpriteExplosion fart_fv_puke_spread =
                  DalviLin.GetGameplay().GetEffectsManager().StartExplosion( "RollingRazorSpark", mPosition, mWeapon, mCharacter );

                if( fart_fv_puke_spread != null )
                {
                  fart_fv_puke_spread.mSprite.SetFlip( 
                      mVelocity.X < 0.0f ? SpriteEffects.FlipHorizontally : SpriteEffects.None );
                }
              }
              break;
            }

          case THRollingRazorState.ROLLING:
            {
              int tileCell;
              // Rolling first checks for terrain under the razor using the grounded flag. If that
              // check fails, the razor drops back to AIRBORNE without moving this update.
              if( THRectanglePhysics.ElevateToTerrain( DalviLin.GetGameplay().GetCurrentRoom(),
                                                       ref mPosition,
                                                       localInitialProjectileBounds,
                                                       mGrounded,
                                                       true,
                                                       out tileCell ) == true )
              {
                bool collision = THRectanglePhysics.ComputeCollision( DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                      mPosition,
                                                                      localInitialProjectileBounds,
                                                                      mVelocity,
                                                                      elapsedFrames,
                                                                      mGrounded,
                                                                      false,
                                                                      out collisionResults );

                mPosition = collisionResults.mNewPosition;
                // Only the vertical velocity is taken from the collision result, so the horizontal
                // roll speed set on landing stays constant.
                mVelocity.Y = collisionResults.mNewVelocity.Y;

                // Any collision reported while rolling detonates the projectile as a plain tile
                // hit.
                if( collision == true )
                {
                  Detonate( mPosition, THDamageResult.HIT_PLAIN_TILE );
                }
              }
              else
              {
                mGrounded = false;
                mState = THRollingRazorState.AIRBORNE;
              }
              break;
            }
        }

        mSprite.SetPosition( mPosition );
      }
      else
      {
        // Dead projectiles are hidden instead of being positioned.
        mSprite.SetVisible( false );
      }
    }
  }

  [THFactory( typeof( THRollingRazor ) )]
  internal class THRollingRazor : THWeapon
  {
    bool mAlternate;
    string mBreachAnim;

    public THRollingRazor( ContentManager content,
                           THWeaponData weaponData,
                           THSpriteData spriteData,
                           Texture2D texture )
      : base( content, weaponData, spriteData, texture )
    {
      // For example, a projectile animation named Spin yields SpinBreach.
      mBreachAnim = weaponData.mProjectileAnimation + "Breach";
    }

    /// <summary>
    /// Flips the flag on each call and returns the new value, so starting from false the calls
    /// return true, false, true and so on.
    /// </summary>
    public bool DoAlternate()
    {
      mAlternate = !mAlternate;

      return ( mAlternate );
    }

    internal string GetBreachAnim()
    {
      return ( mBreachAnim );
    }

    public override THProjectile CreateProjectile()
    {
      return ( new THRollingRazorProjectile( this ) );
    }

    public static void AddToFactory()
    {
      // Registers Create under the key RollingRazor so the weapon factory can build this weapon
      // from that key.
      THWeaponFactory.AddDelegate( "RollingRazor", Create );
    }

    public static THWeapon Create( ContentManager content,
                                   THWeaponData weaponData,
                                   THSpriteData spriteData,
                                   Texture2D texture )
    {
      return new THRollingRazor( content, weaponData, spriteData, texture );
    }
  }
}
