using Microsoft.Xna.Framework;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// An NPC without a sprite, hit by an NPC-owned weapon (so no player level or damage
	/// multiplier applies): health falls by the weapon's damage, the NPC dies at zero, and a
	/// weapon's skewer list keeps it from hurting the same character again within its damage period.
	/// </summary>
	[Collection("Game")]
	public class DamageTests
	{
		private readonly GameHost mHost;

		public DamageTests(GameHost host)
		{
			mHost = host;
		}

		private static THNPC MakeNPC(int hitPoints, float deathDuration = 0f)
		{
			// With the default death duration of 0, a lethal hit leaves the NPC dead at once.
			THNPCData data = new THNPCData { mName = "TestNPC", mHitPoints = hitPoints, mDeathDuration = deathDuration };
			return new THNPC(DalviLin.mGame.Content, data, new Vector2(40, 40));
		}

		private static THWeapon MakeWeapon(int damage, float damagePeriod = -1f, int maxSkewer = -1)
		{
			THWeaponData data = new THWeaponData
			{
				mName = "TestWeapon",
				mOwnerType = THOwnerType.NPC,
				mDamage = damage,
				mDamagePeriod = damagePeriod,
				mMaxSkewer = maxSkewer,
			};
			return new THWeapon(null, data, null, null);
		}

		private static THDamageResult Hit(THCharacter target, THWeapon weapon)
		{
			THCollisionResults results = new THCollisionResults(new Vector2(30, 40), Vector2.Zero, 0);
			return target.TakeDamage(weapon, null, ref results);
		}

		[Fact]
		public void HitLowersHealthAndLethalHitKills()
		{
			mHost.Invoke(() => RuleTestUtil.WithSave(new THSaveData(), () =>
			{
				THNPC npc = MakeNPC(30);

				Assert.Equal(THDamageResult.WOUNDED, Hit(npc, MakeWeapon(10)));
				Assert.Equal(20, npc.GetHitPoints());
				Assert.True(npc.IsAlive());

				// 25 against the 20 left: health stops at 0, not -5.
				Assert.Equal(THDamageResult.DIED, Hit(npc, MakeWeapon(25)));
				Assert.Equal(0, npc.GetHitPoints());
				Assert.False(npc.IsAlive());
				return 0;
			}));
		}

		[Fact]
		public void LethalHitWithDeathDurationLeavesNPCDyingUntilItEnds()
		{
			mHost.Invoke(() => RuleTestUtil.WithSave(new THSaveData(), () =>
			{
				THNPC npc = MakeNPC(5, deathDuration: 30f);

				Assert.Equal(THDamageResult.DIED, Hit(npc, MakeWeapon(5)));
				Assert.True(npc.IsDying());
				Assert.True(npc.IsAlive());
				Assert.False(npc.IsTargetable());

				// A death duration of 30 with 1-frame updates: after 29 the NPC is still dying,
				// and the 30th ends it.
				for (int i = 0; i < 29; i++)
				{
					npc.Update(1f);
				}
				Assert.True(npc.IsAlive());
				npc.Update(1f);
				Assert.False(npc.IsAlive());
				return 0;
			}));
		}

		[Fact]
		public void SkeweredCharacterIsNotHurtAgainUntilDamagePeriodPasses()
		{
			mHost.Invoke(() =>
			{
				THNPC npc = MakeNPC(100);
				THWeapon weapon = MakeWeapon(10, damagePeriod: 3f, maxSkewer: 4);
				THSkewerList skewers = new THSkewerList(weapon);
				THCollisionResults results = new THCollisionResults(new Vector2(30, 40), Vector2.Zero, 0);

				Assert.Equal(THDamageResult.WOUNDED, skewers.SkewerCharacter(weapon, npc, null, ref results, THCollisionDirs.None));
				// A second hit inside the damage period does nothing, so health stays at 90.
				Assert.Equal(THDamageResult.NONE, skewers.SkewerCharacter(weapon, npc, null, ref results, THCollisionDirs.None));
				Assert.Equal(90, npc.GetHitPoints());

				// Four 1-frame updates pass the 3-frame damage period, so the next hit counts
				// again.
				for (int i = 0; i < 4; i++)
				{
					skewers.Update(1f);
				}
				Assert.Equal(THDamageResult.WOUNDED, skewers.SkewerCharacter(weapon, npc, null, ref results, THCollisionDirs.None));
				Assert.Equal(80, npc.GetHitPoints());
			});
		}
	}
}
