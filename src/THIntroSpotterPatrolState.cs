/*
 * Moves a patrolling NPC between patrol, investigation and aggro sub-states as the AI component
 * reports suspicion crossing thresholds or the NPC is wounded. Each Enter method sets the emote
 * animation and the vision cone colour, scales vision range and field of view (1, 1.125 or 1.25),
 * and then records the sub-state. UpdateEmote branches on that recorded sub-state every call to
 * hide, pause or scrub the emote sprite, so the emote follows whichever Enter method ran last.
 */
namespace WelveRex
{
	internal class THIntroSpotterPatrolState : THAIPatrolState
	{
		/// <summary>
		/// Starts as PATROL, the enum's zero value, until an Enter method assigns it.
		/// </summary>
		private THIntroSpotterPatrolState.THSpotterPatrolSubState mSubState;

		internal THIntroSpotterPatrolState(THAIComponent aiComponent, THAINPC character) : base(aiComponent, character)
		{
		}

		internal override void OnEnter()
		{
			base.OnEnter();
		}

		private void EnterPatrol()
		{
			if (this.mAIComponent.ShowEmotes())
			{
				this.mNPC.GetAIEmote().SetPaused(false);
				this.mNPC.GetAIEmote().PlayAnimation("SuspicionClose", true);
			}
			if (this.mAIComponent.ShowVisionCone())
			{
				this.mNPC.GetVisionCone().SetColor(THAIComponent.BASE_VISION_CONE_COLOR);
			}
			this.mAIComponent.SetVisionRangeMultiplier(1f);
			this.mAIComponent.SetFOVMultiplier(1f);
			this.mSubState = THIntroSpotterPatrolState.THSpotterPatrolSubState.PATROL;
		}

		private void EnterInvestigation()
		{
			if (this.mAIComponent.ShowEmotes())
			{
				this.mNPC.GetAIEmote().SetVisible(true);
				this.mNPC.GetAIEmote().SetPaused(false);
			}
			// The sub-state is still the previous one here. Coming from patrol plays the confused
			// sound and opening animation, while coming down from aggro plays the
			// exclamation-to-suspicion transition instead.
			if (this.mSubState == THIntroSpotterPatrolState.THSpotterPatrolSubState.PATROL)
			{
				this.mNPC.PlayAdditionalSound("Confused", this.mNPC.GetPosition(), 1f);
				if (this.mAIComponent.ShowEmotes())
				{
					this.mNPC.GetAIEmote().PlayAnimation("SuspicionOpen", true);
				}
			}
			else if (this.mAIComponent.ShowEmotes())
			{
				this.mNPC.GetAIEmote().PlayAnimation("ExclamationToSuspicion", true);
			}
			if (this.mAIComponent.ShowVisionCone())
			{
				this.mNPC.GetVisionCone().SetColor(THAIComponent.SUSPICION_VISION_CONE_COLOR);
			}
			this.mAIComponent.SetVisionRangeMultiplier(1.125f);
			this.mAIComponent.SetFOVMultiplier(1.125f);
			this.mSubState = THIntroSpotterPatrolState.THSpotterPatrolSubState.INVESTIGATION;
		}

		private void EnterAggro()
		{
			if (this.mAIComponent.ShowEmotes())
			{
				this.mNPC.GetAIEmote().SetPaused(false);
				this.mNPC.GetAIEmote().PlayAnimation("SuspicionToExclamation", true);
			}
			this.mNPC.PlayAdditionalSound("Exclamation", this.mNPC.GetPosition(), 1f);
			if (this.mAIComponent.ShowVisionCone())
			{
				this.mNPC.GetVisionCone().SetColor(THAIComponent.AGGRO_VISION_CONE_COLOR);
			}
			this.mAIComponent.SetVisionRangeMultiplier(1.25f);
			this.mAIComponent.SetFOVMultiplier(1.25f);
			this.mSubState = THIntroSpotterPatrolState.THSpotterPatrolSubState.AGGRO;
		}

