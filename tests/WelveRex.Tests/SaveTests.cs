/*
 * Each test drives THSaveManager on the game thread through mHost.Invoke, then checks the file it
 * wrote from the test thread with plain file and XML calls. Every test uses its own file name or
 * slot, and FindSaveFile relies on that to locate files without knowing their subfolder. The file
 * tests save first so the file and its folders exist, then overwrite or inspect the bytes and load
 * them back. The remaining tests build a THSaveData in memory and check what survives rebuilding
 * or a trip through a slot.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// THSaveManager writes saves as AES-encrypted XML under the user's documents folder (in the
	/// fresh temp home set by GameHost) and reads them back. Files are looked up by name below the
	/// folder the game asks the system for, so only SavesGoUnderTheHomeFolder depends on where
	/// that is.
	/// </summary>
	[Collection("Game")]
	public class SaveTests
	{
		// Slot numbers past the game's own (0-2 normal, 3 speedrun).
		private const int TestSlot = 7;
		private readonly GameHost mHost;

		public SaveTests(GameHost host)
		{
			mHost = host;
		}

		private static string FindSaveFile(string fileName)
		{
			// Searches every folder below SavedGames; SingleOrDefault gives null if no file
			// matches and throws if two do, so file names must not be shared between tests.
			string root = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "SavedGames");
			return Directory.GetFiles(root, fileName, SearchOption.AllDirectories).SingleOrDefault();
		}

		[Fact]
		public void SavesGoUnderTheHomeFolder()
		{
			mHost.Invoke(() => DalviLin.mGame.GetSaveManager().SaveObject(new THSettingsData(), "RuleTestWhere.xml"));

			// Searches the temp home itself, so this fails if the save manager writes anywhere
			// outside it.
			Assert.NotNull(Directory.GetFiles(mHost.Home, "RuleTestWhere.xml", SearchOption.AllDirectories).SingleOrDefault());
		}

		[Fact]
		public void SavedObjectIsEncryptedAndReadsBack()
		{
			THSettingsData settings = new THSettingsData();
			// Values that differ from a new object's, so matching them after loading shows they
			// were stored rather than defaulted.
			settings.mKeyMappings.Add(new THKeyMapping(Keys.K, THInputActions.Jump));
			settings.mMusicVolume = 3;

			THSettingsData loaded = mHost.Invoke(() =>
			{
				DalviLin.mGame.GetSaveManager().SaveObject(settings, "RuleTestSettings.xml");
				return (THSettingsData)DalviLin.mGame.GetSaveManager().LoadObject(typeof(THSettingsData), "RuleTestSettings.xml");
			});

			byte[] bytes = File.ReadAllBytes(FindSaveFile("RuleTestSettings.xml"));
			// A readable XML file would contain its root element's opening tag.
			Assert.DoesNotContain("<THSettingsData", System.Text.Encoding.UTF8.GetString(bytes));
			// A length that is a whole number of 16-byte blocks matches AES's block size.
			Assert.Equal(0, bytes.Length % 16);
			Assert.NotNull(loaded);
			Assert.Equal(3, loaded.mMusicVolume);
			Assert.Equal(Keys.K, loaded.mKeyMappings.Single().mKey);
			Assert.Equal(THInputActions.Jump, loaded.mKeyMappings.Single().mAction);
		}

		[Fact]
		public void PlainXmlFileStillLoads()
		{
			mHost.Invoke(() => DalviLin.mGame.GetSaveManager().SaveObject(new THSettingsData(), "RuleTestPlain.xml"));
			string path = FindSaveFile("RuleTestPlain.xml");
			// File.Create truncates the saved file, leaving only unencrypted XML in its place.
			using (FileStream file = File.Create(path))
			{
				new XmlSerializer(typeof(THSettingsData)).Serialize(file, new THSettingsData { mMusicVolume = 5 });
			}

			THSettingsData loaded = mHost.Invoke(() =>
				(THSettingsData)DalviLin.mGame.GetSaveManager().LoadObject(typeof(THSettingsData), "RuleTestPlain.xml"));

			Assert.NotNull(loaded);
			Assert.Equal(5, loaded.mMusicVolume);
		}

		[Fact]
		public void MissingOrDamagedFileLoadsAsNull()
		{
			mHost.Invoke(() => DalviLin.mGame.GetSaveManager().SaveObject(new THSettingsData(), "RuleTestDamaged.xml"));
			// Seventeen bytes are neither whole 16-byte blocks nor XML, so the file can be read
			// neither way.
			File.WriteAllBytes(FindSaveFile("RuleTestDamaged.xml"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17 });

			mHost.Invoke(() =>
			{
				THSaveManager manager = DalviLin.mGame.GetSaveManager();
				// A name never saved loads as null rather than throwing.
				Assert.Null(manager.LoadObject(typeof(THSettingsData), "RuleTestNoSuchFile.xml"));
				Assert.Null(manager.LoadObject(typeof(THSettingsData), "RuleTestDamaged.xml"));
			});
		}

		// A held BackStab skill adds half to the multiplier once, however often the inventory is
		// rebuilt afterwards.
		[Fact]
		public void BackStabMultiplierHoldsAcrossRebuilds()
		{
			mHost.Invoke(() =>
			{
				THSaveData save = new THSaveData();
				save.Initialize();
				save.AcquireSkill(new THSkillData { mType = "BackStab", mName = "RuleTestBackStab" });
				// Rebuilds after the skill is held; 1.5 is the base of 1 plus the half the skill
				// adds.
				save.RebuildInventory();
				Assert.Equal(1.5f, save.GetBackStabMultiplier());
			});
		}

		[Fact]
		public void GameSaveRoundTripsThroughSlotAndDeleteEmptiesIt()
		{
			mHost.Invoke(() =>
			{
				THSaveData save = new THSaveData();
				save.Initialize();
				save.mNumDeaths = 4;
				save.mDifficulty = THDifficultySetting.HARD;
				save.mSaveRoom = "RuleTestRoom";
				save.mCheatsUsed = true;
				// mInfectionTime is never set here, so the -1 checked after loading is the value
				// the constructor left.
				save.mNPCSaveData.Add(new THNPCSaveData("Guard", 77) { mIsAlive = false, mStateValue = 2 });
				save.GetPassword(1).mEnabled = true;
				save.GetPassword(1).mPassword = "CUTSCENE1";

				THSaveManager manager = DalviLin.mGame.GetSaveManager();
				manager.SaveGame(save, TestSlot);
				THSaveData loaded = manager.LoadGame(TestSlot);

				Assert.NotNull(loaded);
				Assert.Equal(4, loaded.mNumDeaths);
				Assert.Equal(THDifficultySetting.HARD, loaded.mDifficulty);
				Assert.Equal("RuleTestRoom", loaded.mSaveRoom);
				Assert.True(loaded.mCheatsUsed);
				THNPCSaveData npc = loaded.mNPCSaveData.Single();
				Assert.Equal(77u, npc.mID);
				Assert.False(npc.mIsAlive);
				Assert.Equal(2, npc.mStateValue);
				Assert.Equal(-1, npc.mInfectionTime);
				Assert.True(loaded.mPasswords[1].mEnabled);
				Assert.Equal("CUTSCENE1", loaded.mPasswords[1].mPassword);

				// Deleting the slot leaves it empty again, so a later run starts without this
				// save.
				manager.DeleteGame(TestSlot);
				Assert.Null(manager.LoadGame(TestSlot));
			});
		}
	}
}
