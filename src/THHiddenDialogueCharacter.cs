/*
 * Provides a speaker that is never drawn. The factory builds it under "THHiddenDialogueCharacter"
 * from any map object, Draw does nothing, visibility updates are turned off, and GetMouthPosition
 * reports the center of its world collision bounds.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THHiddenDialogueCharacter))]
	class THHiddenDialogueCharacter : THNPC
	{
		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THHiddenDialogueCharacter", new THNPCCreationDelegate(Create));
		}
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THHiddenDialogueCharacter(content, npcData, mapObject, position, flipH);
		}

		public THHiddenDialogueCharacter(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position, bool flipH) : base(content, npcData, position, mapObject)
		{
			mUpdateVisibility = false;
		}

		internal override Vector2 GetMouthPosition()
		{
			return GetWorldCollisionBounds().GetCenter();
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			base.UpdateInternal(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			
		}
	}
}
