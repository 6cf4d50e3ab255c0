/*
 * Defines a drone NPC that builds its own power cell, attaches it and adds it to the current room
 * during construction. The cell is dropped through Release when the RELEASE hack hits or when
 * death begins. After the hack the reference is cleared, so BeginDeath does not release the cell a
 * second time.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
namespace WelveRex
{
	[THFactory(typeof(THPowerCollectorDrone))]
	class THPowerCollectorDrone : THNPC
	{
		protected const float FRAMES_PER_POWER_POINT = 120;

		private THPowerCell mPowerCell;

		public THPowerCollectorDrone(ContentManager content, THNPCData npcData, Vector2 position)
			: base(content, npcData, position)
		{
			mPowerCell = CreatePowerCell(content);
			mPowerCell.Attach(this);
			DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mPowerCell);
		}
		protected virtual THPowerCell CreatePowerCell(ContentManager content)
		{
			return DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "PowerCell", mSprite.GetAttachmentPoint("PowerCell"), false, false) as THPowerCell;
		}
		internal override void ApplyHack(THHackEffect hack)
		{
			base.ApplyHack(hack);
			switch (hack.mData.mType)
			{
				case THHackEffectType.RELEASE:
					mPowerCell.Release();
					mPowerCell = null;
					break;
			}
		}
		public override void BeginDeath()
		{
			base.BeginDeath();
			if(mPowerCell !=null)
				mPowerCell.Release();
		}
		protected virtual void GeneratePower(float elapsedFrames)
		{
			if (mPowerCell != null)
			{
				// At 120 frames per point, 60 elapsed frames add half a point; nothing is added
				// once the cell reference is gone.
				float power = elapsedFrames / FRAMES_PER_POWER_POINT;
				mPowerCell.AddPower(power);
			}
		}
	}
}
