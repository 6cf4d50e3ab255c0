using System;
using System.Collections.Generic;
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
				Assert.Equal(THDamageResult.NONE, skewers.SkewerCharacter(weapon, npc, null, ref results, THCollisionDirs.None));
				Assert.Equal(90, npc.GetHitPoints());

				for (int i = 0; i < 4; i++)
				{
					skewers.Update(1f);
				}
				Assert.Equal(THDamageResult.WOUNDED, skewers.SkewerCharacter(weapon, npc, null, ref results, THCollisionDirs.None));
				Assert.Equal(80, npc.GetHitPoints());
			});
		}

		private class PartCountingNPC : THNPC
		{
			public int mPartsDied;

			public PartCountingNPC() : base(DalviLin.mGame.Content, new THNPCData { mName = "TestParent", mHitPoints = 10 }, new Vector2(40, 40))
			{
			}

			internal override void OnSubNPCDied(THSubNPC subNPC)
			{
				mPartsDied++;
			}
		}

		// A Spine body part (as the hunter drone's gatling and cannons) killed by a hit tells its
		// parent once that it died.
		[Fact]
		public void SpinePartDeathIsReportedToItsParentOnce()
		{
			mHost.Invoke(() => RuleTestUtil.WithSave(new THSaveData(), () =>
			{
				PartCountingNPC parent = new PartCountingNPC();
				THNPCData data = new THNPCData { mName = "TestPart", mHitPoints = 5, mDeathDuration = 30f };
				THSpineSubNPC part = new THSpineSubNPC(DalviLin.mGame.Content, data, new Vector2(40, 40));
				part.SetParent(parent, "Bone", "Part", "CollisionBounds");

				Assert.Equal(THDamageResult.DIED, Hit(part, MakeWeapon(5)));

				Assert.Equal(1, parent.mPartsDied);
				return 0;
			}));
		}

		// A sky drone (built from test data) is hit by the hero and turns to aggro, then takes a
		// hit with no attacker (as from the environment): it keeps updating with the hero as its
		// target.
		[Fact]
		public void SkyDroneInAggroHitWithoutAttackerKeepsUpdating()
		{
			GameplayUtil.Playing(mHost);
			mHost.Invoke(() =>
			{
				RuleTestUtil.ProvideSpriteSheet("RuleTestSkyDrone.xml", "Enemies", Array.ConvertAll(
					new[] { "Head", "TurbineIdle", "MissilePodLeft", "MissilePodRight", "MissilePodsBase", "TurbineBase", "LargeSegment", "MediumSegment", "SmallSegment" },
					name => RuleTestUtil.SheetAnimation(name, 16, 8)));
				RuleTestUtil.ProvideXml("RuleTest/SkyDrone.xml", typeof(THNPCSettings),
					"<THNPCSettings>" +
					"<THNPCData mName=\"RuleTestSkyDrone\" mClass=\"THSkyDrone\" mHitPoints=\"100\"><mSpriteSheet>RuleTestSkyDrone.xml</mSpriteSheet><mStunResistance>1</mStunResistance></THNPCData>" +
					"<THNPCData mName=\"SkyDroneTurbine\" mClass=\"THSkyDroneTurbine\" mHitPoints=\"10\"/>" +
					"<THNPCData mName=\"SkyDroneMissilePod\" mClass=\"THSkyDroneMissilePod\" mHitPoints=\"10\"/>" +
					"</THNPCSettings>");
				THNPCFactory factory = DalviLin.GetGameplay().GetNPCFactory();
				factory.LoadNPCs("RuleTest/SkyDrone.xml");
				THRoom room = GameplayUtil.Room();
				THHero hero = GameplayUtil.Hero();
				// The path runs along the room's top at the side away from the hero, out of the
				// drone's 220 px sight, so only the hero's hit makes it aggro.
				RectangleF bounds = (RectangleF)room.GetPixelBounds();
				float x = hero.GetPosition().X < bounds.Center.X ? bounds.Right - 48 : bounds.Left + 48;
				THMapObject path = new THMapObject();
				path.mVertices = new[] { new Vector2(x, bounds.Top + 48), new Vector2(x, bounds.Top + 64) };
				room.GetPathObjects().Add(path);
				THParticleManager particles = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
				Dictionary<string, THParticleSpawnerData> spawnerData = (Dictionary<string, THParticleSpawnerData>)FrontEndUtil.Field(particles, "mSpawnerDataDictionary");
				spawnerData["SkyDroneFlames"] = particles.GetSpawnerData("TurboZipSparks");
				List<DalviLinObject> pending = (List<DalviLinObject>)FrontEndUtil.Field(room, "mNPCsToAdd");
				int pendingBefore = pending.Count;
				THNPC drone = null;
				try
				{
					drone = factory.Create(DalviLin.GetGameplay().GetContent(), null, "RuleTestSkyDrone", path.mVertices[0]);
					THCollisionResults results = new THCollisionResults(drone.GetPosition(), Vector2.Zero, 0);
					drone.TakeDamage(MakeWeapon(1), hero, ref results);
					drone.Update(1f);
					Assert.Equal("AGGRO", FrontEndUtil.Field(drone, "mState").ToString());

					drone.TakeDamage(MakeWeapon(1), null, ref results);
					drone.Update(1f);

					Assert.Same(hero, FrontEndUtil.Field(drone, "mTargetEnemy"));
				}
				finally
				{
					drone?.OnRoomDeactivate();
					pending.RemoveRange(pendingBefore, pending.Count - pendingBefore);
					spawnerData.Remove("SkyDroneFlames");
					room.GetPathObjects().Remove(path);
				}
			});
		}
	}
}
