/*
 * Implements a grapple line weapon that extends from the muzzle, latches onto a ledge tile or
 * ledge NPC, charges, and hands the latch point to the drone for a zip. Update drives a sub-state
 * machine. FIRE polls the equip action and grows the line toward a ledge found in front of the
 * drone, or along the aim angle, and retracts it on reaching MAX_LENGTH or hitting terrain. A
 * latch moves the line to CHARGE, where it is re-anchored on the drone and sent to BREAK if
 * stretched, crossed or obstructed, while releasing the action calls the drone's EnterZip. ZIP is
 * entered through EnterZip and left through Detach or RevertToBaseState. mCurrentLength is the
 * shared state: it places the laser and tip in UpdateLaser, sets their visibility, and keeps
 * RequiresUpdate true while any line remains.
 */
namespace WelveRex
{
  using System;
  using System.Linq;

  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Audio;
  using Microsoft.Xna.Framework.Content;
  using Microsoft.Xna.Framework.Graphics;

  [THFactory( typeof( THSilkLine ) )]
  internal class THSilkLine : THWeapon
  {
    #region Type Declarations

    /// <summary>
    /// FIRE covers extending, retracting and idle. BREAK is left only through RevertToBaseState,
    /// once the line is gone, which returns the state to FIRE.
    /// </summary>
    enum THSilkLineSubState
    {
        FIRE,
        ZIP,
        CHARGE,
        BREAK,
    }

    #endregion

    // constants
    const float PUSHBACK_MULTIPLIER = 0.25f;
    const float TIP_MIDPOINT = 8.0f;

    /// <summary>
    /// LENGTH_PER_FRAME times NUM_FRAMES gives MAX_LENGTH (7 × 12 = 84), so an unblocked line
    /// reaches full length in 12 elapsed frames and retracts in as many.
    /// </summary>
    const float LENGTH_PER_FRAME = 7.0f;
    const float NUM_FRAMES = 12.0f;

    internal const float NUM_CHARGE_FRAMES = 80.0f;

    /// <summary>
    /// These are the laser texture scroll rates at the start and end of a charge. CHARGE
    /// interpolates between them, and every reset sets the start rate back.
    /// </summary>
    const float LASER_START_SCROLL_RATE = 0.0f;
    const float LASER_END_SCROLL_RATE = 32.0f;

    /// <summary>
    /// Caps the line length and sets the width and vertical reach of the ledge search area. Plus
    /// half the drone's X extent, it is also the stretch allowed while charging.
    /// </summary>
    internal const float MAX_LENGTH = 84.0f;

    // member variables
    float mPitch;
    /// <summary>
    /// Line length from the muzzle to the tip. FIRE and BREAK clamp it between 0 and MAX_LENGTH,
    /// while CHARGE and ZIP set it to the live distance to the latch point.
    /// </summary>
    float mCurrentLength;
    Vector2 mEndPos;
    /// <summary>
    /// The point the line is attached to. It is written by the ledge search, recomputed on a latch,
    /// and moved every update to a corner of mLedgeNPC when one is set.
    /// </summary>
    Vector2 mLatchPosition;
    float mLatchAngle;
    /// <summary>
    /// Tile index of the latched ledge, or -1 when there is none.
    /// </summary>
    int mLatchTile;
    /// <summary>
    /// Frames spent charging. The count only advances when the save has turbo zip, and it is passed
    /// to the drone on each CHARGE update.
    /// </summary>
    float mChargeFrames;
    THSprite mTipSprite;
    THLaser mLaser;

    /// <summary>
    /// NPC that serves as the ledge, when the search returned one.
    /// </summary>
    THNPC mLedgeNPC;
    /// <summary>
    /// Whether the ledge search succeeded for the current shot. It is cleared by Fire, Detach, the
    /// resets, a break and a latch tile that has become passable.
    /// </summary>
    bool mLedgeFound;

    THSilkLineSubState mState;
    /// <summary>
    /// True while the line grows and false while it retracts.
    /// </summary>
    bool mExpanding;

    THSoundEffect mLatchSound;
    THSoundEffect mDetachSound;
    THSoundEffect mTurboReadySound;
    THSoundEffect mZipChargeSound;

