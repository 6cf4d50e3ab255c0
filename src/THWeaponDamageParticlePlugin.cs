/*
 * Particle plugin that hands damage resolution to the particle buffer. Each update passes the
 * owning character, the weapon and the stored damage end age to the buffer's ComputeDamage, which
 * does the hit testing.
 */
using log4net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

using WelveRex;
namespace WelveRex				
{
	/// <summary>
	/// Determine if the given particle hit the target.
	/// </summary>
	internal class THWeaponDamageParticlePlugin : THParticlePlugin
	{
		THCharacter mCharacter;
		THWeapon mWeapon;
		float mDamageEndAge;
		public THWeaponDamageParticlePlugin(THWeapon weapon, THCharacter character, float damageEndAge)
		{
			mWeapon = weapon;
			mCharacter = character;
			mDamageEndAge = damageEndAge;
		}

		public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)				
		{
			buffer.ComputeDamage(mCharacter, mWeapon, mDamageEndAge);
		}			
	}
}
