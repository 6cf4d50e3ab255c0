/*
 * Base for save points; Save declines unless a subclass overrides it.
 */
using Microsoft.Xna.Framework;
namespace WelveRex
{
	internal class THSaveStation : DalviLinObject
	{
		public THSaveStation(Vector2 position) : base(position)
		{
		}
		internal virtual bool Save(THCharacter character)
		{
			return false;
		}
	}
}
