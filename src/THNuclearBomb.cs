using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;



namespace WelveRex
{
    [THFactory(typeof(THNuclearBomb))]
    class THNuclearBomb : THNPC
    {
        #region Type Declarations

        enum THNuclearBombState
        {
            COUNTDOWN,
            NORMAL,
        }

        #endregion

        private THSprite[] mAlarms = new THSprite[4];


        /// <summary>
        /// The bomb's full fuel level. It equals four capsules of 48 each, so four drained capsules
        /// fill the bomb.
        /// </summary>
        private const float MAX_FUEL_LEVEL = 192.0f;
        /// <summary>
        /// The bomb starts empty. A new game only fills it through AddFuel, and AddFuel has no lower
        /// bound check.
        /// </summary>
        private float mFuelLevel = 0.0f;

        // The fuel bar to represent the bomb fuel level.
        private THSprite mFuelSprite;

        /// <summary>
        /// Base background tint. Update brightens it toward white as fuel rises and pulses it to
        /// the music.
        /// </summary>
        private Color mBGColor = new Color(0, 0xbd, 0xad, 0xff);
        private THSprite mBGSprite;

        private THSprite mChargeupSprite;

        float mBeepFrames;

        // Timers used for the final counter.
        float mCountDownFrames;
        private const float MAX_BEATS_PER_PULSE = 2;
        private const float MIN_BEATS_PER_PULSE = 1;

        /// <summary>
        /// Declared but not read in this class.
        /// </summary>
        private const float COUNTDOWN_BEEP_PERIOD = 70;
        private const float COUNTDOWN_FRAMES = 3600;