		internal override void OnSuspicionExceededInvestigateThreshold()
		{
			// The guard stops the sound and animation from restarting when the NPC is already
			// investigating.
			if (this.mSubState != THIntroSpotterPatrolState.THSpotterPatrolSubState.INVESTIGATION)
			{
				this.EnterInvestigation();
			}
		}

		internal override void OnSuspicionExceededAggroThreshold()
		{
			if (this.mSubState != THIntroSpotterPatrolState.THSpotterPatrolSubState.AGGRO)
			{
				this.EnterAggro();
			}
		}

		internal override void OnSuspicionDroppedBelowAggroThreshold()
		{
			// Falling out of aggro returns to investigation rather than patrol; only dropping
			// below zero restores patrol.
			if (this.mSubState != THIntroSpotterPatrolState.THSpotterPatrolSubState.INVESTIGATION)
			{
				this.EnterInvestigation();
			}
		}

		internal override void OnSuspicionDroppedBelowZeroThreshold()
		{
			if (this.mSubState != THIntroSpotterPatrolState.THSpotterPatrolSubState.PATROL)
			{
				this.EnterPatrol();
			}
		}

		internal override void OnTakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults, THDamageResult result)
		{
			// Only a WOUNDED result forces aggro. There is no sub-state guard here, so each wound
			// replays the exclamation sound and animation.
			if (result == THDamageResult.WOUNDED)
			{
				this.EnterAggro();
			}
		}

		internal override void UpdateEmote()
		{
			if (!this.mAIComponent.ShowEmotes())
			{
				return;
			}
			float suspicionLevel = this.mAIComponent.GetSuspicionLevel();
			THSprite emote = this.mNPC.GetAIEmote();
			switch (this.mSubState)
			{
			case THIntroSpotterPatrolState.THSpotterPatrolSubState.PATROL:
				// In patrol, the emote is hidden once its closing animation has finished.
				if (emote.GetVisible() && emote.IsFinished())
				{
					emote.SetVisible(false);
					return;
				}
				break;
			case THIntroSpotterPatrolState.THSpotterPatrolSubState.INVESTIGATION:
				// A paused suspicion emote works as a gauge, with its frame chosen from the
				// suspicion level instead of playback.
				if (emote.GetPaused())
				{
					float suspicionRange = 95f;
					// Maps suspicion 5..100 onto 0..1. For example, a level of 52.5 gives
					// (52.5-5)/95 = 0.5, and with 11 key frames that is frame 5. Levels below 5
					// clamp to frame 0 and levels above 100 clamp to the last frame.
					float gaugeFraction = suspicionLevel - 5f;
					gaugeFraction /= suspicionRange;
					gaugeFraction = Microsoft.Xna.Framework.MathHelper.Clamp(gaugeFraction, 0f, 1f);
					int frameIndex = (int)((float)(emote.GetKeyFrameCount() - 1) * gaugeFraction);
					emote.SetFrameIndex(frameIndex);
					return;
				}
				// Once the transition animation ends, the looping "Suspicion" animation is loaded
				// and paused, so later calls scrub its frames.
				if (emote.IsFinished())
				{
					emote.PlayAnimation("Suspicion", true);
					emote.SetPaused(true);
					return;
				}
				break;
			case THIntroSpotterPatrolState.THSpotterPatrolSubState.AGGRO:
				if (emote.GetPaused())
				{
					// In aggro, the paused exclamation emote is held on its final key frame.
					emote.SetFrameIndex(emote.GetKeyFrameCount() - 1);
					return;
				}
				if (emote.IsFinished())
				{
					emote.PlayAnimation("Exclamation", true);
					emote.SetPaused(true);
					return;
				}
				break;
			default:
				return;
			}
		}

		internal override void Update(float elapsedFrames)
		{
			base.Update(elapsedFrames);
		}

		private enum THSpotterPatrolSubState
		{
			PATROL,
			INVESTIGATION,
			AGGRO
		}
	}
}
