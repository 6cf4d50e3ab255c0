/*
 * Drone states share THDroneState, which caches the character as THDrone on Init. The hatch state
 * runs when the drone is deployed: its Init acts on how the drone appeared, and Update hands
 * control to idle once the emerge animation finishes, or at once after a load.
 */
using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
	class THDroneState : THHeroState
	{
		/// <summary>
		/// Null when Init receives a character that is not a THDrone.
		/// </summary>
		public THDrone mDrone;

		internal THDroneState(THHeroStates type)
			: base(type)
		{		
		}
		
		public override THCharacterState Init(THCharacter character)
		{
			base.Init(character);
			mDrone = character as THDrone;
			return this;
		}
	}
	
	class THDroneHatchState : THDroneState
	{
		THDroneHatchConditions mHatchConditions = THDroneHatchConditions.ON_GROUND;
		internal THDroneHatchState()
			: base(THHeroStates.HATCH)
		{	
		}
		
		/// <summary>
		/// The in-flight case returns a falling jump state straight away, so this state's Update
		/// never runs for it; the other two cases return this.
		/// </summary>
		public THCharacterState Init(THCharacter character, THDroneHatchConditions hatchConditions)
		{
			base.Init(character);
			mHatchConditions = hatchConditions;
			mDrone.GetSprite().SetPaused(false);
			mDrone.LockFacing(false);
			
			switch(mHatchConditions)
			{
			case THDroneHatchConditions.IN_FLIGHT:
				DalviLin.GetGameplay().GetEffectsManager().StartExplosion("DroneHatchInFlight", mDrone.GetPosition(), null, null, null, null, THAllegiance.FRIEND);
				mDrone.mEmergeSound.Play(mDrone.GetPosition(), 0.9f);
				mDrone.SetInputPaused(false);
				mDrone.SetIsAlive(true);
				PlayFirstUseCutscene();
				return (mDrone.SetState(THHeroStates.JUMP) as THHeroJumpState).Init(mDrone, THJumpSubState.FALL, THJumpSourceState.DEFAULT);
			case THDroneHatchConditions.ON_GROUND:
				mDrone.GetSprite().PlayAnimation("Emerge", true);
				mDrone.mEmergeSound.Play(mDrone.GetPosition(), 0.9f);
				mDrone.SetVelocity(new Vector2(0, 0));
				mDrone.GetCurrentSurfaceEffect().PlayLandingExplosion(mDrone);
				mDrone.GetCurrentFieldEffect().PlayLandingExplosion(mDrone);
				break;
			case THDroneHatchConditions.LOADED_FROM_SAVE:
				mDrone.PlayIdleAnim(true);
				mDrone.mFacing = THFacingDirs.Right;
				mDrone.GetSprite().SetFacing(THFacingDirs.Right);
				mDrone.GetSprite().Update(0);
				mDrone.SetVelocity(new Vector2(0, 0));
				break;
			}
			
			mDrone.GetSprite().Update(0);
			mDrone.SetIsAlive(true);
			
			return this;
		}
		
		/// <summary>
		/// Firing and being targeted are both blocked while hatching.
		/// </summary>
		public override bool CanFire(THWeapon weapon)
		{
			return false;
		}
		
		internal override bool IsTargetable()
		{
			return false;
		}

		/// <summary>
		/// Records the key point before checking the NPC, so the dialog gets one chance: it plays
		/// only if the NPC is present and its visual bounds lie fully inside the camera bounds.
		/// </summary>
		void PlayFirstUseCutscene()
		{
			if(!mDrone.GetSaveData().IsCompleted("KP_DRONEFIRSTUSE"))
			{
				mDrone.GetSaveData().AddKeyPoint("KP_DRONEFIRSTUSE");
				THNPC voiceNPC = DalviLin.GetGameplay().GetCurrentRoom().GetNPC("Damu");
				if(voiceNPC != null)
				{
					if(DalviLin.GetGameplay().GetCamera().GetPixelBounds().Contains((Rectangle)voiceNPC.GetVisualBounds()))
					{
						THCutsceneState state = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(
							"DLG_DroneFirstUse", DalviLin.GetGameplay().GetContent(), null);
						if(state != null)
						{
							DalviLin.mGame.AddUIState(state);
						}
					}
				}
			}
		}
		
		public override THCharacterState Update(float elapsedFrames)
		{						
			// A loaded drone goes to idle on the first update without waiting for an animation or
			// checking the first-use cutscene.
			if(mHatchConditions == THDroneHatchConditions.LOADED_FROM_SAVE)
			{
				mDrone.SetInputPaused(false);
				DalviLin.GetGameplay().GetCurrentRoom().OnHeroSpawned();
				return mDrone.SetState(THHeroStates.IDLE);
			}
			if(mCharacter.GetSprite().IsFinished())
			{
				mDrone.SetInputPaused(false);
				DalviLin.GetGameplay().GetCurrentRoom().OnHeroSpawned();
				mDrone.PlayIdleAnim(true);
				PlayFirstUseCutscene();
				return mDrone.SetState(THHeroStates.IDLE);
			}
			
			return this;
		}
	}
}
