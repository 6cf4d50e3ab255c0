/*
 * Loads XML data objects with XmlSerializer, either from an entry in the zip embedded in the game
 * assembly or from a file path. Results can be kept in a static cache keyed by the path string.
 * Serialize writes an object back to a file path.
 */
using System;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using IonicZip = Ionic.Zip;

namespace WelveRex
{
    public class THXMLDataLoader
    {
        //A singleton cache to store common objects
        private static readonly Dictionary<string, object> mXMLCache = new Dictionary<string, object>(256);

        public static void ClearCache() {
            mXMLCache.Clear();
        }

        public static object Deserialize(string xmlFile, Type objectDataType)
        {
            // The default path reads from the embedded zip and uses the cache.
            return Deserialize( xmlFile, objectDataType, true,true);
        }
        
        /**
         * Deserialize a xml file, but don't check or use the cache.
         */
        public static object DeserializeUncached(string xmlFile, Type objectDataType)
        {
            // Still reads from the embedded zip, but always parses fresh and stores nothing.
            return Deserialize( xmlFile, objectDataType, true,false);
        }
        public static object Deserialize(string xmlFile, Type objectDataType, bool useRelativePath, bool useCache)
        {
            // return cached XML immediately
            if(useCache && mXMLCache.ContainsKey(xmlFile)) {
                return mXMLCache[xmlFile];
            }

            THDebug.PrintVerbose(THLogPriority.DEBUG, "Deserializing XML " + xmlFile);
            XmlSerializer deserializer = new XmlSerializer(objectDataType);

            TextReader tr ;
            Stream stream = null;
            if(useRelativePath)
            {
                string[] resourceNames = DalviLin.mGame.GetType().Assembly.GetManifestResourceNames();
                Stream zipMemoryStream = DalviLin.mGame.GetType().Assembly.GetManifestResourceStream("WelveRex.EmbeddedContent.Content.zip");
                if(zipMemoryStream != null) { 
                    THDebug.Print("Successfully retrieved zip file from resource stream.");
                    using(var zipFile = IonicZip.ZipFile.Read(zipMemoryStream))
                    {
                        // remove the "Content/" prefix that the XNA Content pipeline expects
                        string entryFileNameKey = xmlFile;
                        if(xmlFile.StartsWith("Content/"))
                        {
                            // Zip entries are stored without the content root, so
                            // "Content/Data/a.xml" is looked up as "Data/a.xml".
                            entryFileNameKey = xmlFile.Substring("Content/".Length);
                        }

                        THDebug.Print("calling zipFile.EntryFileNames.Contains()");
                        if(zipFile[entryFileNameKey] != null)
                        {
                            stream = new MemoryStream();
                            IonicZip.ZipEntry ze = zipFile[entryFileNameKey];
                            THDebug.Print("calling zipEntry.Extract()");
                            // The entry is extracted into memory and rewound, because the zip is
                            // closed when the using block ends.
                            ze.Extract(stream);
                            stream.Seek(0, SeekOrigin.Begin);
                        }
                    }
                }

                tr = new StreamReader(stream);
            } else {
                // Without the relative-path flag, the name is read as a file system path.
                tr = new StreamReader(xmlFile);
            }
            
            object result = deserializer.Deserialize(tr);
            if(useCache) {
                // The object is cached before the readers are disposed; it does not depend on
                // them.
                mXMLCache[xmlFile] = result;
            }
            tr.Dispose();
            
            if(stream != null) {
                stream.Dispose();
            }

            return result;
        }

        public static void Serialize(string xmlFile, object aObjectData)
        {
            XmlSerializer serializer = new XmlSerializer(aObjectData.GetType());
            // StreamWriter creates or overwrites the file.
            TextWriter tw = new StreamWriter(xmlFile);
            serializer.Serialize(tw, aObjectData);
            tw.Close();
        }
    }

}
