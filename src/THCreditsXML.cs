/*
 * Holds the deserialized credits data: a list of sections read from repeated THCreditSection
 * elements. Initialize passes the call on to each section and does nothing when no sections were
 * read.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace WelveRex
{
    public class THCreditsXML
    {
        [XmlElement("THCreditSection")]
        public List<THCreditSection> mSections;

        public string mLanguage = "English";
        
        internal void Initialize()
        {
            if (mSections != null)
            {
                foreach (THCreditSection section in mSections)
                {
                    section.Initialize();
                }
            }
        }
    }
}