    public static void AddToFactory()
    {
      THWeaponFactory.AddDelegate( "ArmEskiri", Create );
    }

    public static THWeapon Create( ContentManager content,
                                   THWeaponData weaponData,
                                   THSpriteData spriteData,
                                   Texture2D texture )
    {
      return new THSilkLine( content, weaponData, spriteData, texture );
    }

    public THSilkLine( ContentManager content,
                       THWeaponData weaponData,
                       THSpriteData spriteData,
                       Texture2D texture )
      : base( content, weaponData, spriteData, texture )
    {
      // The laser is only the visible line: its collision, damage and impact effects are disabled,
      // and it stays hidden until Update sees a positive length.
      Texture2D laserTex = content.Load<Texture2D>( "Art/Textures/Effects/" + GetLaserTexture() );

      mLaser = new THLaser( this,
                            content,
                            laserTex,
                            weaponData.mWidth,
                            spriteData,
                            texture,
                            GetImpactName() );

      mLaser.SetVisible( false );
      mLaser.ShowImpact( false ); // reduce effects clutter
      mLaser.EnableCollision( false );
      mLaser.ToggleDamage( false );
      mLaser.SetScrollRate( LASER_START_SCROLL_RATE );
      mLaser.SetRenderType( THRenderType.Alpha );

      mTipSprite = new THSprite( mSpriteData, mSpriteTexture );
      mTipSprite.PlayAnimation( "SilkLineOpen", true );
      mTipSprite.SetVisible( false );

      mLatchSound = DalviLin.mGame.mAudio.CreateSoundEffect( "SilkLineLatch", 1 );
      mDetachSound = DalviLin.mGame.mAudio.CreateSoundEffect( "SilkLineDetach", 1 );
      mTurboReadySound = DalviLin.mGame.mAudio.CreateSoundEffect( "ZipTurboReady", 1 );

      // The charge loop is the audio system's shared sound instance rather than one made here, so
      // this weapon only pauses, plays and stops it.
      mZipChargeSound = DalviLin.mGame.mAudio.mZipChargeSound;
      mZipChargeSound.Pause();
    }

    public override void Shutdown()
    {
      mLaser.Shutdown();
      base.Shutdown();
    }

    internal THSoundEffect GetDetachSound()
    {
      return ( mDetachSound );
    }

    /// <summary>
    /// Firing is started by Update polling the equip action, so this override only clears the ledge
    /// result of a previous shot and does not call the base Fire.
    /// </summary>
    public override void Fire( THCharacter character, string muzzleName, THAllegiance allegiance, float angle )
    {
      mLedgeFound = false;
    }

    public override bool RequiresUpdate()
    {
      // Stays true after unequipping while any line remains, so the line can finish retracting.
      return ( IsEquipped() == true ||
               mCurrentLength > 0.0f );
    }

    public override void Unequip()
    {
      // Resets the line before the base unequip so that no latch, length or charge sound survives
      // the switch.
      RevertToBaseState();
      base.Unequip();
    }

    /// <summary>
    /// Unlike RevertToBaseState, this keeps mCurrentLength, mIsFiring, the laser and the tip as
    /// they are. A visible line is then handled in FIRE and retracts while mIsFiring is true, since
    /// mExpanding is now false.
    /// </summary>
    internal void Detach()
    {
      mState = THSilkLineSubState.FIRE;
      mExpanding = false;

      mZipChargeSound.Stop();

      mLedgeFound = false;
      mLedgeNPC = null;
    }

    /// <summary>
    /// Full reset: with mCurrentLength at zero and mIsFiring false, RequiresUpdate returns false
    /// unless the weapon is equipped.
    /// </summary>
    internal void RevertToBaseState()
    {
      mState = THSilkLineSubState.FIRE;
      mExpanding = false;
      mCurrentLength = 0.0f;
      mIsFiring = false;

      mLedgeFound = false;
      mLedgeNPC = null;

      mLaser.SetScrollRate( LASER_START_SCROLL_RATE );
      mLaser.SetVisible( false );
      mTipSprite.SetVisible( false );

      mZipChargeSound.Stop();
    }

    public bool IsActive()
    {
      return ( mIsFiring );
    }

