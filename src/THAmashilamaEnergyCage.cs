/*
 * Runs an energy cage NPC that waits paused at the origin until Spawn places it on a switch. Spawn
 * plays the forming animation into the looping cage, disables the switch, sets it off and marks
 * the cage FORMED. Dissolve enables the switch again and starts the dissolve animation. Once that
 * animation ends, UpdateInternal enables the switch, parks the cage at Vector2.Zero and returns it
 * to NONE, so the same instance can be spawned again. Dissolve uses the switch stored by Spawn, so
 * Spawn has to be called first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    enum THAmashilamaEnergyCageState
    {
        NONE,
        FORMED,
        DISSOLVING
    };

    [THFactory(typeof(THAmashilamaEnergyCage))]
    class THAmashilamaEnergyCage : THNPC
    {
        THSwitch mSwitch;
        THAmashilamaEnergyCageState mState;

        new public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THAmashilamaEnergyCage", new THNPCCreationDelegate(THAmashilamaEnergyCage.Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THAmashilamaEnergyCage(content, npcData, position, mapObject);
        }

        /// <summary>
        /// The position argument is not used here: the cage starts at Vector2.Zero with its forming
        /// animation paused, and null is passed to the base in place of the map object.
        /// </summary>
        public THAmashilamaEnergyCage(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mPosition = Vector2.Zero;
            mSprite.PlayAnimation("EnergyCageForm");
            mSprite.SetPaused(true);
            mSprite.SetPosition(mPosition);            
        }

        internal THAmashilamaEnergyCageState GetState()
        {
            return mState;
        }

        internal void Spawn(THSwitch theSwitch, Vector2 position)
        {
            mSprite.SetPaused(false);
            mSprite.PlayAnimation("EnergyCageForm");
            // EnergyCage is queued so that it plays after the one-shot forming animation ends.
            mSprite.QueueAnimation("EnergyCage");            
            mPosition = position;
            PlayAdditionalSound("Spawn", mPosition);
            mSprite.SetPosition(mPosition);
            mSwitch = theSwitch;
            mSwitch.SetEnabled(false);
            mSwitch.SetOnOff(false);
            mState = THAmashilamaEnergyCageState.FORMED;
        }

        internal void Dissolve()
        {
            mSwitch.SetEnabled(true);
            mState = THAmashilamaEnergyCageState.DISSOLVING;
            mSprite.PlayAnimation("EnergyCageDissolve");
            PlayAdditionalSound("Dissolve", mPosition);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // The dissolve check runs only while the cage is alive, unpaused and not stunned, so a
            // stun delays the reset to NONE.
            if (mIsAlive == true && mPaused == false && mDamageStunFrames == 0f)
            {
                switch (mState)
                {
                    case THAmashilamaEnergyCageState.FORMED:
                        break;

                    case THAmashilamaEnergyCageState.DISSOLVING:
                        if (mSprite.IsFinished() == true)
                        {
                            mSwitch.SetEnabled(true);
                            SetPosition(Vector2.Zero);
                            mState = THAmashilamaEnergyCageState.NONE;
                        }
                        break;
                }                
            }            
            base.UpdateInternal(elapsedFrames);
        }
    }
}
