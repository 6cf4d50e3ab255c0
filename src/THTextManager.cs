using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using LumenWorks.Framework.IO.Csv;
using IonicZip = Ionic.Zip;

namespace WelveRex
{
    /// <summary>
    /// Holds one THTextLanguage per THLanguageOption and answers text lookups for the current
    /// language unless a language is passed explicitly.
    /// </summary>
    public class THTextManager
    {
        private Dictionary<THLanguageOption, THTextLanguage> mLanguageDictionary;
        private THLanguageOption mCurrentLanguage;

        public THTextManager()
        {
            mLanguageDictionary = new Dictionary<THLanguageOption, THTextLanguage>();
            // Every enum value gets an empty table up front, so lookups and the exports can index
            // any language without a missing-key exception.
            foreach(THLanguageOption language in Enum.GetValues(typeof(THLanguageOption)))
            {
                mLanguageDictionary[language] = new THTextLanguage();
            }
        }

        public void AddLanguage(THLanguageOption language, THTextLanguage textLanguage)
        {
            // Replaces the whole table for that language, dropping any entries already loaded into
            // it.
            mLanguageDictionary[language] = textLanguage;
        }

        public void SetCurrentLanguage(THLanguageOption language)
        {
            mCurrentLanguage = language;
           
        }

        // Get language values from CSV
        //  Rows of the .CSV represent keys, and the value in that row's Nth column corresponds to the key with the Nth language.
        public void AddCSVFile(string fileName)
        {
            Stream stream = null;
            THDebug.Print(THLogPriority.INFO, "Attempting to add CSV file " + fileName);

            // The content zip embedded in the assembly is the only source read here; no file on
            // disk is consulted.
            string[] resourceNames  = DalviLin.mGame.GetType().Assembly.GetManifestResourceNames();
            Stream zipMemoryStream = DalviLin.mGame.GetType().Assembly.GetManifestResourceStream("WelveRex.EmbeddedContent.Content.zip");
            if(zipMemoryStream != null) { 
                THDebug.Print("Successfully retrieved zip file from resource stream.");
                using(var zipFile = IonicZip.ZipFile.Read(zipMemoryStream))
                {
                    // remove the "Content/" prefix that the XNA Content pipeline expects
                    string entryFileNameKey = fileName;
                    // Zip entries are stored without the "Content/" prefix, so
                    // "Content/Text/Menu.csv" is looked up as "Text/Menu.csv".
                    if(fileName.StartsWith("Content/"))
                    {
                        entryFileNameKey = fileName.Substring("Content/".Length);
                    }

                    THDebug.Print("calling zipFile.EntryFileNames.Contains()");
                    if(zipFile[entryFileNameKey] != null)
                    {
                        stream = new MemoryStream();
                        IonicZip.ZipEntry ze = zipFile[entryFileNameKey];
                        THDebug.Print("calling zipEntry.Extract()");
                        // The entry is fully extracted into memory and rewound before the zip is
                        // disposed, so the CSV reader never touches the zip.
                        ze.Extract(stream);
                        stream.Seek(0, SeekOrigin.Begin);
                    }
                }
            }

            // If the resource or the entry is missing, stream is still null here and constructing
            // the reader throws.
            StreamReader streamReader = new StreamReader(stream);

            // Takes the first row as headers, with a comma delimiter, double-quote quoting and
            // escaping, '#' comment lines and no trimming.
            CsvReader csvReader = new CsvReader(streamReader, true, ',', '"', '"', '#', ValueTrimmingOptions.None);
            int numColumns = csvReader.FieldCount;
            string[] headerRow = csvReader.GetFieldHeaders();
            THLanguageOption[] columnsToLanguageOptions = new THLanguageOption[headerRow.Length];
            // Start this at 1 so we're skipping the "Key" column in the CSV
            for(int i = 1; i < (int)numColumns; ++i)
            {
                string languageString = headerRow[i];
                // If we can't successfully parse this language option then we'll get an exception here.
                THLanguageOption currentLanguage = (THLanguageOption)Enum.Parse(typeof(THLanguageOption), languageString, true);
                columnsToLanguageOptions[i] = currentLanguage;
            }

            // Now iterate over each line of the .CSV
            while(csvReader.ReadNextRecord())
            {
                // Column 0 holds the key, and every other column adds that key's value to its
                // language's table.
                string key = csvReader[0];

                // Start this at 1 so we're skipping the "Key" column in the CSV
                for(int i = 1; i < (int)numColumns; ++i)
                {
                    THLanguageOption currentLanguage = columnsToLanguageOptions[i];
                    string value = csvReader[i];
                    // A language absent from the CSV's header row gets no entry for this key.
                    mLanguageDictionary[currentLanguage].AddEntry(key, value);
                }
            }

            csvReader.Dispose();
            streamReader.Dispose();
            stream.Dispose();
        }

        /// <summary>
        /// Looks up the key in the current language.
        /// </summary>
        internal bool ContainsKey(string key) {
            return ContainsKey(mCurrentLanguage, key);
        }

