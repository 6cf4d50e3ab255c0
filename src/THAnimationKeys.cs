using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// A float value at frame mT of an animation channel, read from XML.
    /// </summary>
    public class THFloatKey
    {
        public float mVal;
        public float mT;
    }

    /// <summary>
    /// A Vector2 value at frame mT of an animation channel, read from XML.
    /// </summary>
    public class THVector2Key
    {
        public Vector2 mVal;
        public float mT;
    }

    /// <summary>
    /// A bool value holding from frame mT of an animation channel, read from XML.
    /// </summary>
    public class THBoolKey
    {
        public bool mVal;
        public float mT;
    }
}