    public override bool CanUnequip()
    {
      // The weapon cannot be unequipped mid-shot or mid-zip.
      if( mIsFiring == true ||
          mState == THSilkLineSubState.ZIP )
      {
        return ( false );
      }

      return ( base.CanUnequip() );
    }

    internal override bool CanLetOtherItemsFire()
    {
      // Zipping lets other items fire even when the base rule would not.
      return( base.CanLetOtherItemsFire() || mState == THSilkLineSubState.ZIP );
    }

    private THCollidable GetTipBounds()
    {
      return ( mTipSprite.GetWorldHitBounds() );
    }

    /// <summary>
    /// Only the tip of a line in FIRE can pick up items, and any item it touches is given to the
    /// hero.
    /// </summary>
    public override void TryToAcquireConsumable( THConsumableItem consumable )
    {
      // Collide tip against items
      if( mIsFiring == true &&
          mState == THSilkLineSubState.FIRE )
      {
        // Despite the local names, both rectangles come from world bounds, so they are compared in
        // the same space.
        RectangleF localConsumableBounds = consumable.GetWorldCollisionBounds().CreateBoundingRect();
        RectangleF localTipBounds = GetTipBounds().CreateBoundingRect();

        if( localConsumableBounds.Intersects( localTipBounds ) == true )
        {
          consumable.OnAcquire( DalviLin.GetGameplay().GetHero() );
        }
      }
    }

    internal void EnterZip()
    {
      mState = THSilkLineSubState.ZIP;
    }

    internal Vector2 GetLatchPosition()
    {
      return mLatchPosition;
    }

    internal float GetLatchAngle()
    {
      return ( mLatchAngle );
    }

    internal int GetLatchTile()
    {
      return ( mLatchTile );
    }

    internal bool GetLedgeFound()
    {
      return mLedgeFound;
    }

    internal THNPC GetLedgeNPC()
    {
      return mLedgeNPC;
    }

