using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Input;

namespace WelveRex.Tests
{
	/// <summary>
	/// Small aids for the rule tests. Every method here must run on the game thread.
	/// </summary>
	internal static class RuleTestUtil
	{
		/// <summary>
		/// Runs code with the given save as the game's current save, then puts the previous one back.
		/// </summary>
		public static T WithSave<T>(THSaveData save, Func<T> func)
		{
			THSaveData previous = DalviLin.mGame.GetCurrentSave();
			DalviLin.mGame.SetCurrentSave(save);
			try
			{
				return func();
			}
			finally
			{
				DalviLin.mGame.SetCurrentSave(previous);
			}
		}

		/// <summary>
		/// Holds keys in MonoGame's keyboard state (the list the SDL window fills) while func runs;
		/// no game frame runs meanwhile, so the game itself never sees them.
		/// </summary>
		public static T WithKeys<T>(Keys[] keys, Func<T> func)
		{
			List<Keys> list = GameHost.GetKeyList();
			List<Keys> saved = new List<Keys>(list);
			list.Clear();
			list.AddRange(keys);
			try
			{
				return func();
			}
			finally
			{
				list.Clear();
				list.AddRange(saved);
			}
		}

		/// <summary>
		/// Makes THXMLDataLoader answer the given path with data parsed from the given XML, as if
		/// the path were in the embedded content (its cache is consulted before the content).
		/// </summary>
		public static void ProvideXml(string path, Type type, string xml)
		{
			FieldInfo field = typeof(THXMLDataLoader).GetField("mXMLCache", BindingFlags.NonPublic | BindingFlags.Static);
			Dictionary<string, object> cache = (Dictionary<string, object>)field.GetValue(null);
			cache[path] = new XmlSerializer(type).Deserialize(new StringReader(xml));
		}

		/// <summary>
		/// Makes the packed sprite sheet of the given name answer with the given animations on the
		/// given texture (see SheetAnimation).
		/// </summary>
		public static void ProvideSpriteSheet(string sheet, string texture, params string[] animations)
		{
			ProvideXml("Content/Art/Sprites/Packed/" + sheet, typeof(THSpriteSheetData),
				"<THSpriteSheetData><mSpriteData mTextureName=\"" + texture + "\">" + string.Concat(animations) + "</mSpriteData></THSpriteSheetData>");
		}

		/// <summary>
		/// One animation of one square frame, its origin centred across and originY down, with a
		/// collision box over the frame.
		/// </summary>
		public static string SheetAnimation(string name, int size, int originY, bool looping = true)
		{
			return "<THSpriteAnimationData mName=\"" + name + "\" mIsLooping=\"" + (looping ? "true" : "false") + "\"><mCollisionList>" +
				"<THSpriteCollisionData mX=\"" + -size / 2 + "\" mY=\"" + -originY + "\" mWidth=\"" + size + "\" mHeight=\"" + size + "\"/></mCollisionList>" +
				"<THFrameData mWidth=\"" + size + "\" mHeight=\"" + size + "\" mUVWidth=\"" + size + "\" mUVHeight=\"" + size + "\" mOriginX=\"" + size / 2 + "\" mOriginY=\"" + originY + "\"/></THSpriteAnimationData>";
		}
	}
}
