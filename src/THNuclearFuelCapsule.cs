using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;



namespace WelveRex
{
    [THFactory(typeof(THNuclearFuelCapsule))]
    class THNuclearFuelCapsule : THNPC
    {
        /// <summary>
        /// One capsule holds a quarter of the bomb's 192 units. Its value is also used as pixel
        /// rows in Draw.
        /// </summary>
        private const float MAX_FUEL_LEVEL = 48.0f;
        private float mFuelLevel = MAX_FUEL_LEVEL;
        /// <summary>
        /// Drain rate of one unit per four frames, so a full capsule empties in 192 frames.
        /// </summary>
        private const float FRAMES_PER_FUEL_DRAIN = 4.0f;

        // The fluid level
        THSprite mFuelSprite;

        // This is an on-off switch.  When on, the capsule will provide fuel to the bomb until drained.
        bool mPowerOn;

        THNuclearBomb mBomb;

        // The name of the NPC
        string mName;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THNuclearFuelCapsule", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THNuclearFuelCapsule(content, npcData, mapObject, position);
        }

        //---------------------------------------------------------------------

        public THNuclearFuelCapsule(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position)
            : base(content, npcData, position, mapObject)
        {
            // The map "ID" property becomes this NPC's name, which GetName returns.
            mName = mapObject.GetProperty("ID");
            mSprite.PlayAnimation("Capsule", true);

            // Start the capsule's bobble animation sync'd to the beat.
            mSprite.SetLockToBeat(true);
            // The time stretch of 8 slows the bobble to eight times the fluid's beat period.
            mSprite.SetTimeStretch(8);

            mFuelSprite = new THSprite(((THSprite)mSprite).GetSpriteData(), mSprite.GetTexture());
            Vector2 fuelPos = mSprite.GetAttachmentPoint("Fluid");
            mFuelSprite.PlayAnimation("Fluid", true);
            mFuelSprite.SetPosition(fuelPos);

            // Start the fluid animation sync'd to the beat, and at a periodicity to match the
            // drain rate.  After it starts, it will continue to run at the same rate until the
            // fluid is drained.
            mFuelSprite.SetLockToBeat(true);
            mFuelSprite.SetTimeStretch(1);

            // Looked up by the name "Nuke" when the capsule is built, so the bomb must be in the
            // room and created first; otherwise mBomb is null and draining throws.
            mBomb = (THNuclearBomb)DalviLin.GetGameplay().GetCurrentRoom().GetNPC("Nuke");
            // If we're loading the game at the end of the game, we're done with the cutscene.
            // The capsule has already been drained.
            if (DalviLin.mGame.GetCurrentSave().IsCompleted("Amashilama"))
            {
                mFuelLevel = 0;
            }

        }

        //---------------------------------------------------------------------

        internal override string GetName()
        {
            return mName;
        }

        //---------------------------------------------------------------------

        internal override void UpdatePowerState(bool doFade, string switchName)
        {
            // Get serialized data for the switch.  The data holds on/off for all switches, so if
            // we're associated with one, we can check its state.

            string powerSwitchName = mMapObject.GetProperty("PowerSwitch");

            // A capsule with no "PowerSwitch" property never gets power from here.
            if (powerSwitchName != null)
            {
                // A null switch name means refresh all switches; a named switch that is not ours
                // is ignored.
                if ((switchName != null)  && (switchName != powerSwitchName))
                    return;

                THSwitchSaveData switchData = DalviLin.mGame.GetCurrentSave().GetSwitchData(powerSwitchName);
                // With no saved data for the switch, the current power state is left as it is.
                if (switchData != null)
                {
                    if (switchData.mOnOff == true)
                    {
                        mPowerOn = true;

                        // If this is the first enabling, play the sound.
                        if (mFuelLevel == MAX_FUEL_LEVEL)
                        {
                            PlayAdditionalSound("FuelDrain", mPosition);
                            // The sound plays at both ends so it is heard at the capsule and at
                            // the bomb.
                            PlayAdditionalSound("FuelDrain", mBomb.GetPosition());


                            // When the capsule starts draining, tell Amashilama so it can move into the next
                            // stage.
                            THAmashilama amashilama = (THAmashilama)DalviLin.GetGameplay().GetCurrentRoom().GetNPC("Amashilama");
                            if (amashilama != null)
                                amashilama.OnCapsuleDrained();


                        }
                    }
                    else
                    {
                        mPowerOn = false;
                    }
                }
            }

            base.UpdatePowerState(doFade, switchName);
        }

        //--------------------------------------------------------------------

        internal float GetFuelLevel()
        {
            return mFuelLevel;
        }

        //---------------------------------------------------------------------

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mPowerOn && (mFuelLevel > 0))
            {
                float delta = elapsedFrames / FRAMES_PER_FUEL_DRAIN;
                mFuelLevel -= delta;

                // If we went below zero, roll back the frames we used to get there.
                if (mFuelLevel <= 0)
                {
                    // On the last frame only the fuel that was left is passed on; for example with
                    // 0.5 left and a delta of 1.0, the bomb gets 0.5.
                    delta += mFuelLevel;
                    mFuelLevel = 0;
                }

                mBomb.AddFuel(delta);
            }

            mFuelSprite.Update(elapsedFrames);
            base.UpdateInternal(elapsedFrames);
        }

        //---------------------------------------------------------------------

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            BeginNPCDraw(effect);

            THFrameData curFrame = mFuelSprite.GetCurrentFrame();
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                //---------------------------------------------------------------
                // FUEL
                RectangleF sourceRect = (RectangleF)curFrame.GetSourceRect();

                Vector2 fuelSpriteOrigin = mFuelSprite.GetOrigin();
                Vector2 fuelPosition = mFuelSprite.GetPosition();

                RectangleF destRect = new RectangleF();

                // Base fuel bar rect
                destRect.X = fuelPosition.X - fuelSpriteOrigin.X;
                destRect.Y = fuelPosition.Y - fuelSpriteOrigin.Y;
                destRect.Width = sourceRect.Width;
                destRect.Height = sourceRect.Height;

                // Adjust to the capsule's fuel level
                if (mFuelLevel != MAX_FUEL_LEVEL)
                {
                    destRect.Y += (MAX_FUEL_LEVEL-mFuelLevel);
                    destRect.Height = (mFuelLevel);

                    // Fixes flicker at the top, removing the origin offset
                    destRect.Y += 1;

                    // Source's Y and height all need to change, too.
                    sourceRect.Y += (MAX_FUEL_LEVEL - mFuelLevel);
                    sourceRect.Height = (mFuelLevel);
                }

                spriteBatch.Draw(mFuelSprite.GetTexture(), (Rectangle)destRect, (Rectangle)sourceRect, mFuelSprite.GetTint());

                //---------------------------------------------------------------

                pass.Apply();
            }
            spriteBatch.End();

            EndNPCDraw();

            base.Draw(spriteBatch, camera, effect);
        }
    }
}
