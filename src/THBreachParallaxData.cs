/*
 * Four per-layer amounts, each defaulting to 1, that THBreachParallaxLayer.Draw sends to the
 * effect as BreachLayer0Amount to BreachLayer3Amount.
 */
namespace WelveRex
{
    public class THBreachParallaxData
    {
        public float mBreachLayer0Amount = 1.0f;
        public float mBreachLayer1Amount = 1.0f;
        public float mBreachLayer2Amount = 1.0f;
        public float mBreachLayer3Amount = 1.0f;
    }
}
