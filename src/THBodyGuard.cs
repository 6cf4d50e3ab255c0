/*
 * A stationary guard who offers one talk prompt until its dialogue key point is recorded, turns to
 * face a nearby hero, and is hidden once a later story key point is set. Pressing Up at the prompt
 * disables the prompt, records the key point and pushes the matching cutscene as a UI state.
 * Prompt detection is reported as NONE whenever the sprite is hidden.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THBodyGuard))]
    class THBodyGuard : THNPC
    {
        /// <summary>
        /// The hero must be closer than this many pixels before the guard turns toward them.
        /// </summary>
        const float FACE_HERO_RANGE = 96.0f;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("BodyGuard", Create);
        }

        public static THNPC Create(ContentManager content,
                                         THMapObject mapObject,
                                         THNPCData npcData,
                                         Vector2 position,
                                         bool flipH,
                                         bool flipV)
        {
            return new THBodyGuard(content, npcData, mapObject, position);
        }

        public THBodyGuard(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position)
            : base(content, npcData, position, mapObject)
        {
            mSprite.PlayAnimation("Idle", true);

            // The prompt is enabled only while the dialogue has not been recorded in the save, so
            // it never comes back after the talk.
            if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_BodyGuardCold"))
            {
                mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_IN_FRONT_OF_HERO;
            }
        }

        internal override THButtonPromptDetectionType GetButtonPromptDetectionType()
        {
            // A guard hidden by OnRoomEnter must not offer a prompt, so visibility overrides the
            // stored detection type.
            if (mSprite.GetVisible())
            {
                return base.GetButtonPromptDetectionType();
            }

            return THButtonPromptDetectionType.NONE;
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // After the intro landing has been completed, the guard still exists but is no longer
            // drawn or promptable.
            if (DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_IntroLanding"))
            {
                mSprite.SetVisible(false);
            }
        }

        internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
        {
            // No prompt text is given; only the Up action and the above-object placement are set.
            text = null;
            action = THInputActions.Up;
            positioningType = THButtonPromptPositioningType.ABOVE_OBJECT;
            offset = Vector2.Zero;
        }

        internal override Vector2 GetMouthPosition()
        {
            Vector2 pos = mPosition;
            pos.Y -= 34.0f;
            return pos;
        }

        internal override bool OnButtonPrompt(THInputActions action)
        {
            if (action == THInputActions.Up &&
                !DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_BodyGuardCold"))
            {
                // The prompt is switched off and the key point recorded before the cutscene
                // starts. The key point uses the same name that the constructor and this check
                // test, so the talk cannot be started twice.
                mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;
                DalviLin.mGame.GetCurrentSave().AddKeyPoint("DLG_BodyGuardCold");
                THCutsceneState cs = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_BodyGuardCold", DalviLin.GetGameplay().GetContent(), null);
                DalviLin.mGame.AddUIState(cs);
                // Returning true reports the input as handled. Any other action, or a second press
                // after the key point exists, returns false.
                return true;
            }
            return false;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            THHero hero = DalviLin.GetGameplay().GetHero();

            if (hero != null)
            {
                Vector2 heroPos = hero.GetPosition();
                // Outside this range the guard keeps its last facing.
                if ((heroPos - mPosition).Length() < FACE_HERO_RANGE)
                {
                    if (heroPos.X <= mPosition.X)
                    {
                        SetFacing(THFacingDirs.Left);
                    }
                    else
                    {
                        SetFacing(THFacingDirs.Right);
                    }
                }
            }

            mSprite.SetFacing(mFacing);

            base.UpdateInternal(elapsedFrames);
        }
    }
}
