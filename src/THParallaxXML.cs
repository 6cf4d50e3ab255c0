/*
 * Holds the XML-serialized description of background sets and turns one set into live parallax
 * layers. THParallaxXML and THParallaxSetData are the shapes XmlSerializer reads.
 * THParallaxSet.Create builds a layer object for each layer entry according to its type, then
 * reverses the list. The set's other methods forward each call to all layers in that reversed
 * order, so the layer listed last in the data is updated and drawn first.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    public class THParallaxXML
    {
        /// <summary>
        /// Each repeated THParallaxSetData element becomes one entry of this list.
        /// </summary>
        [XmlElement("THParallaxSetData")]
        public List<THParallaxSetData> mBackgroundSets;
    }

    public class THParallaxSetData
    {
        [XmlAttribute("mName")]
        public string mName;

        [XmlElement("THParallaxData")]
        public List<THParallaxData> mParallaxLayers;

        /// <summary>
        /// Has no XML attribute, so XmlSerializer maps it to a child element named after the field;
        /// it stays null when that element is absent.
        /// </summary>
        public THBreachEffectParams mBreachEffectParams;
    }

    class THParallaxSet
    {
        public THParallaxSetData mParallaxSetData;
        public List<THParallaxLayer> mParallaxLayers;

        public THParallaxSet(THParallaxSetData data)
        {
            mParallaxSetData = data;
            mParallaxLayers = new List<THParallaxLayer>();
        }

        /// <summary>
        /// Creates one layer per entry of parallaxSetData.mParallaxLayers. An mType that matches
        /// none of the cases is skipped, with no layer created and no error. Because of the
        /// reversal, entries A, B, C in the data run as C, B, A, so A is drawn last.
        /// </summary>
        public static THParallaxSet Create(ContentManager content, THParallaxSetData parallaxSetData)
        {
            THParallaxSet parallaxSet = new THParallaxSet(parallaxSetData);

            foreach (THParallaxData parallaxData in parallaxSetData.mParallaxLayers)
            {
                switch (parallaxData.mType)
                {
                    case THParallaxType.BITMAP:
                        parallaxSet.mParallaxLayers.Add(new THBitmapParallaxLayer(content, parallaxData));
                        break;
                    case THParallaxType.BREACH:
                        parallaxSet.mParallaxLayers.Add(new THBreachParallaxLayer(content, parallaxData));
                        break;
                    case THParallaxType.FRACTAL:
                        parallaxSet.mParallaxLayers.Add(new THFractalParallaxLayer(content, parallaxData));
                        break;
                    case THParallaxType.GRADIENT:
                        parallaxSet.mParallaxLayers.Add(new THGradientParallaxLayer(content, parallaxData));
                        break;
                    case THParallaxType.PARTICLE:
                        parallaxSet.mParallaxLayers.Add(new THParticleParallaxLayer(content, parallaxData));
                        break;
                    case THParallaxType.SPRITE:
                        parallaxSet.mParallaxLayers.Add(new THSpriteParallaxLayer(content, parallaxData));
                        break;
                    case THParallaxType.TUBE:
                        parallaxSet.mParallaxLayers.Add(new THTubeParallaxLayer(content, parallaxData));
                        break;
                }
            }

            parallaxSet.mParallaxLayers.Reverse();
            return parallaxSet;
        }

        internal void SetAlpha(float alpha)
        {
            foreach (THParallaxLayer layer in mParallaxLayers)
            {
                layer.SetAlpha(alpha);
            }
        }

        internal void Shutdown()
        {
            foreach (THParallaxLayer layer in mParallaxLayers)
            {
                layer.Shutdown();
            }
        }

        /// <summary>
        /// Returns the set data's breach parameters directly, which are null if the data had none.
        /// </summary>
        internal THBreachEffectParams GetBreachEffectParams()
        {
            return mParallaxSetData.mBreachEffectParams;
        }

        internal void Update(float elapsedFrames, THCamera camera, RectangleF parallaxBounds)
        {
            foreach (THParallaxLayer layer in mParallaxLayers)
            {
                layer.Update(elapsedFrames, camera, parallaxBounds);
            }
        }

        public virtual void PreRender(SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds)
        {
            foreach (THParallaxLayer layer in mParallaxLayers)
            {
                layer.PreRender(spriteBatch, camera, parallaxBounds);
            }
        }

        internal void Draw(SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds, float brightness)
        {
            foreach (THParallaxLayer layer in mParallaxLayers)
            {
                layer.Draw(spriteBatch, camera, parallaxBounds, brightness);
            }
        }
    }
}
