using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// Something a quake can shake (THGudAnna): it trembles by an offset and may break loose.
    /// </summary>
    internal interface ITHShakeable
    {
        bool CanShakeLoose();
        void SetShakeOffset(Vector2 offset);
    }
}