    public override bool Update( float elapsedFrames,
                                 bool canFire,
                                 THCharacter character,
                                 Vector2 position,
                                 Vector2 smoothedPosition,
                                 Vector2 velocity,
                                 float angle,
                                 float smoothedAngle,
                                 SpriteEffects flip )
    {
      base.Update( elapsedFrames,
                   canFire,
                   character,
                   position,
                   smoothedPosition,
                   velocity,
                   angle,
                   smoothedAngle,
                   flip );

      // Update expects character to be a THDrone, because drone is used without a null check in
      // every sub-state.
      THDrone drone = character as THDrone;
      THInputActions equipAction = GetAction();

      switch( mState )
      {
        case THSilkLineSubState.FIRE:
          {
            // ask drone if we can fire
            if( mEquipped == true &&
                canFire == true &&
                mIsFiring == false )
            {
              // Input is polled only when the weapon is equipped, allowed to fire and not already
              // firing. mExpanding is set even if the action is not down, which matters only once
              // mIsFiring turns true.
              mIsFiring = drone.mInput.ActionDepressed( equipAction );

              mExpanding = true;
              if( mIsFiring == true )
              {
                if( DalviLin.GetGameplay().IsBreach() )
                {
                  mTipSprite.PlayAnimation( "SilkLineOpenBreach", true );
                }
                else
                {
                  mTipSprite.PlayAnimation( "SilkLineOpen", true );
                }

                mFireSoundEffect.Play( position );
              }
            }

            if( mIsFiring == true )
            {
              // Reaching MAX_LENGTH turns the line toward retracting and plays the close animation
              // once, since mExpanding is false afterwards.
              if( mExpanding == true &&
                  mCurrentLength >= MAX_LENGTH )
              {
                mExpanding = false;

                if( DalviLin.GetGameplay().IsBreach() )
                {
                  mTipSprite.PlayAnimation( "SilkLineCloseBreach", true );
                }
                else
                {
                  mTipSprite.PlayAnimation( "SilkLineClose", true );
                }
              }

              if( mExpanding == true )
              {
                mCurrentLength += elapsedFrames * LENGTH_PER_FRAME;
              }
              else
              {
                mCurrentLength -= elapsedFrames * LENGTH_PER_FRAME;
              }

              // Example with elapsedFrames at 1: at 80 the line grows to 87 and is clamped to 84.
              // The next update turns it round, and it then drops by 7 per update, to 77, 70 and
              // so on.
              mCurrentLength = MathHelper.Clamp( mCurrentLength, 0.0f, MAX_LENGTH );

              if( mCurrentLength > 0.0f)
              {
                THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();

                Vector2 heroPos = drone.GetPosition();
                // The ledge search starts at the hero's X but at the muzzle's Y.
                Vector2 ledgeCheckPos = new Vector2( heroPos.X,
                                                     position.Y );

                THFacingDirs facing = drone.GetRequestedFacing();

                float distance = float.MaxValue;

                Vector2 vector;

                // The search runs only until a ledge is found, and the result is kept across the
                // later updates of the same shot.
                if( mLedgeFound == false )
                {
                  RectangleF abilityArea;
                  // The search area is MAX_LENGTH wide on the facing side and 76 tall, running
                  // from 84 above the hero down to 8 above it.
                  if( facing == THFacingDirs.Right )
                  {
                    abilityArea = new RectangleF( heroPos.X,
                                                  heroPos.Y - MAX_LENGTH,
                                                  MAX_LENGTH,
                                                  76.0f );
                  }
                  else
                  {
                    abilityArea = new RectangleF( heroPos.X - MAX_LENGTH,
                                                  heroPos.Y - MAX_LENGTH,
                                                  MAX_LENGTH,
                                                  76.0f );
                  }

                  mLedgeFound = currentRoom.GetNearestLedge( ledgeCheckPos,
                                                             facing,
                                                             abilityArea,
                                                             out mLatchPosition,
                                                             out mLatchTile,
                                                             out mLedgeNPC,
                                                             1,
                                                             true,
                                                             MAX_LENGTH );
                }

                if( mLedgeFound == true)
                {
                  // With a ledge, the line aims from the muzzle at the latch point instead of
                  // along the given angle. A zero distance falls back to the given angle to avoid
                  // dividing by zero.
                  vector = mLatchPosition - position;

                  distance = vector.Length();
                  if( distance > 0.0f )
                  {
                    vector = vector / distance;
                  }
                  else
                  {
                    vector = THUtil.GetVectorFromAngle( angle );
                  }

                  angle = THUtil.GetAngleFromVector( vector );
                }
                else
                {
                  vector = THUtil.GetVectorFromAngle( angle );
                }

                // mEndPos is the tip at full ray length for this update, and it is used below as
                // the place where the latch sound plays.
                THRay ray = new THRay( position, vector, mCurrentLength );
                mEndPos = ray.mEndPoint;

                THTileMapGroup mapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

                // The tip bounds are read before UpdateLaser moves the tip, so the skewered tiles
                // are those under the tip's position from the last update.
                THCollidable tipBounds = GetTipBounds();

                SkewerTilesInBounds( tipBounds );

                bool intersection = false;
                bool endFiring = false;

                if( mLedgeFound == true )
                {
                  // Toward a ledge, the line stops exactly at the latch distance and sets
                  // endFiring; nothing else in this method sets it.
                  if( mCurrentLength >= distance )
                  {
                    mCurrentLength = distance;
                    endFiring = true;
                  }
                }
                else
                {
                  THCollisionResults collisionResults = new THCollisionResults();
                  // Without a ledge there is no latch tile. Terrain is only tested while
                  // extending, so a retracting line is not checked against terrain.
                  mLatchTile = -1;

                  if( mExpanding == true )
                  {
                    // A muzzle already inside terrain collapses the line to zero length, which
                    // ends the shot at the bottom of Update.
                    if( THPhysics.ComputePointCollision( position,
                                                         mapGroup,
                                                         true,
                                                         true, 
                                                         GetDamageTypeMask(), 
                                                         out collisionResults ) == true )
                    {
                      intersection = true;
                      mCurrentLength = 0.0f;
                    }
                    else
                    {
                      // The deepest intersection starts at the full ray length, so only hits
                      // nearer than the tip shorten the line to the hit distance.
                      collisionResults.SetDeepestIntersectionPoint( ray.mLength );

                      if( THRectanglePhysics.ComputeDeepestRayIntersection( ref ray,
                                                                            mapGroup,
                                                                            false,
                                                                            true,
                                                                            true, 
                                                                            GetDamageTypeMask(),
                                                                            ref collisionResults,
                                                                            false,
                                                                            true ) == true )
                      {
                        intersection = true;
                        mCurrentLength = collisionResults.mIntersectionPoint;
                      }
                    }
                  }
                }

                mTipSprite.SetAngle( angle );

                UpdateLaser( elapsedFrames, position, angle, character );

                // A latch tile that has become passable cancels the latch and clears mLedgeFound,
                // so the search runs again on the next update.
                if( mLatchTile != -1 &&
                    mapGroup.GetPassable( mLatchTile ) == true )
                {
                  mLatchTile = -1;
                  mLedgeFound = false;
                  endFiring = false;
                }

                if( endFiring == true )
                {
                  // Latch
                  mLatchPosition = position + ( vector * mCurrentLength );

                  // A latch needs a tile or a ledge NPC; without either, the state stays FIRE.
                  if( mLatchTile != -1 ||
                      mLedgeNPC != null )
                  {
                    // Enter charging states
                    mLatchSound.Play( mEndPos );

                    mLatchAngle = angle;

                    mChargeFrames = 0.0f;

                    mState = THSilkLineSubState.CHARGE;

                    mLaser.SetScrollRate( LASER_START_SCROLL_RATE );
                    drone.SetZipChargeFrames( 0.0f );

                    // The charge loop only plays when the save has turbo zip, matching CHARGE,
                    // where the charge frames only grow with turbo zip.
                    if( DalviLin.mGame.GetCurrentSave().GetHasTurboZip() == true )
                    {
                      mZipChargeSound.Play( position );
                      mZipChargeSound.Resume();
                    }

                    // Re-entering Update runs the CHARGE branch in the same frame, so the line is
                    // re-anchored on the drone at once. The inner call also runs the visibility
                    // and ledge NPC code, which run again when the outer call resumes.
                    Update( elapsedFrames,
                            canFire,
                            character,
                            position,
                            smoothedPosition,
                            velocity,
                            angle,
                            smoothedAngle,
                            flip );
                  }
                }
                else if( intersection == true )
                {
                  if( DalviLin.GetGameplay().IsBreach() )
                  {
                    mTipSprite.PlayAnimation( "SilkLineCloseBreach", true );
                  }
                  else
                  {
                    mTipSprite.PlayAnimation( "SilkLineClose", true );
                  }

                  mExpanding = false;
                }
                else
                {
                  // Pitch falls as the line grows: it is 1.0 at zero length, 0.75 at 42 and 0.5 at
                  // 84.
                  float pitchLerp = mCurrentLength / MAX_LENGTH;
                  mPitch = MathHelper.Lerp( 1.0f, 0.5f, pitchLerp );
                  mFireSoundEffect.SetPitch( mPitch );
                }
              }
              else
              {
                // A line that has retracted to zero ends the shot, so the next press can fire
                // again.
                mIsFiring = false;
              }
              break;
            }
            else
            {
              // When not firing, Update returns early and skips the visibility and ledge NPC code
              // below.
              mLedgeFound = false;
              mLedgeNPC = null;
              return ( false );
            }
          }

        case THSilkLineSubState.CHARGE:
          {
            Vector2 heroPos = drone.GetPosition();
            THCollidable heroBounds = drone.GetWorldCollisionBounds();

            // While charging, the line runs from the centre of the drone's collision bounds rather
            // than from the muzzle.
            position = heroBounds.mCenter;

            Vector2 distVector = mLatchPosition - position;
            mCurrentLength = distVector.Length();

            // The previous count lets the turbo ready sound play only on the update that crosses
            // the threshold.
            float prevFrames = mChargeFrames;

            if( DalviLin.mGame.GetCurrentSave().GetHasTurboZip() == true )
            {
              mChargeFrames += elapsedFrames;
            }

            bool breakCharge = false;

            if( mCurrentLength > 0.0f )
            {
              distVector /= mCurrentLength;

              // Allows some stretch beyond MAX_LENGTH; with an X extent of 16, the limit is 84 + 8
              // = 92.
              float maxCheckLength = MAX_LENGTH + ( heroBounds.mExtents.X * 0.5f );
              if( mCurrentLength > maxCheckLength )
              {
                breakCharge = true;
                mCurrentLength = maxCheckLength;
              }
              else if( heroPos.Y < mLatchPosition.Y )
              {
                // In screen coordinates Y grows downward, so this breaks the charge once the
                // drone's position rises above the latch point.
                breakCharge = true;
              }
              else
              {
                THTileMapGroup mapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

                THCollisionResults collisionResults = new THCollisionResults();

                // Check for a terrain intersection
                if( THPhysics.ComputePointCollision( position,
                                                     mapGroup,
                                                     true,
                                                     true, 
                                                     GetDamageTypeMask(), 
                                                     out collisionResults ) == true )
                {
                  // A drone centre inside terrain breaks the charge and collapses the line.
                  breakCharge = true;
                  mCurrentLength = 0.0f;
                }
                else
                {
                  THRay ray = new THRay( position, distVector, mCurrentLength );
                  collisionResults.SetDeepestIntersectionPoint( mCurrentLength );

                  if( THRectanglePhysics.ComputeDeepestRayIntersection( ref ray,
                                                                        mapGroup,
                                                                        false,
                                                                        true,
                                                                        true,
                                                                        GetDamageTypeMask(),
                                                                        ref collisionResults,
                                                                        false, 
                                                                        true ) == true &&
                      THUtil.IsEqualVector2( collisionResults.mCollisionPos, mLatchPosition, 1.0f ) == false )
                  {
                    // A ray hit counts only when it is more than one unit from the latch point,
                    // since the ray ends on the latched surface itself.
                    breakCharge = true;
                    mCurrentLength = collisionResults.mIntersectionPoint;
                  }
                }
              }
            }

            if( breakCharge == true )
            {
              // Breaking resets the charge and hands the line to BREAK, which withers it from its
              // current length.
              mChargeFrames = 0.0f;

              mDetachSound.Play( mLatchPosition );

              mZipChargeSound.Stop();

              mLaser.SetScrollRate( LASER_START_SCROLL_RATE );

              mExpanding = false;
              mLedgeFound = false;
              mLedgeNPC = null;
              mState = THSilkLineSubState.BREAK;
            }
            else
            {
              float turboBegin = drone.GetTurboDamageBegin();
              // Plays once, as mChargeFrames passes the drone's turbo damage start.
              if( mChargeFrames >= turboBegin && prevFrames < turboBegin )
              {
                mTurboReadySound.Play();
              }

              mZipChargeSound.SetPosition( position );

              // The laser scrolls faster as the charge builds. Halfway to the drone's strobe start
              // the rate is 16, and from the strobe start onward it stays at 32.
              float strobeLerp = mChargeFrames / drone.GetStrobeBegin();
              strobeLerp = Math.Min( strobeLerp, 1.0f );

              float scrollRate = MathHelper.Lerp( LASER_START_SCROLL_RATE,
                                                  LASER_END_SCROLL_RATE,
                                                  strobeLerp );

              mLaser.SetScrollRate( scrollRate );
            }

            // The drone receives the count on every CHARGE update, including the reset to zero on
            // a break.
            drone.SetZipChargeFrames( mChargeFrames );

            float newAngle = THUtil.GetAngleFromVector( distVector );
            mTipSprite.SetAngle( newAngle );

            UpdateLaser( elapsedFrames, position, newAngle, character );

            // Releasing the action starts the zip through the drone; this branch does not change
            // mState.
            if( drone.mInput.ActionUp( mAction ) == true )
            {
              mChargeFrames = 0.0f;

              mZipChargeSound.Stop();

              drone.EnterZip();
            }
            break;
          }

        case THSilkLineSubState.BREAK:
          {
            // Break off and wither
            mCurrentLength -= elapsedFrames * LENGTH_PER_FRAME;
            mCurrentLength = MathHelper.Clamp( mCurrentLength, 0.0f, MAX_LENGTH );

            position = drone.GetWorldCollisionBounds().mCenter;

            Vector2 distVector = mLatchPosition - position;
            // The line stays pointed from the drone's centre at the old latch point while it
            // shrinks, and RevertToBaseState runs once it reaches zero.
            distVector.Normalize();

            float newAngle = THUtil.GetAngleFromVector( distVector );
            mTipSprite.SetAngle( newAngle );

            UpdateLaser( elapsedFrames, position, newAngle, character );

            if( mCurrentLength <= 0.0f )
            {
              RevertToBaseState();
            }
            break;
          }

        case THSilkLineSubState.ZIP:
          {
            position = drone.GetWorldCollisionBounds().mCenter;

            Vector2 distVector = mLatchPosition - position;
            // During a zip the length is the live distance from the drone's centre to the latch
            // point, so the line shortens as the drone travels.
            mCurrentLength = distVector.Length();

            distVector.Normalize();

            float newAngle = THUtil.GetAngleFromVector( distVector );
            mTipSprite.SetAngle( newAngle );

            UpdateLaser( elapsedFrames, position, newAngle, character );

            break;
          }
      }

      // A zero length hides the line and ends the shot, whatever the sub-state.
      if( mCurrentLength > 0.0f )
      {
        mTipSprite.SetVisible( true );
        mLaser.SetVisible( true );
      }
      else
      {
        mTipSprite.SetVisible( false );
        mLaser.SetVisible( false );

        mIsFiring = false;
      }

      // For a ledge NPC, the latch point follows the NPC's bounding rectangle on every update. It
      // takes the top-left corner when the character is at or left of the centre, and the
      // top-right corner otherwise.
      if( mLedgeNPC != null )
      {
        RectangleF ledgeBounds = mLedgeNPC.GetWorldCollisionBounds().CreateBoundingRect();

        if( character.GetPosition().X <= ledgeBounds.Center.X )
        {
          mLatchPosition = ledgeBounds.GetTopLeft();
        }
        else
        {
          mLatchPosition = ledgeBounds.GetTopRight();
        }
      }

      return ( mIsFiring );
    }

