/*
 * Implements the deformed Indra boss, which wounds itself with its own melee weapon every 120
 * frames. Thirty frames after it starts updating, it queues the reveal cutscene if the save has
 * not yet completed it. Until that cutscene is completed, TakeDamage reports WOUNDED without
 * passing any damage on. On death it records a speedrun checkpoint and queues the defeat cutscene
 * once per save, and its Draw shades the sprite by missing health, damage flash and death
 * progress.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THDeformedIndra))]
    class THDeformedIndra : THBoss
    {
        /// <summary>
        /// Delay before the reveal cutscene check, and the interval between self-inflicted hits.
        /// </summary>
        private const float CUTSCENE_PAUSE_FRAMES = 30;
        private const float DAMAGE_PERIOD = 120;

        private float mDamageTicks = DAMAGE_PERIOD;
        private float mCutsceneTicks = CUTSCENE_PAUSE_FRAMES;
        private bool mWasAttacked = false;
        /// <summary>
        /// Cleared after the first cutscene check, so the reveal is checked at most once per
        /// instance.
        /// </summary>
        private bool doCutscene = true;
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("DeformedIndra", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THDeformedIndra(content, npcData, position, flipH);
        }

        public THDeformedIndra(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position, null)
        {
            mSprite.SetPosition(position);
            if (flipH)
            {
                mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
            }
            mSprite.PlayAnimation("DeformedIndraIdle", true);
        }

   public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            string cutsceneName = "DIALOGUE_DeformedIndraReveal_COMPLETED";
            // Until the reveal dialogue is completed, every hit, including the periodic self-hit,
            // is reported as WOUNDED and never reaches the base damage logic.
            if (DalviLin.mGame.GetCurrentSave().IsCompleted(cutsceneName))
            {
                // Only hits from weapons other than the boss's own melee weapon set mWasAttacked.
                if (weapon != mMeleeWeapon)
                {
                    mWasAttacked = true;
                }
                return base.TakeDamage(weapon, attacker, ref collisionResults);
            }

            return THDamageResult.WOUNDED;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mIsDying)
            {
                if (doCutscene)
                {
                    mCutsceneTicks -= elapsedFrames;
                    if (mCutsceneTicks <= 0)
                    {
                        string cutsceneName = "DIALOGUE_DeformedIndraReveal";
                        if (!DalviLin.mGame.GetCurrentSave().IsCompleted(cutsceneName))
                        {
                            THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(cutsceneName, DalviLin.GetGameplay().GetContent(), null);
                            // A null result from the cutscene factory is skipped.
                            if (cutscene != null)
                            {
                                DalviLin.mGame.AddUIState(cutscene);
                            }
                        }
                        doCutscene = false;
                    }
                }

                // The timer runs even before the reveal is completed, but those self-hits are
                // absorbed by the guard in TakeDamage.
                mDamageTicks -= elapsedFrames;
                if (mDamageTicks <= 0)
                {
                    mDamageTicks = DAMAGE_PERIOD;
                    THCollisionResults collisionResults = new THCollisionResults();
                    // The hero is passed as the attacker, along with an empty collision result.
                    TakeDamage(mMeleeWeapon, DalviLin.GetGameplay().GetHero(), ref collisionResults);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        public override void BeginDeath()
        {

            base.BeginDeath();
        }


        public override void Die()
        {
            base.Die();
            DalviLin.mGame.GetCurrentSave().AddSpeedrunCheckpoint(mNPCData.mName);

            // The defeat dialogue plays only if the save has not completed it.
            if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DIALOGUE_DeformedIndraDefeat"))
            {
                THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_DeformedIndraDefeat", DalviLin.GetGameplay().GetContent(), null);

                DalviLin.mGame.AddUIState(cutscene);
            }
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsAlive && mSprite.GetVisible())
            {
                // Example: at 25 of 100 hit points the glitch amount is 1 - 0.25 = 0.75; the clamp
                // keeps it between 0 and 1.
                float glitchAmount = 1.0f - (float)mHitPoints / (float)mMaxHitPoints;
                glitchAmount = MathHelper.Clamp(glitchAmount, 0.0f, 1.0f);

                // Heat grows with flash frames, reaching 0.75 at 20 frames. While dying it is
                // raised to at least the squared death progress times 0.75; for example, progress
                // 0.5 gives 0.1875.
                float heatAmount = (mDamageFlashFrames * .75f) / 20.0f;
                if (IsDying() && mNPCData.mDeathDuration > 0)
                {
                    float t = 1.0f - mDeathTicks / mNPCData.mDeathDuration;
                    t = (float)Math.Pow(t, 2);
                    heatAmount = MathHelper.Max(heatAmount, t * 0.75f);
                }

                // The damage technique is used while flashing or dying and the default technique
                // otherwise; both receive the heat and glitch values set next.
                if (mDamageFlashFrames > 0 || IsDying())
                {
                    effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
                }
                else
                {
                    effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                }

                THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(heatAmount, glitchAmount, 0, 0));

                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);

                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    mSprite.Draw(spriteBatch);

                    pass.Apply();
                }

                spriteBatch.End();
            }
        }
    }
}
