/*
 * Holds three things: the XML item record, the per-item display and value data, and the base world
 * item. The constructor builds a sprite from that data. It prefers the pickup animation over the
 * icon animation and swaps in a "Breach" variant when gameplay is in breach and the sprite has
 * one. Acquisition marks the item dead exactly once and may start an explosion effect. Drawing
 * sets pulse and white-fade shader parameters and wraps the sprite in its own immediate-mode
 * batch.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using log4net;

namespace WelveRex
{
    /// <summary>
    /// Read as XML attributes; when an attribute is absent, the type stays TOOL and mUsableBy stays
    /// ALL.
    /// </summary>
    public class THItemRecord
    {
        [XmlAttribute(AttributeName = "mType")]
        public THItemType mType = THItemType.TOOL;

        [XmlAttribute(AttributeName = "mName")]
        public string mName;

        [XmlAttribute(AttributeName = "mTrophyStat")]
        public THTrophyStat mTrophyStat;

        [XmlAttribute(AttributeName = "mConsumable")]
        public bool mConsumable;

        [XmlAttribute(AttributeName = "mExcludedFromCount")]
        public bool mExcludedFromCount;

        [XmlAttribute(AttributeName = "mUsableBy")]
        public THHeroType mUsableBy = THHeroType.ALL;

        [XmlAttribute(AttributeName = "mRequiredItem")]
        public string mRequiredItem;
    }

    public class THItemData
    {
        public THItemRecord mItemRecord;
        public string mPickupAnimation;
        public string mIconAnimation;
        /// <summary>
        /// Opaque white, which leaves sprite colours unchanged.
        /// </summary>
        public Vector4 mTint = new Vector4(1, 1, 1, 1);
        public float mScale = 1;
        public string mAcquireExplosion;
        public bool mDoAcquireFlash;
        public float mGlowVal = 1;
        public float mPulseVal = 1;
        public float mPulseRate = 1;
        public Vector4 mPulseColor = Vector4.Zero;

        /// <summary>
        /// Its meaning depends on the subclass: nano points for bomb drops, hit points for health
        /// drops.
        /// </summary>
        public float mValue;

        public THItemLanguage mItemLanguage;
    }

    internal class THItem : DalviLinObject
    {   
        public THItemData mItemData;
        public THSpriteData mSpriteData;
        public Texture2D mTexture;

		/// <summary>
		/// Set through SetWhiteFade and pushed into the effect's "WhiteFade" parameter on every
		/// draw.
		/// </summary>
		protected float mWhiteFade = 0;

        public THItem(THItemData itemData, THSpriteData spriteData, Texture2D texture, Vector2 position)
            : base(position)
        {
            mItemData = itemData;
            mSpriteData = spriteData;
            mTexture = texture;

            mSprite = new THSprite(spriteData, texture);

            String animation;

            // Picks the pickup animation when it is set; otherwise it falls back to the icon
            // animation.
            if (!String.IsNullOrEmpty(itemData.mPickupAnimation))
            {
                animation = itemData.mPickupAnimation;
            }
            else
            {
                animation = itemData.mIconAnimation;
            }

            if (DalviLin.GetGameplay().IsBreach())
            {
                // E.g. an animation "Orb" becomes "OrbBreach", but only if the sprite defines that
                // name.
                String breachAnimation = animation + "Breach";

                if (mSprite.HasAnimation(breachAnimation))
                {
                    animation = breachAnimation;
                }
            }

            mSprite.PlayAnimation(animation, true);
            mSprite.SetScale(new Vector2(itemData.mScale, itemData.mScale));
            mSprite.SetPosition(position);
            mSprite.SetTint(itemData.mTint);

            // Items play in step with the beat by default; consumables turn this off.
            mSprite.SetLockToBeat(true);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }

		internal void SetWhiteFade(float fade)
		{
			mWhiteFade = fade;
		}

        public virtual void OnAcquire(THCharacter character)
        {
            // The guard makes acquisition one-shot: later calls neither change state nor start a
            // second explosion.
            if (mIsAlive)
            {
                mIsAlive = false;

                if (!String.IsNullOrEmpty(mItemData.mAcquireExplosion))
                {
                    // Explosions are only started when an explosion name is set.
                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mItemData.mAcquireExplosion, mPosition, null, null, THAllegiance.NONE);
                }
            }
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mSprite.GetVisible())
            {
                // PulseVal is written as 0 on each draw, regardless of the item data's pulse
                // fields.
                float pulse = 0;

                THGraphics.SetEffectParameter(effect, "PulseVal", pulse);

                THGraphics.SetEffectParameter(effect, "WhiteFade", mWhiteFade);

                // Immediate sort mode makes the parameters just set apply to the sprite drawn
                // inside this batch.
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None,
                    RasterizerState.CullNone, effect);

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
