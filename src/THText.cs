/*
 * Stores localized text as a list of entries plus a lookup keyed by upper-cased key, which makes
 * lookups ignore case. Initialize rebuilds the lookup from mEntries, so entries placed in the list
 * directly are found by GetText only after Initialize runs.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.Xml.Serialization;


namespace WelveRex
{
    public class THTextEntry
    {
        public string mKey;
        public string mText;

        public THTextEntry(string key, string value)
        {
            mKey = key;
            mText = value;
        }
    }

    public class THTextLanguage
    {
        public List<THTextEntry> mEntries;

        private Dictionary<string, string> mTextDictionary;

        public THTextLanguage()
        {
            mEntries = new List<THTextEntry>();
            mTextDictionary = new Dictionary<string, string>();
        }

        internal void Initialize()
        {
            mTextDictionary = new Dictionary<string, string>();

            foreach (THTextEntry entry in mEntries)
            {
                // Keys are upper-cased in place on the entries themselves, and a later duplicate
                // key overwrites the earlier text.
                entry.mKey = entry.mKey.ToUpperInvariant();
                mTextDictionary[entry.mKey] = entry.mText;
            }
        }

        internal void AddEntry(string key, string value)
        {
            mEntries.Add(new THTextEntry(key, value));
            // Unlike Initialize, this stores the key as given. Lookups upper-case their argument,
            // so a mixed-case key is found only after Initialize normalizes mEntries.
            mTextDictionary[key] = value;
        }

        internal void Add(THTextLanguage other)
        {
            mEntries.AddRange(other.mEntries);

            foreach (KeyValuePair<string, string> entry in other.mTextDictionary)
            {
                // When both languages have the same key, the other language's text wins.
                mTextDictionary[entry.Key] = entry.Value;
            }
        }

        public bool ContainsKey(string key)
        {
            key = key.ToUpperInvariant();

            return (mTextDictionary.ContainsKey(key));
        }

        public string GetText(string key)
        {
            string upper = key.ToUpperInvariant();

            if (mTextDictionary.ContainsKey(upper))
            {
                return (mTextDictionary[upper]);
            }
            else
            {
                // A missing key and an entry with empty text both return "", so use ContainsKey to
                // tell them apart.
                return ("");
            }
        }

        public bool SetText(string key, string value)
        {
            string upper = key.ToUpperInvariant();

            if (mTextDictionary.ContainsKey(upper))
            {
                // Only the lookup changes, not mEntries, so a later Initialize restores the
                // original text. An unknown key is not added and returns false.
                mTextDictionary[upper] = value;
                return (true);
            }
            else
            {
                return (false);
            }
        }
    }
}
