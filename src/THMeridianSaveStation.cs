using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;



namespace WelveRex
{
    /// <summary>
    /// A save station that is placed but can never be used: it is disabled, shows no prompt,
    /// refuses to save and draws nothing.
    /// </summary>
    class THMeridianSaveStation : THApocalypseSaveStation
    {
        public THMeridianSaveStation(THMapObject mapObject, ContentManager content, RectangleF bounds)
            : base(bounds.GetBottomCenter())
        {
            mMapObject = mapObject;

            // Set up some data
            mSaveStationBounds = new THCollidable(bounds);
            // With no detection type, the hero near the station never gets a button prompt.
            mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;
 
            // It starts disabled and nothing in this class turns it back on.
            SetEnabled(false);
        }

        // Override the OnButtonPrompt, as we don't want to trigger any user-based
        // disabling of the hero, or any save point loading of map.
        override internal bool OnButtonPrompt(THInputActions action)
        {
            return false;
        }

        // Override the normal save, as we don't want to be able to save.
        override internal bool Save(THCharacter character)
        {
            return false;
        }

        /// <summary>
        /// Left empty so the base station's per-frame logic never runs.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
        }

        public override void  DrawBG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Draw nothing.  This will make the visual parts of the temple invisible.
        }
    }
}
