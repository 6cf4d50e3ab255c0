/*
 * Writes game objects as XML files in a per-player folder under the user's Personal directory, and
 * reads them back, with save slots named "Save<index>.sav". SaveObject always writes through an
 * AES encrypting stream. LoadObject first tries plain XML and only on failure retries through the
 * matching AES decryptor, so it accepts both plain and encrypted files. SaveGame, LoadGame and
 * DeleteGame build the slot file name and hand off the work. SaveObject, LoadObject and DeleteGame
 * each rebuild the same folder chain, so a change to it must be made in all three.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.Security.Cryptography;

namespace WelveRex
{
	internal class THSaveManager
	{
		public const int NUM_NORMAL_SAVES = 3;
		/// <summary>
		/// SPEEDRUN_SAVE equals NUM_NORMAL_SAVES, so with SaveGame's naming the speedrun slot's
		/// file is "Save3.sav".
		/// </summary>
		public const int SPEEDRUN_SAVE = 3;

		private static THSaveResult mSaveResult;
		private static THSaveResult mLoadResult;
		public static bool mSaveResultDirty;
		public static bool mLoadResultDirty;

		public static UInt64 mRequiredBlocks;

		public THSaveManager() {}

		public static THSaveResult GetSaveResult()
		{
			return mSaveResult;
		}

		public static THSaveResult GetLoadResult()
		{
			return mLoadResult;
		}

		public static void ClearResults()
		{
			mSaveResult = THSaveResult.Ok;
			mSaveResultDirty = false;
			mLoadResult = THSaveResult.Ok;
			mLoadResultDirty = false;
		}
		
		public static void DisplayOutOfSpaceDialog()
		{
		}

		internal void SaveObject(object saveData, string fileName)
		{
			using (MemoryStream memory = new MemoryStream())
			{
				// The serializer is built from the runtime type, so a derived object is written
				// with its own members, and LoadObject must be given that same type to read it
				// back.
				XmlSerializer writer = new XmlSerializer(saveData.GetType());
				AesCryptoServiceProvider algorithm = new AesCryptoServiceProvider();
				byte[] key = new byte[16]; // placeholder key
				byte[] iv = new byte[16]; // placeholder iv

				ICryptoTransform encryptor = algorithm.CreateEncryptor(key, iv);

				CryptoStream cryptostream = new CryptoStream(memory, encryptor, CryptoStreamMode.Write);

				writer.Serialize(cryptostream, saveData);
				
				// Closing the crypto stream writes the final padded AES block and also closes the
				// memory stream. ToArray still works on a closed MemoryStream, but taking the
				// bytes before this call would lose the last block.
				cryptostream.Close();

				byte[] output = memory.ToArray();
				
				// Code to write to the file system (e.g. BinaryWriter)

				string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);

				path = Path.Combine(path, "SavedGames");
				path = Path.Combine(path, "AxiomVerge2");
				path = Path.Combine(path, "Saves");
				path = Path.Combine(path, "Player1");

				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}

				// FileMode.Create truncates an existing file, so saving to a used slot replaces
				// its whole contents.
				BinaryWriter binw = new BinaryWriter(File.Open(Path.Combine(path, fileName), FileMode.Create));

				binw.Write(output);

				binw.Close();
			}
		}

		public object LoadObject(System.Type type, string fileName)
		{
			object result = null;

			THDebug.Print(THLogPriority.INFO, "Attempting to load " + fileName);

			bool success = true;

			string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
			path = Path.Combine(path, "SavedGames");
			path = Path.Combine(path, "AxiomVerge2");
			path = Path.Combine(path, "Saves");
			path = Path.Combine(path, "Player1");
			path = Path.Combine(path, fileName);

			if (File.Exists(path))
			{
				int numRead = 0;
				// The file is read with one Read call into a 1,048,576-byte buffer, so at most
				// that many bytes are taken, and numRead holds how many actually arrived.
				byte[] store = new byte[1048576];

				using (BinaryReader binr = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read)))
				{
					numRead = binr.Read(store, 0, store.Length);
				}

				if (numRead > 0)
				{
					MemoryStream memory = new MemoryStream(store, 0, numRead);
					// Plain XML is tried first. Any exception, including the one thrown when the
					// bytes are AES ciphertext, drops through to the decrypting path below.
					try
					{
						XmlSerializer reader = new XmlSerializer(type);
						result = reader.Deserialize(memory);
					}
					catch (Exception)
					{
						memory.Close();

						THDebug.Print(THLogPriority.INFO, "Couldn't deserialize xml; attempting to decrypt.");

						// A fresh stream over the same bytes is needed because the failed attempt
						// advanced the first stream's position and that stream has just been
						// closed.
						memory = new MemoryStream(store, 0, numRead);

						XmlSerializer reader = new XmlSerializer(type);

						AesCryptoServiceProvider algorithm = new AesCryptoServiceProvider();
						byte[] key = new byte[16]; // placeholder key
						byte[] iv = new byte[16]; // placeholder iv

						ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv);

						CryptoStream cryptostream = new CryptoStream(memory, decryptor, CryptoStreamMode.Read);
						try
						{
							result = reader.Deserialize(cryptostream);
						}
						catch (Exception e)
						{
							// A failure here is only logged, so result stays null and the caller
							// gets null, just as for a missing file.
							THDebug.PrintException(THLogPriority.FATAL, "Error deserializing encrypted stream.", e);
						}

						cryptostream.Close();

						memory.Close();
					}

					THDebug.Print(THLogPriority.INFO, "Done loading " + fileName);
				}
				else
				{
					// An empty file takes the same path as a missing one: null is returned and the
					// "doesn't exist" message is logged.
					success = false;
				}
			}
			else
			{
				success = false;
			}

			if (!success)
			{
				THDebug.Print(THLogPriority.INFO, "Load Game:  File " + fileName + " doesn't exist.");
			}

			return result;
		}

		internal void SaveGame(THSaveData saveData, int index)
		{
			string fileName = "Save" + index + ".sav";

			THDebug.Print(THLogPriority.INFO, "Attempting to save " + fileName);

			// PreSave runs before serialization, so anything it prepares on saveData is part of
			// the written XML.
			saveData.PreSave();

			SaveObject(saveData, fileName);
		}

		public THSaveData LoadGame(int index)
		{
			string fileName = "Save" + index + ".sav";

			// The cast turns a null from LoadObject into a null THSaveData, so a missing, empty or
			// unreadable slot yields null rather than an exception.
			return ((THSaveData)LoadObject(typeof(THSaveData), fileName));
		}

		internal void DeleteGame(int index)
		{
			string fileName = "Save" + index + ".sav";

			THDebug.Print(THLogPriority.INFO, "Attempting to delete " + fileName);

			string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
			path = Path.Combine(path, "SavedGames");
			path = Path.Combine(path, "AxiomVerge2");
			path = Path.Combine(path, "Saves");
			path = Path.Combine(path, "Player1");
			path = Path.Combine(path, fileName);

			if (File.Exists(path))
			{
				File.Delete(path);
				THDebug.Print(THLogPriority.INFO, "Deleted " + fileName + ".");
			}
		}
	}
}
