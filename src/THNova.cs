/*
 * A two-press grenade-style weapon. The first Fire launches a projectile through the base weapon.
 * Firing again while that projectile still exists detonates it early. Both early detonation and
 * the projectile expiring of age call Burst. Burst plays a sound, fires six "NovaShard" shots from
 * the projectile's position at fixed angles, and clears mLastProjectile so the next Fire launches
 * anew.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
  [THFactory(typeof(THNova))]
  class THNova : THWeapon
  {
    private THSoundEffect mBurstSound;
    private THWeapon mShardWeapon;

    public static void AddToFactory()
    {
      THWeaponFactory.AddDelegate("Nova", Create);
    }

    public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
    {
      return new THNova(content, weaponData, spriteData, texture);
    }

    public THNova(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
      : base(content, weaponData, spriteData, texture)
    {
      mBurstSound = DalviLin.mGame.mAudio.CreateSoundEffect("NovaBurst", 4);
    }

    public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
    {
      // A normal shot is fired only when no live projectile is tracked. Otherwise this press
      // detonates the existing one.
      if (mLastProjectile == null || mLastProjectile.IsDestroyed())
      {
        base.Fire(character, muzzleName, allegiance, angle);
      }
      else
      {
        //explode now
        mLastProjectile.Detonate(mLastProjectile.mPosition, THDamageResult.NONE, null);
        Burst(mLastProjectile.mAllegiance);
      }
    }

    public override void OnProjectileAgeDeath()
    {
      base.OnProjectileAgeDeath();

      //explode
      Burst(mLastProjectile.mAllegiance);
    }

    internal void Burst(THAllegiance allegiance)
    {
      mBurstSound.Play();

      if (mShardWeapon == null)
      {
        // The shard weapon is fetched from the factory on the first burst and reused afterward.
        mShardWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("NovaShard");
      }
      if (mLastProjectile != null)
      {
        // The six angles are 225°, 180°, 135°, 45°, 0° and -45°; 90° and 270° are not included.
        // There is no firing character or muzzle name, only the projectile's position.
        mShardWeapon.Fire(null, mLastProjectile.mPosition, null, allegiance, MathHelper.ToRadians(225));
        mShardWeapon.Fire(null, mLastProjectile.mPosition, null, allegiance, MathHelper.ToRadians(180));
        mShardWeapon.Fire(null, mLastProjectile.mPosition, null, allegiance, MathHelper.ToRadians(135));
        mShardWeapon.Fire(null, mLastProjectile.mPosition, null, allegiance, MathHelper.ToRadians(45));
        mShardWeapon.Fire(null, mLastProjectile.mPosition, null, allegiance, MathHelper.ToRadians(0));
        mShardWeapon.Fire(null, mLastProjectile.mPosition, null, allegiance, MathHelper.ToRadians(-45));
      }
      // Cleared even when no shards were fired, so the next Fire always takes the normal-shot
      // branch.
      mLastProjectile = null;
    }

  }
}