    /// <summary>
    /// The laser runs backward, from the tip to the muzzle. Its length is floored at 0.01 so that a
    /// zero-length line still gives a nonzero span.
    /// </summary>
    internal void UpdateLaser( float elapsedFrames, Vector2 muzzlePos, float muzzleAngle, THCharacter character )
    {
      Matrix rot = Matrix.CreateRotationZ( muzzleAngle );

      float distance = mCurrentLength;
      if( distance <= 0.0f )
      {
        distance = 0.01f;
      }

      Vector2 vector = THUtil.GetVectorFromAngle( muzzleAngle );

      mLaser.SetStartPos( muzzlePos + ( vector * distance ) );
      mLaser.SetEndPos( muzzlePos );

      mLaser.Update( elapsedFrames, character );
      mTipSprite.Update( elapsedFrames );

      // The tip sits one unit short of the end of the line.
      Vector2 tipPos = muzzlePos + ( vector * ( distance - 1.0f ) );

      // In breach mode, while facing left, frames of odd height are shifted down by 2 units.
      if( DalviLin.GetGameplay().IsBreach() &&
          vector.X < 0.0f &&
          mTipSprite.GetCurrentFrame().mHeight % 2.0f != 0.0f )
      {
        tipPos.Y += 2.0f;
      }

      mTipSprite.SetPosition( tipPos );
    }

    public override void DrawBG( SpriteBatch spriteBatch, THCamera camera )
    {
      mLaser.Draw( spriteBatch, DalviLin.mGame.GraphicsDevice, camera );

      // The laser draws itself first. The sprite effect is then set to its default technique and a
      // batch is opened just for the tip, so the tip is drawn over the line.
      DalviLin.mGame.GetSpriteEffect().CurrentTechnique = DalviLin.mGame.GetSpriteEffect().Techniques[ "DefaultTechnique" ];

      spriteBatch.Begin( SpriteSortMode.Deferred,
                         BlendState.NonPremultiplied,
                         SamplerState.PointClamp,
                         DepthStencilState.None,
                         RasterizerState.CullNone,
                         DalviLin.mGame.GetSpriteEffect() );

      mTipSprite.Draw( spriteBatch );

      spriteBatch.End();
    }

    public override void DrawFG( SpriteBatch spriteBatch, THCamera camera )
    {
    }
  }
}
