using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// THNPCFactory and THWeaponFactory loading their XML data and building by name. The data comes
	/// from the tests (handed to THXMLDataLoader under a made-up path), so the placeholder content
	/// does not matter.
	/// </summary>
	[Collection("Game")]
	public class FactoryTests
	{
		private const string NPCXml =
			"<THNPCSettings>" +
			"<THNPCData mName=\"RuleTestBlob\" mClass=\"RuleTestBlobClass\" mHitPoints=\"12\"/>" +
			"<THNPCData mName=\"RuleTestOrphan\" mHitPoints=\"3\"/>" +
			"<THNPCData mName=\"RuleTestBlob\" mClass=\"RuleTestBlobClass\" mHitPoints=\"40\"/>" +
			"</THNPCSettings>";

		// A glitchable NPC whose corrupted variant is built through a shared class, not its own name.
		private const string GlitchNPCXml =
			"<THNPCSettings>" +
			"<THNPCData mName=\"RuleTestGlitchable\" mClass=\"RuleTestBlobClass\" mHitPoints=\"20\"><mSpriteSheet>ToolEnemies.xml</mSpriteSheet><mGlitchNPC>RuleTestCorrupted</mGlitchNPC></THNPCData>" +
			"<THNPCData mName=\"RuleTestCorrupted\" mClass=\"RuleTestBlobClass\" mHitPoints=\"30\"><mSpriteSheet>ToolEnemies.xml</mSpriteSheet></THNPCData>" +
			"</THNPCSettings>";

		// Enemies built through their own classes: the ambusher, the boss's spawn bug, and an AI
		// flyer and walker (built as a plain THAINPC) with a melee action each. Their sheet lists
		// the animations these classes play.
		private const string EnemyXml =
			"<THNPCSettings>" +
			"<THNPCData mName=\"RuleTestAmbusher\" mClass=\"THArtichoker\" mHitPoints=\"10\"><mSpriteSheet>RuleTestEnemies.xml</mSpriteSheet></THNPCData>" +
			"<THNPCData mName=\"RuleTestSpawnBug\" mClass=\"SpitBugBossSpawn\" mHitPoints=\"10\"><mSpriteSheet>RuleTestEnemies.xml</mSpriteSheet></THNPCData>" +
			"<THNPCData mName=\"RuleTestFlyer\" mClass=\"RuleTestAIClass\" mHitPoints=\"10\"><mSpriteSheet>RuleTestEnemies.xml</mSpriteSheet>" +
			"<mAIData mShowVisionCone=\"false\" mShowEmotes=\"false\"/><mLocomotorData mLocomotorType=\"FLYING\"/>" +
			"<THAIActionData mName=\"Bite\" mActionType=\"MELEE_ATTACK\" mClass=\"THAIFlyingMeleeAttackAction\"><mMinRange>8</mMinRange><mMaxRange>24</mMaxRange></THAIActionData></THNPCData>" +
			"<THNPCData mName=\"RuleTestWalker\" mClass=\"RuleTestAIClass\" mHitPoints=\"10\"><mSpriteSheet>RuleTestEnemies.xml</mSpriteSheet>" +
			"<mAIData mShowVisionCone=\"false\" mShowEmotes=\"false\"/><mLocomotorData mLocomotorType=\"WALKING\"/>" +
			"<THAIActionData mName=\"Bite\" mActionType=\"MELEE_ATTACK\" mClass=\"THAIWalkingMeleeAttackAction\"><mMinRange>8</mMinRange><mMaxRange>24</mMaxRange></THAIActionData></THNPCData>" +
			"</THNPCSettings>";

		private const string WeaponXml =
			"<THWeaponSettings>" +
			"<THWeaponData mName=\"RuleTestGun\"><mDamage>7</mDamage><mOwnerType>NPC</mOwnerType></THWeaponData>" +
			"<THWeaponData mName=\"RuleTestSpecialGun\"><mDamage>9</mDamage><mOwnerType>NPC</mOwnerType></THWeaponData>" +
			"</THWeaponSettings>";

		private readonly GameHost mHost;

		public FactoryTests(GameHost host)
		{
			mHost = host;
			mHost.Invoke(() =>
			{
				THNPCFactory.AddDelegate("RuleTestBlobClass", (content, mapObject, data, position, flipH, flipV) => new THNPC(content, data, position));
				THNPCFactory.AddDelegate("RuleTestAIClass", (content, mapObject, data, position, flipH, flipV) => new THAINPC(content, data, position, mapObject));
				THWeaponFactory.AddDelegate("RuleTestSpecialGun", (content, data, spriteData, texture) => new SpecialWeapon(content, data));
				RuleTestUtil.ProvideXml("RuleTest/NPCs.xml", typeof(THNPCSettings), NPCXml);
				RuleTestUtil.ProvideXml("RuleTest/GlitchNPCs.xml", typeof(THNPCSettings), GlitchNPCXml);
				RuleTestUtil.ProvideXml("RuleTest/Enemies.xml", typeof(THNPCSettings), EnemyXml);
				RuleTestUtil.ProvideSpriteSheet("RuleTestEnemies.xml", "ToolEnemies", RuleTestUtil.SheetAnimation("Idle", 16, 16),
					RuleTestUtil.SheetAnimation("Emerge", 16, 16, false), RuleTestUtil.SheetAnimation("Walk", 16, 16), RuleTestUtil.SheetAnimation("SpitBugBossSpawnIdle", 16, 8));
				RuleTestUtil.ProvideXml("RuleTest/Weapons.xml", typeof(THWeaponSettings), WeaponXml);
			});
		}

		private class SpecialWeapon : THWeapon
		{
			public SpecialWeapon(ContentManager content, THWeaponData data) : base(content, data, null, null)
			{
			}
		}

		[Fact]
		public void NPCIsBuiltByNameThroughItsClassFromTheLastEntryOfThatName()
		{
			mHost.Invoke(() =>
			{
				THNPCFactory factory = new THNPCFactory();
				factory.LoadNPCs("RuleTest/NPCs.xml");

				THNPC npc = factory.Create(DalviLin.mGame.Content, null, "RuleTestBlob", new Vector2(64, 32));

				Assert.NotNull(npc);
				Assert.Equal(40, npc.GetHitPoints());
				Assert.Equal("RuleTestBlob", npc.GetName());
				Assert.Equal(new Vector2(64, 32), npc.GetPosition());
			});
		}

		[Fact]
		public void NPCWithUnknownNameOrUnregisteredClassIsNotBuilt()
		{
			mHost.Invoke(() =>
			{
				THNPCFactory factory = new THNPCFactory();
				factory.LoadNPCs("RuleTest/NPCs.xml");

				Assert.Null(factory.GetNPCData("RuleTestNobody"));
				Assert.Null(factory.Create(DalviLin.mGame.Content, null, "RuleTestNobody", Vector2.Zero));
				Assert.Null(factory.Create(DalviLin.mGame.Content, null, "RuleTestOrphan", Vector2.Zero));
			});
		}

		// The corrupted copy of the data keeps its definition's class, so CorruptNPC (the glitch
		// ray's address glitch) builds the corrupted variant through that class.
		[Fact]
		public void CorruptedVariantIsBuiltThroughItsClass()
		{
			GameplayUtil.Playing(mHost);
			mHost.Invoke(() =>
			{
				THNPCFactory factory = new THNPCFactory();
				factory.LoadNPCs("RuleTest/GlitchNPCs.xml");
				THNPC source = factory.Create(DalviLin.GetGameplay().GetContent(), null, "RuleTestGlitchable", new Vector2(64, 32));
				Assert.NotNull(source);

				THNPC corrupted = factory.CorruptNPC(source);

				Assert.NotNull(corrupted);
				Assert.Equal("RuleTestCorrupted", corrupted.GetName());
			});
		}

		[Fact]
		public void WeaponByNameIsSharedWhileCreateWeaponMakesANewOne()
		{
			mHost.Invoke(() =>
			{
				THWeaponFactory factory = new THWeaponFactory(DalviLin.mGame.Content);
				factory.LoadWeapons(DalviLin.mGame.Content, "RuleTest/Weapons.xml");

				THWeapon shared = factory.GetWeapon("RuleTestGun");
				Assert.NotNull(shared);
				Assert.Equal(7, shared.GetDamage());
				Assert.Same(shared, factory.GetWeapon("RuleTestGun"));

				THWeapon own = factory.CreateWeapon(DalviLin.mGame.Content, "RuleTestGun");
				Assert.NotSame(shared, own);
				Assert.Equal(7, own.GetDamage());
			});
		}

		[Fact]
		public void WeaponWithRegisteredCreatorIsBuiltByIt()
		{
			mHost.Invoke(() =>
			{
				THWeaponFactory factory = new THWeaponFactory(DalviLin.mGame.Content);
				factory.LoadWeapons(DalviLin.mGame.Content, "RuleTest/Weapons.xml");

				Assert.IsType<SpecialWeapon>(factory.GetWeapon("RuleTestSpecialGun"));
				Assert.IsType<THWeapon>(factory.GetWeapon("RuleTestGun"));
			});
		}

		[Fact]
		public void UnknownWeaponNameGivesNull()
		{
			mHost.Invoke(() =>
			{
				THWeaponFactory factory = new THWeaponFactory(DalviLin.mGame.Content);
				factory.LoadWeapons(DalviLin.mGame.Content, "RuleTest/Weapons.xml");

				Assert.Null(factory.GetWeapon("RuleTestNoSuchGun"));
				Assert.Null(factory.CreateWeapon(DalviLin.mGame.Content, "RuleTestNoSuchGun"));
			});
		}

		private static THNPC CreateEnemy(string name, Vector2 position)
		{
			THNPCFactory factory = new THNPCFactory();
			factory.LoadNPCs("RuleTest/Enemies.xml");
			THLocomotorData locomotorData = factory.GetNPCData(name).mLocomotorData;
			if (locomotorData != null)
			{
				// the room builds path graphs only for the AI NPCs its map places
				THPathParams pathParams = DalviLin.GetGameplay().GetPathManager().GetPathParams(locomotorData);
				Dictionary<THPathParams, THPathGraph> graphs = (Dictionary<THPathParams, THPathGraph>)FrontEndUtil.Field(GameplayUtil.Room(), "mPathGraphDictionary");
				if (!graphs.ContainsKey(pathParams))
				{
					graphs[pathParams] = pathParams.CreatePathGraph(GameplayUtil.Room());
				}
			}
			THMapObject mapObject = new THMapObject(name, 0, new THProperties(), new RectangleF(position.X - 8, position.Y - 8, 16, 16), false, false, 0, null);
			return factory.Create(DalviLin.GetGameplay().GetContent(), mapObject, name, position);
		}

		// The ambusher hides on Room1's ledge (tiles 400-416 px high over SaveStation2) with the
		// hero below it: in range, but the ledge blocks its sight, so it stays hidden.
		[Fact]
		public void AmbusherStaysHiddenWithoutLineOfSight()
		{
			if (!mHost.Invoke(() => GameplayUtil.IsFree() && GameplayUtil.Room().GetName() == "Room1"))
			{
				GameplayUtil.NewGame(mHost);
			}
			GameplayUtil.WalkTo(mHost, 592);
			mHost.Invoke(() =>
			{
				THNPC ambusher = CreateEnemy("RuleTestAmbusher", new Vector2(592, 400));
				for (int i = 0; i < 30; i++)
				{
					ambusher.Update(1f);
				}
				Assert.Equal("HIDING", FrontEndUtil.Field(ambusher, "mState").ToString());
				Assert.Equal(new Vector2(592, 400), ambusher.GetPosition());
			});
		}

		// An idle spawn bug 250 px above the hero (and 200 px aside, out of diving range) sinks
		// toward it.
		[Fact]
		public void SpawnBugFarAboveTheHeroClosesIn()
		{
			GameplayUtil.Playing(mHost);
			mHost.Invoke(() =>
			{
				Vector2 hero = GameplayUtil.Hero().GetPosition();
				THNPC bug = CreateEnemy("RuleTestSpawnBug", hero + new Vector2(200, -250));
				for (int i = 0; i < 30; i++)
				{
					bug.Update(1f);
				}
				float height = hero.Y - bug.GetPosition().Y;
				Assert.True(height < 230, "height " + height);
			});
		}

		// A flyer 100 px left of the hero, out of its melee band, comes in on its own side facing
		// the hero, that is right.
		[Fact]
		public void FlyingMeleeFacesTheEnemyItApproaches()
		{
			GameplayUtil.Playing(mHost);
			mHost.Invoke(() =>
			{
				THHero hero = GameplayUtil.Hero();
				THAINPC flyer = (THAINPC)CreateEnemy("RuleTestFlyer", hero.GetPosition() + new Vector2(-100, -16));
				THAIComponent ai = flyer.GetAIComponent();
				ai.TargetEnemy = new THOpponentInfo(hero) { mLastKnownPosition = hero.GetPosition(), mLastKnownBounds = hero.GetWorldHurtBounds() };
				ai.LastKnownEnemyOffset = hero.GetPosition() - flyer.GetPosition();
				ai.LastKnownEnemyDistance = ai.LastKnownEnemyOffset.Length();

				THAIAction bite = flyer.GetAction("Bite");
				Assert.True(bite.ComputeDesiredPosition());
				Assert.True(bite.GetDesiredPosition().X < hero.GetPosition().X);
				Assert.Equal(THFacingDirs.Right, bite.GetDesiredFacing());
			});
		}

		// A walker over a pit that runs to the map's bottom (a column of tiles cut for the test)
		// is asked to move: the request is answered, with no ground to start the path from.
		[Fact]
		public void WalkerOverABottomlessPitCanBeAskedToMove()
		{
			GameplayUtil.Playing(mHost);
			mHost.Invoke(() =>
			{
				THTileMapGroup map = DalviLin.GetGameplay().GetCurrentTileMapGroup();
				Vector2 hero = GameplayUtil.Hero().GetPosition();
				int column = (int)(hero.X / 16) + (hero.X < GameplayUtil.Room().GetPixelBoundsF().Center.X ? 4 : -4);
				int top = (int)(hero.Y / 16);
				THTileFlags[] saved = new THTileFlags[map.mHeightTiles - top];
				try
				{
					for (int y = top; y < map.mHeightTiles; y++)
					{
						saved[y - top] = map.mCollisionTiles[y * map.mWidthTiles + column].mFlags;
						map.mCollisionTiles[y * map.mWidthTiles + column].mFlags = THTileFlags.FLAG_NONE;
					}
					THAINPC walker = (THAINPC)CreateEnemy("RuleTestWalker", new Vector2(column * 16 + 8, hero.Y - 8));
					Vector2 closest;
					THPathFindingResults results = walker.RequestLocomote(hero, out closest);
					Assert.False(results.HasFlag(THPathFindingResults.GOAL_FOUND));
				}
				finally
				{
					for (int y = top; y < map.mHeightTiles; y++)
					{
						map.mCollisionTiles[y * map.mWidthTiles + column].mFlags = saved[y - top];
					}
				}
			});
		}
	}
}
