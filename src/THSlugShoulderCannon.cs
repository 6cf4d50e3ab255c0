/*
 * Shoulder cannon part that sweeps a damaging laser after a visible targeting phase. Fire arms it
 * only when the targeting, attack and cooldown timers are all zero. UpdateInternal then counts
 * targeting down, sweeps the nozzle from 0 to 40 degrees during the attack, and swings it back
 * during the return. The boss sets the adrenaline factor on every update, which speeds every timer
 * except the attack.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THSlugShoulderCannon))]
	class THSlugShoulderCannon : THNPC
	{
		public THLaser mTargetingLaser;

		Texture2D mLaserTexture;

		THNPCLaser mWeapon;

		private const float START_ANGLE			= 0f;
		private const float END_ANGLE			= 40f;

		/// <summary>
		/// Applied after the sprite angle is set, so the lasers aim 160 degrees further round than
		/// the nozzle art.
		/// </summary>
		private const float MUZZLE_OFFSET_ANGLE = 160f;

		private const float TARGETING_DURATION	= 90f;
		private const float ATTACK_FRAMES		= 240;
		private const float COOLDOWN_FRAMES		= 180f;
		private const float RETURN_FRAMES		= 60f;

		private const float MAX_TARGETING_WIDTH = 3f;
		private const float TARGETING_SCROLL_RATE = 0.25f;

		/// <summary>
		/// Multiplier on the targeting, cooldown and return countdowns; the attack always runs for
		/// ATTACK_FRAMES.
		/// </summary>
		private float mAdrenalineFactor = 1f;

		private float mAttackTicks;
		private float mCoolDownTicks;
		private float mReturnTicks;
		private float mTargetingTicks;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("SlugShoulderCannon", new THNPCCreationDelegate(Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THSlugShoulderCannon(content, npcData, position);
		}

		public THSlugShoulderCannon(ContentManager content,
		THNPCData			npcData,
		Vector2				position)
		: base(content, npcData, position)
		{
			mSprite.PlayAnimation("SlugShoulderCannonIdle", true);

			mPosition = position;
			mSprite.SetPosition(position);

			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SlugShoulderCannon") as THNPCLaser;

			// Set up the THLaser instance
			THLaser laser = mWeapon.mLaser;

			laser.SetImpactColor(new Color(230, 255, 0));
			laser.SetImpactScale(new Vector2(2f, 2f));

			// Set up the targeting laser
			mLaserTexture = content.Load<Texture2D>("Art/Textures/Effects/SlugLaser1");

			// A second laser that serves only as a warning beam: it is shown during targeting,
			// with damage and impact turned off.
			mTargetingLaser = new THLaser(mWeapon, content, mLaserTexture, MAX_TARGETING_WIDTH, mWeapon.mSpriteData, mWeapon.mSpriteTexture, "IonBeamSparks");
			mTargetingLaser.SetColor(new Color(230, 255, 0));
			mTargetingLaser.SetVisible(false);
			mTargetingLaser.ToggleDamage(false);
			mTargetingLaser.ShowImpact(false);
		}

		public override void Shutdown()
		{
			// This class creates the targeting laser itself, so it shuts it down before the base
			// shutdown.
			mTargetingLaser.Shutdown();

			base.Shutdown();
		}

		internal void Fire()
		{
			// Requests are ignored while any phase is running, so the boss's repeated calls do not
			// restart targeting.
			if (mIsAlive && mTargetingTicks == 0f && mAttackTicks == 0f && mCoolDownTicks == 0f)
			{
				DalviLin.mGame.mAudio.mLaserTargetSound.Play();
				mTargetingLaser.SetVisible(true);
				mTargetingTicks = TARGETING_DURATION;
			}
		}

		internal void SetAdrenalineFactor(float adrenalineFactor)
		{
			mAdrenalineFactor = adrenalineFactor;
		}

		internal void UpdateTargetingLaser(float elapsedFrames, Vector2 muzzlePos, float muzzleAngle, THCharacter character)
		{
			// Rotate by angle
			Matrix tmpMat = Matrix.CreateRotationZ(muzzleAngle);

			// The beam runs a fixed 960 pixels from the muzzle along the muzzle angle.
			float length = 960f;

			Vector2 offset = Vector2.Zero;
			offset.X += length;

			mTargetingLaser.SetStartPos(muzzlePos);
			mTargetingLaser.SetEndPos(muzzlePos + Vector2.Transform(offset, tmpMat));

			mTargetingLaser.SetScrollRate(TARGETING_SCROLL_RATE);

			mTargetingLaser.Update(elapsedFrames, character);
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused)
			{
				mSprite.SetPosition(mPosition);

				Vector2 attachmentPoint = mSprite.GetAttachmentPoint(0);
				float nozzleRotationAngle = 0f;
				bool damaging = false;

				// While targeting
				if (mTargetingTicks > 0f)
				{
					// Example: at adrenaline 3 the 90 targeting frames pass in 30.
					mTargetingTicks -= elapsedFrames * mAdrenalineFactor;

					if (mTargetingTicks <= 0f)
					{
						mTargetingTicks = 0f;
						mAttackTicks = ATTACK_FRAMES;
						mTargetingLaser.SetVisible(false);
						mSprite.PlayAnimation("SlugShoulderCannonFire", true);

						if (mWeapon.GetFireSoundEffect() != null)
						{
							mWeapon.GetFireSoundEffect().Play();
						}
					}
				}

				// While attacking
				if (mAttackTicks > 0f)
				{
					// Progress is stretched by 1.1 and shifted down by 0.1, so roughly the first
					// 9% of the attack holds at the start angle. Example: half way through, 0.5
					// becomes 0.45, giving 18 degrees.
					float progress = 1f - (mAttackTicks / ATTACK_FRAMES);

					progress = (progress * 1.1f) - 0.1f;
					progress = MathHelper.Clamp(progress, 0f, 1f);

					nozzleRotationAngle = MathHelper.Lerp(START_ANGLE, END_ANGLE, progress);
					damaging = true;

					mAttackTicks -= elapsedFrames;
					mAttackTicks = Math.Max(mAttackTicks, 0f);

					// On the last attack frame damage is turned off for this update, and the
					// cooldown and return both start.
					if (mAttackTicks <= 0f)
					{
						mSprite.PlayAnimation("SlugShoulderCannonIdle", true);
						mCoolDownTicks = COOLDOWN_FRAMES;
						mReturnTicks = RETURN_FRAMES;
						damaging = false;
					}
				}

				mWeapon.mLaser.ToggleDamage(damaging);

				// While waiting
				mCoolDownTicks -= elapsedFrames * mAdrenalineFactor;
				// The counter is decremented every update and clamped, so it rests at zero between
				// attacks, which Fire requires.
				mCoolDownTicks = Math.Max(mCoolDownTicks, 0f);

				if (mReturnTicks > 0f)
				{
					mReturnTicks -= elapsedFrames * mAdrenalineFactor;
					// The angle swings back from 40 toward 0 as the return counter falls; 30 ticks
					// left gives 20 degrees.
					float returnProg = (mReturnTicks / RETURN_FRAMES);
					nozzleRotationAngle = MathHelper.Lerp(START_ANGLE, END_ANGLE, returnProg);
				}
				else
				{
					mReturnTicks = 0f;
				}

				// Update the visual rotation angle
				nozzleRotationAngle = MathHelper.ToRadians(nozzleRotationAngle);
				mSprite.SetAngle(nozzleRotationAngle);

				nozzleRotationAngle += MathHelper.ToRadians(MUZZLE_OFFSET_ANGLE);

				// Update the actual landing spot of the lasers.
				mWeapon.Update(elapsedFrames, damaging, (THCharacter)this, attachmentPoint, attachmentPoint, Vector2.Zero, nozzleRotationAngle, nozzleRotationAngle, SpriteEffects.None);
				// The targeting beam uses the same attachment point and angle as the damaging
				// laser updated just before it, so the two line up.
				UpdateTargetingLaser(elapsedFrames, attachmentPoint, nozzleRotationAngle, (THCharacter)this);
			}
			base.UpdateInternal(elapsedFrames);
		}

		public override void CustomDraw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			base.Draw(spriteBatch, camera, effect);
		}

		public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
		{
			mWeapon.DrawFG(spriteBatch, camera);

			if(mTargetingLaser.GetVisible())
			{
				mTargetingLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
			}
		}
	}
}
