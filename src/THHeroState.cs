using Microsoft.Xna.Framework;
using System.Linq;

namespace WelveRex
{
    internal class THHeroState : THCharacterState
    {
		public THHero	mHero;
		protected THHeroStates mType;
		
		internal THHeroState( THHeroStates type )
		{
			mType = type;
		}
		
		public override THCharacterState Init( THCharacter character )
		{
			base.Init( character );
			
			mHero = character as THHero;
			
			return this;
		}
		
		public THHeroStates GetStateType()
		{
			return mType;
		}
		
		internal virtual void OnSubmerged() {}
		
		internal virtual bool IsTargetable() { return true; }
		
		// if this state's weapon exclusions list this state, we cannot fire from this state or a derived class
		public override bool CanFire( THWeapon weapon )
		{
			return (weapon.ExcludedHeroStates() & mType) == 0;
		}
    }
}