        internal bool ContainsKey(THLanguageOption language, string key) {
            if(mLanguageDictionary.ContainsKey(language)) 
            {
                // The upper-cased string is discarded, so the lookup uses the key exactly as
                // passed.
                key.ToUpperInvariant();
                return mLanguageDictionary[language].ContainsKey(key); 
            }
            return false;
        }

        internal string GetText(string key) {
            return GetText(mCurrentLanguage, key);
        }

        internal string GetText(THLanguageOption language, string key) {
            if(mLanguageDictionary.ContainsKey(language)) 
            { 
                return mLanguageDictionary[language].GetText(key); 
            }
            // An unknown language yields an empty string rather than null.
            return "";
        }

        internal bool SetText(string key, string value) {
            return SetText(mCurrentLanguage,key,value);
        }

        internal bool SetText(THLanguageOption language, string key, string value) {
            if(mLanguageDictionary.ContainsKey(language)) 
            { 
                return mLanguageDictionary[language].SetText(key,value); 
            }
            return false;
        }

        /// <summary>
        /// Adds the same value to every language, which is useful for text that must read the same
        /// in all of them.
        /// </summary>
        internal void AddEntry(string key, string value) {
            foreach(THLanguageOption language in mLanguageDictionary.Keys)
            {
                mLanguageDictionary[language].AddEntry(key, value);
            }
        }


        #region Export to CSV methods

        /*
         * This set of methods is intended to be run over a valid set of .CSV and Cutscene.XML files
         * It will output a new .CSV file containing all keys used in each cutscene, where each row is an entry in that cutscene 
         *  in the order specified by the XML.
         * Then the translator can work off of that to know which lines must be translated per cutscene.
         */
        internal void ExportDialogueCSV(List<THCutsceneData> cutscenes, string outputPath)
        {
            List<string> textKeyList = new List<string>();
            foreach(THCutsceneData cutscene in cutscenes)
            {
                foreach(THCutsceneEventData eventData in cutscene.mEvents)
                {
                    if(eventData.mType == THCutsceneEventType.DIALOGUE)
                    {
                        List<THCutscenePage> pageData = (eventData as THCutsceneDialogueEventData).mPages;
                        foreach(THCutscenePage page in pageData)
                        {
                            textKeyList.Add(page.mTextKey);
                        }
                    }
                }
            }
            // Column order in both exports follows the enum's declaration order, so a file written
            // here can be read back by AddCSVFile.
            TextWriter tw = new StreamWriter(outputPath);
            THLanguageOption[] languageList = (THLanguageOption[])Enum.GetValues(typeof(THLanguageOption));

            tw.Write("Key");
            // The header uses the enum names, which Enum.Parse in AddCSVFile accepts on reimport.
            foreach(string language in Enum.GetNames(typeof(THLanguageOption)))
            {
                tw.Write(","+language);
            }
            tw.Write('\n');

            // A key is written once for every dialogue page that uses it, so keys repeated across
            // cutscenes produce repeated rows.
            for(int i = 0; i < textKeyList.Count; ++i)
            {
                string textKey = textKeyList[i];
                tw.Write(textKey);
                for(int j = 0; j < languageList.Length; ++j)
                {
                    THLanguageOption language = languageList[j];
                    string textEntry = mLanguageDictionary[language].GetText(textKey);
                    // We don't allow the actual null value to be stored so that we have a predictable behavior.
                    if(textEntry == null)
                    {
                        textEntry = "";
                    }
                    else 
                    {
                        // This is intended to satisfy the escaping rules for .CSV files.
                        textEntry = textEntry.Replace("\"", "\"\"");
                    }
                    tw.Write(",\"" + textEntry + "\"");
                }
                tw.Write('\n');
            }

            tw.Close();
        }

        internal void ExportCSV(string outputPath)
        {
            TextWriter tw = new StreamWriter(outputPath);
            THLanguageOption[] languageList = (THLanguageOption[])Enum.GetValues(typeof(THLanguageOption));

            // HEADER ROW
            tw.Write("Key");
            foreach(string language in Enum.GetNames(typeof(THLanguageOption)))
            {
                tw.Write(","+language);
            }
            tw.Write('\n');

            // Rows come from the English table's entries in their stored order, so keys that exist
            // only in other languages are not exported.
            THTextLanguage english = mLanguageDictionary[THLanguageOption.English];
            for(int i = 0; i < english.mEntries.Count; ++i)
            {
                // This gets us a key in the right order no matter what.
                // Since English is the only guaranteed country, we'll use it for our key.
                string key = english.mEntries[i].mKey;
                tw.Write(key);
                for(int j = 0; j < languageList.Length; ++j)
                {
                    THLanguageOption language = languageList[j];
                    string textEntry = mLanguageDictionary[language].GetText(key);
                    // We don't allow the actual null value to be stored so that we have a predictable behavior.
                    if(textEntry == null)
                    {
                        textEntry = "";
                    }
                    else 
                    {
                        // This is intended to satisfy the escaping rules for .CSV files.
                        textEntry = textEntry.Replace("\"", "\"\"");
                    }
                    tw.Write(",\"" + textEntry + "\"");
                }
                tw.Write('\n');
            }

            tw.Close();
        }

        #endregion
    }
}
