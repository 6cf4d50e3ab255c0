/*
 * Runs a vent that periodically launches an attached NightRay with a burst of steam. The
 * constructor creates the NightRay at attachment point 1, adds it to the current room and
 * allocates three steam particle spawners muted at emission 0. In IDLE a cooldown counts down only
 * while the ray is on the ground. When it expires, the vent strokes the ray, plays its steam sound
 * and switches to FIRE, where the spawners sit at attachment points 0 to 2 and emit straight up
 * for the firing duration before muting again. Die and room deactivation hand the spawners back to
 * the particle manager.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THNightRayTube))]
	class THNightRayTube : THNPC
	{
		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("NightRayTube", new THNPCCreationDelegate(Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THNightRayTube(content, npcData, position);
		}

		private enum NightRayTubeState
		{
			IDLE,
			FIRE
		};
		private NightRayTubeState mState;

		private List<THParticleSpawner> mSpawners;
		private THWeapon mWeapon;
		private THSoundEffect mSteamSound;

		private THNightRay mNightRay;

		private const float FIRING_RANGE = 192;
		/// <summary>
		/// Starts at the full cooldown, so the first launch waits 120 frames of grounded time
		/// rather than firing at once.
		/// </summary>
		private float mCounter = COOLDOWN;
		private const float FIRING_DURATION = 30;
		private const float COOLDOWN = 120;

		private const int NUM_SPAWNERS = 3;

		public THNightRayTube(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position)
		{
			mSprite.PlayAnimation("NightRayTubeIdle", true);
			mSprite.SetPosition(position);

			mSpawners = new List<THParticleSpawner>();
			THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
			for(int i = 0; i < NUM_SPAWNERS; i++)
			{
				THParticleSpawner spawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("Steam"), DalviLin.mGame.GetSpriteEffect());
				mSpawners.Add(spawner);
				spawner.SetEmissionScale(0);
			}

			mSteamSound = GetAdditionalSound("Steam");
			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("Steam");

			//make da air
			Vector2 position1 = mSprite.GetAttachmentPoint(1);
			mNightRay = (THNightRay)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "NightRay",
				position1, false, false);
			DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mNightRay);
		}

		public override void Die()
		{
			if(mSpawners != null)
			{
				THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
				for(int i = 0; i < mSpawners.Count; i++)
				{
					particleManager.RemoveSpawner(mSpawners[i]);
				}
			}
			base.Die();
		}

		public override void OnRoomDeactivate()
		{
			base.OnRoomDeactivate();

			if(mSpawners != null)
			{
				THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
				for(int i = 0; i < mSpawners.Count; i++)
				{
					particleManager.RemoveSpawner(mSpawners[i]);
				}
			}
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			// A nonzero damage stun freezes both the countdown and the steam burst until it
			// clears.
			if (mIsAlive && !mPaused && mDamageStunFrames == 0)
			{
				switch(mState)
				{
					case NightRayTubeState.IDLE:
					{
						//if the nicar isn't airborne
						if(!mNightRay.IsAirborne())
						{
							//countdown towards spurt
							mCounter -= elapsedFrames;
							// The test is strict: at one frame per update the counter reaches
							// exactly 0 after 120 updates and fires on the 121st.
							if (mCounter < 0)
							{
								//go go eruptification
								mCounter = FIRING_DURATION;
								mState = NightRayTubeState.FIRE;

								mNightRay.Stroke();

								mSteamSound.Play();
							}
						}
						break;
					}
					case NightRayTubeState.FIRE:
					{
						//position the spawners;
						//shoot spurt
						for (int i = 0; i < NUM_SPAWNERS; i++)
						{
							Vector2 position = mSprite.GetAttachmentPoint(i);
							mSpawners[i].SetPosition(position);
							mSpawners[i].SetEmissionScale(1.0f);
							// -UnitY points up in screen coordinates, the same direction the ray
							// is launched.
							float angle = THUtil.GetAngleFromVector(-Vector2.UnitY);
							mSpawners[i].SetRotation(angle);
						}

						mCounter -= elapsedFrames;
						// The spawners are placed again on every update during FIRE, so they
						// follow the sprite's attachment points, and they are muted only when the
						// burst ends.
						if (mCounter <= 0)
						{
							mState = NightRayTubeState.IDLE;
							mCounter = COOLDOWN;
							if (mSpawners != null)
							{
								for(int i = 0; i < mSpawners.Count; i ++)
								{
									mSpawners[i].SetEmissionScale(0);
								}
							}
						}
						break;
					}
				}
			}

			base.UpdateInternal(elapsedFrames);
		}
	}
}
