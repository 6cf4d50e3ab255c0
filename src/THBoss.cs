/*
 * Registers itself as the current room's boss when built, and adds boss-wide behaviour on top of
 * THNPC for death, music, save progress and speed on hard difficulty.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	internal class THBoss : THNPC
	{
		public THBoss(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject = null) : base(content, npcData, position, mapObject)
		{
			DalviLin.GetGameplay().GetCurrentRoom().SetBoss(this);
		}

		protected void SetPauseMusicOnDeath(bool onoff)
		{
			this.mPauseMusicOnDeath = onoff;
		}

		public override void BeginDeath()
		{
			base.BeginDeath();
			if (this.mPauseMusicOnDeath)
			{
				// Music is silenced when death starts unless a subclass cleared the flag through
				// SetPauseMusicOnDeath.
				DalviLin.mGame.mAudio.SetMusicVolume(0f);
			}
			DalviLin.mGame.GetCurrentSave().AddKeyPoint(this.mNPCData.mName);
		}

		public override void Die()
		{
			base.Die();
			// Force fields are released only when death completes, not when it begins.
			DalviLin.GetGameplay().GetCurrentRoom().DisableForceFields(false);
		}

		public override float GetSpeedFactor()
		{
			if (DalviLin.mGame.GetCurrentSave().mDifficulty == THDifficultySetting.HARD)
			{
				return base.GetSpeedFactor() * 1.25f;
			}
			return base.GetSpeedFactor();
		}

		protected bool mPauseMusicOnDeath = true;
	}
}
