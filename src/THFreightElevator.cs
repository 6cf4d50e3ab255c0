/*
 * Adapts the exterior door to freight elevators. The prompt needs power on top of the base subtype
 * rule, always reads as enter, and starts a THFreightElevatorTransition UI state. Drawing is the
 * cropped sliding panel without glow or pixel snapping. It is done either in the background pass
 * or after the foreground, as SetDrawInFront chooses.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THFreightElevator : THExteriorDoor
    {
        private bool mDrawInFront;

        internal override THButtonPromptDetectionType GetButtonPromptDetectionType()
        {
            // An unpowered elevator shows no prompt at all; when powered, the base subtype rules
            // still apply.
            if (mPowerOn)
            {
                return base.GetButtonPromptDetectionType();
            }
            return THButtonPromptDetectionType.NONE;
        }

        internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
        {
            text = "PROMPT_ENTER";
            action = THInputActions.Up;

            positioningType = THButtonPromptPositioningType.ABOVE_OBJECT;
            offset = new Vector2(0, 8);
        }

        internal void SetDrawInFront(bool onoff)
        {
            mDrawInFront = onoff;
        }

        internal override bool OnButtonPrompt(THInputActions action)
        {
            if (action == THInputActions.Up)
            {
                THHero hero = DalviLin.GetGameplay().GetHero();
                // Unlike the base door, there is no cooldown or pause check, and the state is not
                // set to WAIT_FOR_TRANSITION.
                if (hero.GetStateType() == THHeroStates.IDLE)
                {
                    THFreightElevatorTransition state = new THFreightElevatorTransition(this, hero);
                    DalviLin.mGame.AddUIState(state);
                    return true;
                }
            }
            return false;
        }

        public THFreightElevator(THMapObject mapObject, ContentManager content, THWorldLayerType groupType) : base(mapObject, content, groupType)
        {
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }

        private void DrawInternal(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            effect = DalviLin.mGame.GetSpriteEffect();
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

            BlendState blendState = DalviLin.mGraphics.GetBlendState(THRenderType.Alpha);

            spriteBatch.Begin(SpriteSortMode.Deferred, blendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);

            Vector2 origin = mSprite.GetOrigin();
            Texture2D atlas = ((THSprite)mSprite).GetTexture();
            RectangleF sourceRect = (RectangleF)((THSprite)mSprite).GetCurrentFrame().GetSourceRect();
            // Always crops to the visible panel height, whatever subtype the map gives.
            sourceRect.Height = mHeightPixels;
            spriteBatch.Draw(atlas, mPosition, sourceRect, mSprite.GetTint(), mSprite.GetAngle(), origin, 1.0f, mSprite.GetFlip(), 0.0f);

            spriteBatch.End();
        }

        public override void DrawPostFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // mDrawInFront picks exactly one of the two passes, so the elevator is drawn once per
            // frame.
            if (mDrawInFront)
            {
                DrawInternal(spriteBatch, camera, effect);
            }
        }

        public override void DrawBG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (!mDrawInFront)
            {
                DrawInternal(spriteBatch, camera, effect);
            }
        }
    }
}
