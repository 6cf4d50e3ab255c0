/*
 * Holds one named light's on/off state, serialized as XML attributes mName and mOnOff.
 */
namespace WelveRex
{
    public class THSpriteLightSaveData
    {
        public THSpriteLightSaveData()
        {
        }

        [System.Xml.Serialization.XmlAttribute("mName")]
        public string mName;

        [System.Xml.Serialization.XmlAttribute("mOnOff")]
        public bool mOnOff;
    }
}