        // The different states the bomb can be in.
        THNuclearBombState mState;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THNuclearBomb", Create);
        }
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THNuclearBomb(content, npcData, mapObject, position);
        }

        public THNuclearBomb(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position)
            : base(content, npcData, position, mapObject)
        {
            mSprite.PlayAnimation("Idle", true);

            // Set up the fuel bar graphic.
            mFuelSprite = new THSprite(((THSprite)mSprite).GetSpriteData(), mSprite.GetTexture());
            Vector2 fuelPos = mSprite.GetAttachmentPoint("Fuel");
            mFuelSprite.PlayAnimation("Fluid", true);
            mFuelSprite.SetTimeStretch(1);
            mFuelSprite.SetPosition(fuelPos);

            // Set up the BG fill graphic.
            mBGSprite = new THSprite(mFuelSprite.GetSpriteData(), mFuelSprite.GetTexture());
            Vector2 bgPos = mSprite.GetAttachmentPoint("Center");
            mBGSprite.PlayAnimation("Background", true);
            mBGSprite.SetPosition(bgPos);

            mChargeupSprite = new THSprite(mFuelSprite.GetSpriteData(), mFuelSprite.GetTexture());
            mChargeupSprite.PlayAnimation("Chargeup", true);
            mChargeupSprite.SetPosition(mPosition);
            mChargeupSprite.SetVisible(false);

            for (int i = 0; i < 4; i++)
            {
                mAlarms[i] = new THSprite(mFuelSprite.GetSpriteData(), mFuelSprite.GetTexture());

                Vector2 alarmPos = mSprite.GetAttachmentPoint("Alarm" + i);
                mAlarms[i].PlayAnimation("Alarm1", true);
                mAlarms[i].SetPosition(alarmPos);
                mAlarms[i].SetTimeStretch(1);
                mAlarms[i].SetVisible(false);
            }

            mBGSprite.SetTint(Color.Black);

            // If we're loading the game at the end of the game, we're done with the cutscene.
            // Set the bomb to go to a countdown, and set the fuel to full.
            if (DalviLin.mGame.GetCurrentSave().IsCompleted("Amashilama"))
            {
                mFuelLevel = MAX_FUEL_LEVEL;
                mState = THNuclearBombState.COUNTDOWN;
                mChargeupSprite.SetVisible(true);

                foreach (THSprite alarm in mAlarms)
                    alarm.SetVisible(true);
            }
        }


        //--------------------------------------------------------------------

        internal void AddFuel(float amount)
        {
            // The old percent is taken before adding, so each threshold below fires only on the
            // frame fuel crosses it and not again.
            float oldFuelPercent = mFuelLevel / MAX_FUEL_LEVEL;

            mFuelLevel += amount;
            // Fuel within half a unit of the maximum snaps to full, so float drift from the
            // capsules still ends exactly at MAX_FUEL_LEVEL. Draw and CanApplyHack test for that
            // exact value.
            if (mFuelLevel >= MAX_FUEL_LEVEL - 0.5)
                mFuelLevel = MAX_FUEL_LEVEL;

            float curFuelPercent = mFuelLevel / MAX_FUEL_LEVEL;
            // Alarms light at about a quarter, half, three quarters and full; for example 47 to 48
            // crosses 0.24 (48 / 192 = 0.25).
            if ((oldFuelPercent < 0.24f) && (curFuelPercent >= 0.24f))
            {
                mAlarms[0].SetVisible(true);
                PlayAdditionalSound("Alarm", DalviLin.GetGameplay().GetCamera().GetPosition());
            }
            
            if ((oldFuelPercent < 0.49f) && (curFuelPercent >= 0.49f))
            {
                mAlarms[1].SetVisible(true);
                PlayAdditionalSound("Alarm", DalviLin.GetGameplay().GetCamera().GetPosition());
            }
            
            if ((oldFuelPercent < 0.74f) && (curFuelPercent >= 0.74f))
            {
                mAlarms[2].SetVisible(true);
                PlayAdditionalSound("Alarm", DalviLin.GetGameplay().GetCamera().GetPosition());
            }
            
            // The last alarm uses 0.99 and not 1.0, so it fires even when the bar is not quite
            // full.
            if ((oldFuelPercent < 0.99f) && (curFuelPercent >= 0.99f))
            {
                mAlarms[3].SetVisible(true);
                PlayAdditionalSound("Alarm", DalviLin.GetGameplay().GetCamera().GetPosition());

                // If there is a bomb here, tell it its time to close the cage.

                THAmashilama amashilama = (THAmashilama)DalviLin.GetGameplay().GetCurrentRoom().GetNPC("Amashilama");
                if (amashilama != null)
                {
                    amashilama.BeginCageAttack();
                }
            }
        }

        //---------------------------------------------------------------------

        internal override bool CanApplyHack(THHackEffectType type)
        {
            // Can only hack when bomb is ready or in the detonate state, and the fuel
            // is filled up.


            if (type == THHackEffectType.DETONATE)
            {
                THAmashilama amashilama = (THAmashilama)DalviLin.GetGameplay().GetCurrentRoom().GetNPC("Amashilama");
                if (amashilama != null)
                {
                    // Get the cage status.  If it's dead, then the bomb can be hacked.
                    THAmashilamaState state = amashilama.GetState();
                    // Once the cage is at or past its first dead state, detonation is allowed
                    // whatever the fuel level.
                    if (state >= THAmashilamaState.DEAD_1)
                        return true;
                }

                // Otherwise detonation needs a full bar and no countdown already running.
                if ((mFuelLevel < MAX_FUEL_LEVEL) || (mState == THNuclearBombState.COUNTDOWN))
                    return false;
            }

            return base.CanApplyHack(type);
        }

        //---------------------------------------------------------------------

        protected override void ApplyInstantHack(THHackEffect hack)
        {
            hack.OnApply(this);
            THHackEffectType type;

            type = hack.mData.mType;
            if (type == THHackEffectType.DETONATE)
            {
                // The detonate hack starts the escape: countdown, emergency lights, escape timer,
                // battle music, reactor power off, key point saved and trophy.
                mState = THNuclearBombState.COUNTDOWN;
                mChargeupSprite.SetVisible(true);

                // Put the lights into emergency mode.
                THRoom room = DalviLin.GetGameplay().GetCurrentRoom();

                DalviLin.GetGameplay().SetUseEmergencyLighting(true);

                // This gets us into the escape sequence.  When this is enabled, the hud will determine if we should
                // show the timer or not.
                DalviLin.GetGameplay().SetIsEscapeSequence(true);

                // Switch the music to the battle music.
                DalviLin.mGame.mAudio.PlaySong("AV2_11Battle", true);

                // Turn off the power to the reactor switch in the bay where the core is.
                THSwitch power = (THSwitch)DalviLin.GetGameplay().GetCurrentRoom().GetNPC("MeridianDoorPower");
                power.SetOnOff(false);

                // Update the progress save data
                DalviLin.mGame.GetCurrentSave().AddKeyPoint("Amashilama");

                // The unlock is only called when the trophy is not already unlocked, so detonating
                // again does not unlock it twice.
                if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Amashilama))
                    DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Amashilama);
            }

            return;
        }

        //---------------------------------------------------------------------

        public override void Die(bool dropItem)
        {
            // Pause the hero's input.
            DalviLin.GetGameplay().GetHero().SetInputPaused(true);
        }

        //--------------------------------------------------------------------

        public override void Update(float elapsedFrames)
        {
            base.Update(elapsedFrames);

            float pulseRate = 1.0f;

            if (mIsAlive && !mIsDying)
            {
                switch (mState)
                {
                    case THNuclearBombState.NORMAL:
                        pulseRate = 1;
                        break;

                    // Countdown doubles the pulse rate so the background flashes faster.
                    // mCountDownFrames goes up here but is not read in this class.
                    case THNuclearBombState.COUNTDOWN:
                        pulseRate = 2;
                        mCountDownFrames += elapsedFrames;
                        break;
                }

                mFuelSprite.Update(elapsedFrames);
                for (int i = 0; i < 4; i++)
                    mAlarms[i].Update(elapsedFrames);
                float fuelPercent = mFuelLevel / MAX_FUEL_LEVEL;

                Color bgStartColor = mBGColor;
                // Cubing the fuel percent keeps the flash dim until the bar is nearly full; at
                // half fuel it is 0.125 of the way to white.
                Color bgEndColor = Color.Lerp(bgStartColor, Color.White, (float)Math.Pow(fuelPercent, 3.0f));

                float amt = DalviLin.mGame.mAudio.GetPulseValue(pulseRate, 1.0f, 0);

                bgStartColor = Color.Lerp(bgStartColor, bgEndColor, amt);
                mBGSprite.SetTint(bgStartColor);
                // Alpha follows the fuel, so an empty bomb shows no background.
                mBGSprite.SetAlpha(fuelPercent);
                mBGSprite.Update(elapsedFrames);
                mChargeupSprite.Update(elapsedFrames);
            }

        }

        //--------------------------------------------------------------------

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            BeginNPCDraw(effect);

            THFrameData curFrame = mFuelSprite.GetCurrentFrame();
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                // Center, BG.  No need to offset relative to animations, since they are background elements.
                mBGSprite.Draw(spriteBatch);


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

                // Adjust to the bomb's fuel level
                if (mFuelLevel != MAX_FUEL_LEVEL)
                {
                    float percent = mFuelLevel / MAX_FUEL_LEVEL;
                    float remainingPercent = 1.0f - percent;

                    destRect.Y = destRect.Y + sourceRect.Height * remainingPercent;
                    destRect.Height = sourceRect.Height * percent;

                    // Fixes flicker at the top, removing the origin offset
                    destRect.Y += 1;

                    // Source's Y and height all need to change, too.
                    sourceRect.Y = sourceRect.Y + sourceRect.Height * remainingPercent;
                    sourceRect.Height = sourceRect.Height * percent;
                }

                spriteBatch.Draw(mFuelSprite.GetTexture(), (Rectangle)destRect, (Rectangle)sourceRect, mFuelSprite.GetTint());

                //---------------------------------------------------------------

                pass.Apply();
            }
            spriteBatch.End();

            EndNPCDraw();

            // The base sprite draws over the background and fuel, and the alarms and charge-up
            // draw on top of it.
            base.Draw(spriteBatch, camera, effect);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                for (int i = 0; i < 4; i++)
                    mAlarms[i].Draw(spriteBatch);

                mChargeupSprite.Draw(spriteBatch);

                pass.Apply();
            }
            spriteBatch.End();
         
        }
    }
}
