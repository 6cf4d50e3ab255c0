/*
 * Moves one cutscene character toward a destination each frame and reports when it is done through
 * the Update return value. A hero is walked horizontally by feeding simulated Left/Right input
 * through an input override, which the constructor installs and which is removed on arrival or in
 * OnEventEnd. Any other character is placed directly along a straight line.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
	class THCutsceneCharMovementEvent : THCutsceneEvent
	{
		private THCutsceneCharMovementEventData mMovementData;
		private THInput mInputOverride;
		private THHero mHero;

		public THCutsceneCharMovementEvent( THCutsceneCharMovementEventData eventData, THCutsceneData cutsceneData, THCharacter character, bool isEditorEvent = false )
			: base(eventData, cutsceneData, character, isEditorEvent)
		{
			mMovementData = eventData;
			if( mCharacter is THHero ){
				mHero = (THHero)mCharacter;
				// The hero gets its own input object, so actions set here replace player input.
				// Input pausing is lifted while the event runs, and the cutscene's own pause
				// setting is put back on arrival and in OnEventEnd.
				mInputOverride = new THInput( DalviLin.mGame.GetSettingsData() );
				mHero.SetInputOverride( mInputOverride );
				if( mCutsceneData.mPauseHeroInput ){
					mHero.SetInputPaused( false );
				}
			}
		}

		internal override void OnEventEnd()
		{
			if( mHero != null ){
				mHero.SetInputOverride( null );
				mHero.SetInputPaused( mCutsceneData.mPauseHeroInput );
			}
		}

		public override bool Update( float elapsedFrames )
		{
			// With no character there is nothing to move. Returning mIsEditorEvent ends a game
			// event at once (false) but keeps an editor event running (true), and every exit below
			// follows the same rule.
			if( mCharacter == null ){
				return mIsEditorEvent;
			}
			Vector2 characterPos = mCharacter.GetPosition();
			if( mHero != null ){
				// The previous frame's actions become the last state before this frame's direction
				// is set.
				mInputOverride.CopyCurrentToLast();
				// Arrival is checked on X only, with a tolerance of speed + 0.5; e.g. speed 2
				// accepts anything within 2.5 of mDestX. The hero is snapped to mDestX, its
				// horizontal velocity is zeroed and input is handed back, but the event only
				// finishes once the hero's state is IDLE.
				if( THUtil.IsEqualFloat( characterPos.X, mMovementData.mDestX, mMovementData.mSpeed + 0.5f ) ){
					mHero.SetPosition( new Vector2( mMovementData.mDestX, characterPos.Y ) );
					Vector2 velocity = mHero.GetVelocity();
					velocity.X = 0.0f;
					mHero.SetVelocity( velocity );
					mHero.SetInputOverride( null );
					mHero.SetInputPaused( mCutsceneData.mPauseHeroInput );
					if( mHero.GetStateType() == THHeroStates.IDLE ){
						return mIsEditorEvent;
					}
				}
				else{
					// Throttle scales the hero's top walking speed down to the requested speed;
					// e.g. speed 1 with a max of 2 gives 0.5. The override is set again every
					// frame in case the arrival branch removed it on an earlier frame.
					float throttle = mMovementData.mSpeed / mHero.GetMaxAmbulationSpeed();
					mHero.SetInputOverride( mInputOverride );
					mHero.SetThrottleOverride( throttle );
					if( characterPos.X < mMovementData.mDestX ){
						mInputOverride.SetActionDown( THInputActions.Right );
					}
					else if( characterPos.X > mMovementData.mDestX ){
						mInputOverride.SetActionDown( THInputActions.Left );
					}
				}
			}
			else{
				// Other characters move straight toward (mDestX, mDestY) by mSpeed per call. They
				// are snapped onto the destination once closer than (speed + 0.5) * elapsedFrames;
				// e.g. at 10 units away, speed 2 and one frame, 10 >= 2.5, so the character steps
				// 2 units.
				Vector2 destination = new Vector2( mMovementData.mDestX, mMovementData.mDestY );
				Vector2 toDest = destination - characterPos;
				float toDestLength = toDest.Length();
				if( toDestLength < ( mMovementData.mSpeed + 0.5f ) * elapsedFrames ){
					mCharacter.SetPosition( destination );
					return mIsEditorEvent;
				}
				Vector2 toDestNorm = toDest / toDestLength;
				characterPos += toDestNorm * mMovementData.mSpeed;
				mCharacter.SetPosition( characterPos );
				// Facing follows the horizontal direction of travel, and purely vertical movement
				// faces right.
				if( toDestNorm.X < 0.0f ){
					mCharacter.SetFacing( THFacingDirs.Left );
				}
				else{
					mCharacter.SetFacing( THFacingDirs.Right );
				}
			}
			return true;
		}
	}
}
