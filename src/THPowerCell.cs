/*
 * Implements a carriable power cell NPC that rides on a carrier, falls when released and explodes
 * when killed. After a carrier calls Attach, each update snaps the cell to the carrier sprite's
 * "PowerCell" attachment point. Release switches it to FALL, where gravity and tile collision run
 * until it lands and becomes IDLE, held on terrain. A VOLATILE hack makes a falling cell detonate
 * on landing or on touching another living NPC or a hero. Stored power drives the pulse color and
 * the health-drop hack, and the hero can spend the cell to fill an empty power matrix slot.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	enum THPowerCellState
	{
		ATTACHED,
		IDLE,
		FALL
	};

	[THFactory(typeof(THPowerCell))]
	class THPowerCell : THNPC
	{
		private THWeapon mDeathWeapon;
		/// <summary>
		/// Starts at ATTACHED, the enum's zero value; the ATTACHED update reads mCarrier, which
		/// Attach assigns.
		/// </summary>
		private THPowerCellState mState;
		internal const float MAX_POWER_POINTS = 250;
		/// <summary>
		/// Starts at MAX_POWER_POINTS. AddPower has no upper bound, and the DROPHEALTH hack sets it
		/// to zero.
		/// </summary>
		private float mPowerPoints;
		private THNPC mCarrier;


		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate(typeof(THPowerCell).Name, Create);
		}
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THPowerCell(content, npcData, position, mapObject);
		}
		public THPowerCell(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject = null)
			: base(content, npcData, position, mapObject)
		{
			mSprite.PlayAnimation("Idle", true);
			mPosition = position;
			mSprite.SetPosition(position);
			mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("PowerCellBomb");
			mPowerPoints = THPowerCell.MAX_POWER_POINTS;
		}

        internal override THButtonPromptDetectionType GetButtonPromptDetectionType()
        {
            // No prompt while the cell is carried or while the save holds no power matrices,
            // because OnButtonPrompt can only spend the cell into a matrix slot.
            if (DalviLin.mGame.GetCurrentSave().GetNumPowerMatrices() == 0 || mState == THPowerCellState.ATTACHED)
                return THButtonPromptDetectionType.NONE;
            return THButtonPromptDetectionType.BOUNDS_IN_FRONT_OF_HERO;
        }
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("PowerCellBomb");
        }

		internal void AddPower(float points) { mPowerPoints += points; }
		internal void Attach(THNPC carrier)
		{
			mState = THPowerCellState.ATTACHED;
			mCarrier = carrier;
			// Carried cells count as FOE; Release later changes that to ALL unless VOLATILE has
			// already set it to NONE.
			mAllegiance = THAllegiance.FOE;
			mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;
		}
		internal void Release()
		{
			if (mState == THPowerCellState.ATTACHED)
			{
				mState = THPowerCellState.FALL;
				if (!HasStatusHack(THHackEffectType.VOLATILE))
					mAllegiance = THAllegiance.ALL;
				GetAdditionalSound("Fall").Play(mPosition);
			}
		}
		public override void Die(bool enableItemDrop)
		{
			base.Die(enableItemDrop);
			THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("PowerCellExplosion", mPosition, mDeathWeapon, this);
			// The explosion is only marked as damaging when StartExplosion returns one. The
			// distortion effect only starts when graphics detail is above zero.
			if (explosion != null)
				explosion.SetCausesDamage(true);
			if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
			    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("PowerDistortion", mPosition, null, null);
		}
		internal override void ApplyHack(THHackEffect hack)
		{
			base.ApplyHack(hack);
			switch (hack.mData.mType)
			{
				case THHackEffectType.DROPHEALTH:
					// Drops happen only if power remains, and power is then zeroed, so a second
					// DROPHEALTH hack yields nothing.
					if (mPowerPoints > 0)
						DalviLin.mGame.GetItemFactory().CreateDrops(250, GetWorldHurtBounds().CreateBoundingRect(), "HealthDrop");
					mPowerPoints = 0;
					break;
				case THHackEffectType.VOLATILE:
					mAllegiance = THAllegiance.NONE;
					// With one hit point, any damage kills the cell, and Die then starts the
					// damaging explosion.
					mHitPoints = 1;
					break;
			}		
		}
		internal override Vector4 ComputePulseColor()
		{
			float pulseRate = GetPulseRate();
			Vector4 color = mNPCData.mPulseColor;
			// Blends from dark red toward the NPC's pulse color by the fraction of power left. At
			// 125 of 250 points the result is halfway between them, and power above 250
			// extrapolates past the pulse color.
			Vector4 powerColor = Vector4.Lerp(new Vector4(128, 0, 0, 255), color, mPowerPoints/THPowerCell.MAX_POWER_POINTS);
			if (HasStatusHack(THHackEffectType.VOLATILE))
			{
				pulseRate *= 6;
				powerColor = new Vector4(255, 0, 192, 255);
			}
			float pulseValue = DalviLin.mGame.mAudio.GetPulseValue(1.0f/pulseRate, 1, ((float)mNPCIndex)+0.5f);
			powerColor = powerColor * pulseValue * THConstants.INV_UBYTE_MAX;
			return powerColor;
		}
		internal override void GetButtonPromptInfo(out String text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
		{
			text = "PROMPT_TAKE";
			action = THInputActions.Item1;
			positioningType = THButtonPromptPositioningType.BELOW_OBJECT;
			offset = Vector2.Zero;
		}
		internal override bool OnButtonPrompt(THInputActions action)
		{
			if (action == THInputActions.Item1)
			{
				THSaveData save = DalviLin.mGame.GetCurrentSave();
				int numNodes = save.GetNumPowerMatrices();
				bool consumedMatrix = false;
				if (numNodes > 0)
				{
					// Takes the first empty slot whose item is acquired; slot index 0 checks
					// "PowerMatrix1". Filling it records a persistent cell as dead in the save and
					// then removes the cell.
					for (int i = 0; i < save.mPowerMatrixContents.Length; ++i)
					{
						if (save.mPowerMatrixContents[i] == THPowerMatrixContents.NONE)
						{
							String itemName = "PowerMatrix" + (i + 1);
							if (save.IsItemAcquired(itemName))
							{
								save.mPowerMatrixContents[i] = THPowerMatrixContents.HEALTH;
								DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
								consumedMatrix = true;
								if (mNPCData.mPersistent && mNPCSaveData != null)
								{
									mNPCSaveData.mIsAlive = false;
									DalviLin.mGame.GetCurrentSave().UpdateNPCSaveData(mNPCSaveData);
								}
								SetDead();
								DalviLin.GetGameplay().GetHUD().UpdateSelectedItems();
								return true;
							}
						}
					}
				}
				// Reached when the save has no matrices or no empty slot has an acquired matrix
				// item.
				if (!consumedMatrix)
					DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
			}
			return false;
		}
		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused)
			{
				RectangleF bounds = GetLocalCollisionBounds().CreateBoundingRect();
				switch (mState)
				{
					case THPowerCellState.ATTACHED:
						Vector2 attachmentPoint = mCarrier.GetSprite().GetAttachmentPoint("PowerCell");
						SetPosition(attachmentPoint);
						GetSprite().SetPosition(attachmentPoint);
						break;
					case THPowerCellState.IDLE:
						int floorID;
						// An idle cell that finds no terrain under its bounds goes back to
						// falling.
						if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition, bounds, true, true, out floorID))
							mState = THPowerCellState.FALL;
						break;
					case THPowerCellState.FALL:
						// Gravity is 0.75 per frame, capped at 5. From rest at one frame per
						// update, the speed reaches 5 on the seventh update.
						mVelocity.Y += 0.75f * elapsedFrames;
						if (mVelocity.Y > 5)
							mVelocity.Y = 5;
						Vector2 updatedPos = mPosition + mVelocity * elapsedFrames;
						mSprite.SetPosition(updatedPos);
						THCollisionResults results;
						THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, bounds, mVelocity, elapsedFrames, false, false, out results);
						mPosition = results.mNewPosition;
						mVelocity = results.mNewVelocity;
						mSprite.SetPosition(mPosition);
						bool volatileCell = HasStatusHack(THHackEffectType.VOLATILE);
						// Landing ends a volatile cell at once. A normal cell becomes IDLE and is
						// held on terrain from the next update.
						if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
						{
							if (volatileCell)
							{
								Die();
								break;
							}
							else
								mState = THPowerCellState.IDLE;
						}
						if (volatileCell)
						{
							THCollidable worldCollideable = GetWorldCollisionBounds();
							bool detonated = false;
							List<DalviLinObject> NPCs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
							for (int i = 0; i < NPCs.Count; ++i)
							{
								THNPC npc = NPCs[i] as THNPC;
								// Skips the cell itself, its carrier, and NPCs that are dying or
								// dead. Touching any other NPC's collision bounds sets the cell
								// off.
								if (npc != null && npc != this && !npc.IsDyingOrDead() && npc != mCarrier)
								{
									if (npc.GetWorldCollisionBounds().Intersects(worldCollideable))
									{
										Die();
										detonated = true;
										break;
									}
								}
							}
							// Die runs at most once per frame even if both an NPC and a hero touch
							// the cell.
							foreach(THHero hero in DalviLin.GetGameplay().GetCurrentRoom().GetHeroes())
							{
								if(!detonated && hero.GetWorldHurtBounds().Intersects(worldCollideable))
								{
									Die();
									break;
								}
							}
							
						}
						break;
				}
			}
			base.UpdateInternal(elapsedFrames);
		}
	}
}
