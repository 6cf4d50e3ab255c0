/*
 * Bundles a collision tile with a property set, and the constructor stores both references as
 * passed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
	class THTileState
	{
		public THCollisionTile mCollisionTile;
		public THProperties mProperties;	
		
		public THTileState(THCollisionTile collisionTile, THProperties properties)
		{
            mCollisionTile = collisionTile;
			mProperties = properties;
		}
	}
}
