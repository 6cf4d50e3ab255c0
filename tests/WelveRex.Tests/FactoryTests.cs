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
		/// <summary>
		/// RuleTestBlob appears twice, and the last entry (40 hit points) is the one built.
		/// RuleTestOrphan has no class, so it is never built.
		/// </summary>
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
				// Registered in the constructor, which xUnit runs for each test, so every test
				// sees the class and creator.
				THNPCFactory.AddDelegate("RuleTestBlobClass", (content, mapObject, data, position, flipH, flipV) => new THNPC(content, data, position));
				THWeaponFactory.AddDelegate("RuleTestSpecialGun", (content, data, spriteData, texture) => new SpecialWeapon(content, data));
				// Made-up paths: the loaders below read this XML, not placeholder content.
				RuleTestUtil.ProvideXml("RuleTest/NPCs.xml", typeof(THNPCSettings), NPCXml);
				RuleTestUtil.ProvideXml("RuleTest/GlitchNPCs.xml", typeof(THNPCSettings), GlitchNPCXml);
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
				// 40 comes from the second RuleTestBlob entry.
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
				// The orphan has data but no class, so Create gives null.
				Assert.Null(factory.Create(DalviLin.mGame.Content, null, "RuleTestOrphan", Vector2.Zero));
			});
		}

		// The corrupted copy of the data keeps its definition's class, so CorruptNPC (the glitch
		// ray's address glitch) builds the corrupted variant through that class.
		[Fact]
		public void CorruptedVariantIsBuiltThroughItsClass()
		{
			// Needs a game in play, since the NPCs are built with the gameplay's content.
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
				// GetWeapon returns the same instance each time for a name.
				Assert.Same(shared, factory.GetWeapon("RuleTestGun"));

				THWeapon own = factory.CreateWeapon(DalviLin.mGame.Content, "RuleTestGun");
				// CreateWeapon builds a new weapon with the same data.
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

				// The creator is registered under the weapon's name, so only RuleTestSpecialGun is
				// built by it.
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
	}
}
