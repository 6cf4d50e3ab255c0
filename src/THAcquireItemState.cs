/*
 * Runs the timed sequence shown when the hero picks up an item: Initialize freezes the hero, the
 * room, projectiles and game audio, grants the item, builds the message to show, and picks a
 * starting sub state. There are four routes. An urn starts a swarm effect and waits for it. A
 * flash item fades to white, plays a burst, then fades back. A plain item opens its message at
 * once. A speed run skips the message. Update advances one sub state per call and shares
 * mFrameCount and mFrameTotal as the timer for whichever phase is active. Every route that
 * finishes calls ResumePlay, which restores music, may queue a cutscene and unpauses play.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    // state that allows hero to acquire an item.
    internal class THAcquireItemState : DalviLinState
    {
        private THHero mHero;
        private THItem mItem;
        private THItemData mItemData;
        private THApocalypseUrn mUrn;
        private THMessageBox mItemMessage;
        private THAcquireItemSubState mSubState;
        /// <summary>
        /// Length in frames of the current timed phase. It is set from mFadeOutDuration, from the
        /// burst animation length, or from mFadeInDuration, depending on the sub state.
        /// </summary>
        private float mFrameTotal;
        /// <summary>
        /// Frames elapsed in the current timed phase; it is reset to zero each time a new timed
        /// phase begins.
        /// </summary>
        private float mFrameCount;
        private const float RISE_DURATION = 45f;
        private const float SPIN_DURATION = 45f;
        private const float COALESCE_DURATION = 60f;
        private const float SPAWN_WIDTH = 6f;
        private const float SPAWN_HEIGHT = 1f;
        private const float SWARM_WIDTH = 64f;
        private const float SWARM_TOP = 64f;
        private THSwarmCoalesceState mSwarmCoalesceState;
        /// <summary>
        /// Music volume captured before it is halved in Initialize, so ResumePlay can put it back.
        /// Example: 0.8 is ducked to 0.4 and later restored to 0.8.
        /// </summary>
        private float mPreviousMusicVolume = 1f;
        /// <summary>
        /// Public statics, so a change here affects every instance. Fade-out is 30 frames to white
        /// and fade-in is 120 frames back to normal.
        /// </summary>
        public static float mFadeOutDuration = 30f;
        public static float mFadeInDuration = 120f;


        // constructor.
        public THAcquireItemState(THHero hero, THItem item, THItemData itemData, THApocalypseUrn urn = null)
        {
            // The urn is optional. A null urn picks the flash or plain path in Initialize, and a
            // null item is tolerated in Update.
            mHero = hero;
            mItem = item;
            mItemData = itemData;
            mUrn = urn;            
        }
        
        // initialize.
        public override void Initialize()
        {
            THDebug.Print(THLogPriority.DEBUG, "THAcquireItemState.Initialize()");
            
            // pause game.
            mHero.SetPaused(true);
            // Room, projectiles and audio are all paused here and are unpaused together in
            // ResumePlay, so the two lists must stay in step.
            DalviLin.GetGameplay().GetCurrentRoom().SetFullyPaused(true);
            DalviLin.GetGameplay().GetEffectsManager().SetProjectilesPaused(true);
            DalviLin.mGame.mAudio.PauseGame();

            // find next available quick select.
            int nextQuickSelect = -1;
            // The slot is read before AcquireItem runs, so the acquired-item message gets the
            // value as it stood before this pickup.
            nextQuickSelect = DalviLin.mGame.GetCurrentSave().GetNextAvailableQuickSelect();

            // let hero acquire item.
            mHero.AcquireItem(mItemData);

            // create item acquired message.
            if (mItemData.mItemRecord.mType == THItemType.LORE)
            {
                // Lore items get a lore message without the quick-select slot; every other type
                // gets the acquired message with that slot.
                mItemMessage = new THLoreMessage(mItemData, DalviLin.mGame.mContent);
            }
            else
            {
                mItemMessage = new THItemAquiredMessage(mItemData, DalviLin.mGame.mContent, nextQuickSelect);
            }
            
            THDebug.Print(THLogPriority.DEBUG, "THAcquireItemState.Initialize():  Initializing item message.");            
            // The message is initialized on every path, including the speed-run bypass, because
            // Draw always draws it.
            mItemMessage.Initialize();
                        
            // urn case.
            if (mUrn != null)
            {
                // urn spawns a swarm that coalesces on a swarm state above the hero that rises up and fades out.
                Vector2 heroPosition = mUrn.GetPosition();
                // Despite its name, heroPosition is the urn's position. The spawn strip is 6 wide
                // and 1 high, centred on it and sitting just above it. Example: urn at (100,200)
                // gives spawn rect (97,199,6,1), spin top (100,136), spin bottom (100,200), top
                // radius 32 and bottom radius 3.
                RectangleF swarmSpawnBounds = new RectangleF(heroPosition.X - SPAWN_WIDTH * 0.5f, heroPosition.Y - SPAWN_HEIGHT, SPAWN_WIDTH, SPAWN_HEIGHT);
                Vector2 swarmSpinTop = new Vector2(heroPosition.X, heroPosition.Y - SWARM_TOP);
                Vector2 swarmSpinBottom = new Vector2(heroPosition.X, heroPosition.Y);
                float swarmSpinTopRadius = SWARM_WIDTH * 0.5f;
                float swarmSpinBottomRadius = SPAWN_WIDTH * 0.5f;
                // The pulse colour is divided by 255 before it is turned into a Color.
                Color swarmColor = new Color(mUrn.GetNPCData().mPulseColor / 255.0f);
                Color whiteoutColor = Color.White;
                THDebug.Print(THLogPriority.DEBUG, "THAcquireItemState.Initialize(): Creating Swarm effect.");
                mSwarmCoalesceState = new THSwarmCoalesceState(mHero, mHero.GetSpawnSwarm(), true, swarmSpawnBounds, swarmSpinTop, swarmSpinBottom, swarmSpinTopRadius, swarmSpinBottomRadius, RISE_DURATION, SPIN_DURATION, COALESCE_DURATION,
                    swarmColor, 0.75f, whiteoutColor, 1.0f, 0.25f, DalviLin.mGame.GetItemFactory().GetWhiteOutSound());
                mSwarmCoalesceState.SetBuzzSound(DalviLin.mGame.mAudio.mInsectBuzzSound);
                DalviLin.mGame.AddUIState(mSwarmCoalesceState);
                // Update polls the swarm state in WAIT_FOR_SWARM. In this path mFrameTotal stays
                // at 0 until DisplayAcquireBurst sets it.
                mSubState = THAcquireItemSubState.WAIT_FOR_SWARM;
                
            }
            else
            {
                // initialize sub state.
                if (mItemData.mDoAcquireFlash)
                {
                    mSubState = THAcquireItemSubState.HERO_GLOWS_WHITE;
                    mFrameCount = 0.0f;
                    // The hero whitens over mFadeOutDuration frames, with the whiteout sound
                    // started at the same moment.
                    mFrameTotal = mFadeOutDuration;
                    DalviLin.mGame.GetItemFactory().GetWhiteOutSound().Play();
                }
                else
                {
                    // open item message.
                    if (DalviLin.mGame.GetCurrentSave().mIsSpeedRun)
                    {
                        // The volume is recorded before ResumePlay so that the restore inside it
                        // sets the same value again.
                        mPreviousMusicVolume = DalviLin.mGame.mAudio.GetMusicVolume();
                        ResumePlay();
                        // BYPASS makes the first Update return false straight away.
                        mSubState = THAcquireItemSubState.BYPASS;
                        // Returning here skips the music ducking, so ResumePlay's volume restore
                        // keeps the current volume.
                        base.Initialize();
                        return;
                    }
                    
                    THDebug.Print(THLogPriority.DEBUG, "THAcquireItemState.Initialize():  Opening item message.");
                    mItemMessage.Open(true);
                    // DELAY_ONE_FRAME holds back the pickup sound until the first Update after the
                    // message opens.
                    mSubState = THAcquireItemSubState.DELAY_ONE_FRAME;
                }
            }

            mPreviousMusicVolume = DalviLin.mGame.mAudio.GetMusicVolume();
            // The music is halved for the rest of the sequence; ResumePlay restores the captured
            // value.
            DalviLin.mGame.mAudio.SetMusicVolume(mPreviousMusicVolume * 0.5f);
 
            base.Initialize();
        }

        // public interface to resume play after swarm coalesce or item message dismissal.
        internal void ResumePlay()
        {
            // Called from three places: the speed-run branch of Initialize, the speed-run end of
            // HERO_FADES_BACK_IN, and the end of DISPLAY_MESSAGE.
            THDebug.Print(THLogPriority.DEBUG, "THAcquireItemState.ResumePlay().");
            
            DalviLin.mGame.mAudio.SetMusicVolume(mPreviousMusicVolume);
            
            // cutscene case.
            string cutsceneName = "DLG_" + mItemData.mItemRecord.mName + "Acquire";

            // if cutscene exists and not already seen, play it here instead of when instantiation a state that doesn't destroy itself.
            if (!DalviLin.mGame.GetCurrentSave().IsCompleted(cutsceneName))
            {
                THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(cutsceneName, DalviLin.GetGameplay().GetContent(), null);
                // The factory may return null, for example when no cutscene exists for this item;
                // in that case nothing is queued and play simply resumes.
                if (cutscene != null)
                {
                    DalviLin.mGame.AddUIState(cutscene);
                }
            }

            // restart game.
            mHero.SetPaused(false);
            DalviLin.GetGameplay().GetCurrentRoom().SetFullyPaused(false);
            DalviLin.GetGameplay().GetEffectsManager().SetProjectilesPaused(false);
            DalviLin.mGame.mAudio.ResumeGame();
        }

        // display acquire burst effect.
        private void DisplayAcquireBurst()
        {
            // Both bursts are centred on the hero's collision bounds rather than on the item.
            Vector2 heroPos = mHero.GetWorldCollisionBounds().mCenter;
            THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                "AcquireItem", heroPos, null, null, THAllegiance.NONE);
            if (explosion != null)
            {
                // The SPRITE_FLASH_PLAYS phase lasts as long as this animation. If no explosion
                // starts, mFrameTotal keeps its earlier value: 30 on the flash path, 0 on the urn
                // path.
                mFrameTotal = explosion.mSprite.mCurrentAnimation.GetDuration();
            }
            // The distortion burst plays only when graphics detail is above 0. The phase then
            // waits for the longer of the two animations.
            if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
            {
                THSpriteExplosion explosion2 = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                       "AcquireItemDistortion", heroPos, null, null, THAllegiance.NONE);
                if (explosion2 != null)
                {
                    mFrameTotal = Math.Max(mFrameTotal, explosion2.mSprite.mCurrentAnimation.GetDuration());
                }
            }
        }

        // update.
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // update item sub state.
            switch (mSubState)
            {
                // Fades hero and item to white while dimming the world layer from 1 to 0.75.
                // Example: 15 of 30 frames gives t = 0.5 and a brightness of 0.875.
                case THAcquireItemSubState.HERO_GLOWS_WHITE:
                {
                    // interpolate fade progress.
                    mFrameCount += elapsedFrames;
                    float t = MathHelper.Clamp(mFrameCount / mFrameTotal, 0.0f, 1.0f);

                    // set whiteout.
                    mHero.SetWhiteFade(t);
                    if (mItem != null)
                    {
                        mItem.SetWhiteFade(t);
                    }
                    DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().SetPreDoorBrightness(1.0f - t * 0.25f);

                    // wait until fade is finished, then display item acquire flash.
                    if (mFrameCount >= mFrameTotal)
                    {
                        DisplayAcquireBurst();

                        // clear item.
                        if (mItem != null)
                        {
                            // The item is killed and hidden only once it is fully white, so it
                            // disappears under the burst.
                            mItem.Die();
                            mItem.mSprite.SetVisible(false);
                        }

                        mFrameCount = 0.0f;
                        mSubState = THAcquireItemSubState.SPRITE_FLASH_PLAYS;
                    }
                    break;
                }

                case THAcquireItemSubState.WAIT_FOR_SWARM:
                {
                    // Once the swarm finishes, the hero is forced fully white to match the flash
                    // path's state before the burst.
                    if (mSwarmCoalesceState.IsFinished())
                    {
                        mHero.SetWhiteFade(1.0f);
                        DisplayAcquireBurst();
                        mFrameCount = 0.0f;
                        mSubState = THAcquireItemSubState.SPRITE_FLASH_PLAYS;
                    }
                    break;
                }

                case THAcquireItemSubState.SPRITE_FLASH_PLAYS:
                {
                    mFrameCount += elapsedFrames;
                    // The pickup sound plays when the burst ends, and the 120-frame fade-in
                    // begins.
                    if (mFrameCount >= mFrameTotal)
                    {
                        DalviLin.mGame.GetItemFactory().GetItemPickupSound().Play();
                        mFrameTotal = mFadeInDuration;
                        mFrameCount = 0.0f;
                        mSubState = THAcquireItemSubState.HERO_FADES_BACK_IN;
                    }
                    break;
                }

                case THAcquireItemSubState.HERO_FADES_BACK_IN:
                {
                    // interpolate fade progress.
                    mFrameCount += elapsedFrames;
                    // t runs from 1 down to 0, which reverses the whiteout and raises the world
                    // brightness from 0.75 back to 1.
                    float t = 1.0f - MathHelper.Clamp(mFrameCount / mFrameTotal, 0.0f, 1.0f);

                    // set whiteout.
                    mHero.SetWhiteFade(t);
                    if (mItem != null)
                    {
                        mItem.SetWhiteFade(t);
                    }
                    DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().SetPreDoorBrightness(1.0f - t * 0.25f);

                    // wait until fade is finished, then display item message.
                    if (mFrameCount >= mFrameTotal)
                    {
                        // open item message.
                        if (DalviLin.mGame.GetCurrentSave().mIsSpeedRun)
                        {
                            // On a speed run the message is never opened; play resumes and the
                            // state ends here.
                            ResumePlay();
                            return false;
                        }
                        else
                        {
                            mItemMessage.Open(true);
                            mSubState = THAcquireItemSubState.DISPLAY_MESSAGE;
                        }
                    }
                    break;
                }

                case THAcquireItemSubState.DELAY_ONE_FRAME:
                {
                    // The move to DISPLAY_MESSAGE happens before the sound plays, so this case
                    // runs for exactly one update.
                    mSubState = THAcquireItemSubState.DISPLAY_MESSAGE;

                    // play sound.
                    DalviLin.mGame.GetItemFactory().GetItemPickupSound().Play();
                    break;
                }

                case THAcquireItemSubState.DISPLAY_MESSAGE:
                {
                    // update message.
                    mItemMessage.Update(elapsedFrames);

                    // advance.
                    if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK) ||
                        DalviLin.mGame.mInput.ActionDepressed(THInputActions.Cancel))
                    {
                        mItemMessage.Advance();
                    }

                    // end.
                    if (mItemMessage.IsFinished())
                    {
                        ResumePlay();
                        return false;
                    }
                    break;
                }

                case THAcquireItemSubState.BYPASS:
                    // Exit for the speed-run path, where ResumePlay already ran in Initialize.
                    return false;
            }

            // Every finishing branch returns false above; any sub state still in progress falls
            // through to true.
            return true;
        }

        // draw.
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // The message is drawn in every sub state, including the fade phases before it is
            // opened.
            mItemMessage.Draw(spriteBatch);
            return base.Draw(spriteBatch);
        }


        // sub state type.
        private enum THAcquireItemSubState
        {
            /// <summary>
            /// Flash route: HERO_GLOWS_WHITE, SPRITE_FLASH_PLAYS, HERO_FADES_BACK_IN,
            /// DISPLAY_MESSAGE. Urn route: WAIT_FOR_SWARM, then from SPRITE_FLASH_PLAYS onward.
            /// Plain route: DELAY_ONE_FRAME, DISPLAY_MESSAGE. BYPASS ends at once.
            /// </summary>
            HERO_GLOWS_WHITE = 0,
            WAIT_FOR_SWARM,
            SPRITE_FLASH_PLAYS,
            HERO_FADES_BACK_IN,
            DELAY_ONE_FRAME,
            DISPLAY_MESSAGE,
            BYPASS,
        }
    }
}
