/*
 * Places a sleeping Indra figure that shows its Dead animation and otherwise behaves as a plain
 * NPC. Create builds it only when the save's avatar state is anything other than NORMAL. In the
 * NORMAL state it returns null, so the map object yields no NPC.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THIndraSleeping))]
	class THIndraSleeping : THNPC
	{
		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THIndraSleeping", new THNPCCreationDelegate(Create));
		}
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			if (DalviLin.mGame.GetCurrentSave().GetAvatarState() != THAvatarState.NORMAL)
			{
				return new THIndraSleeping(content, npcData, mapObject, position, flipH);
			}
			else
			{
				return null;
			}
		}

		public THIndraSleeping(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position, bool flipH, int infectedMinutes = -1) : base(content, npcData, position, mapObject)
		{
			mSprite.PlayAnimation("Dead", true);
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			base.UpdateInternal(elapsedFrames);
		}
	}
}
