/*
 * A map-placed region that runs one gameplay action when the hero meets its conditions. The
 * constructor reads the action, key point name, evaluation mode and an optional key sequence from
 * the map object's properties. Each call to Update tests the hero's collision bounds against the
 * region using the chosen mode. On a hit, ShouldTrigger checks that the region has not fired yet,
 * that the save-state conditions hold, and how far the key sequence has progressed. DoAction then
 * runs the action and sets mTriggered, so the region stays inert until SetTriggered(false) is
 * called.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THTriggerRegion : THGenericRegion
    {
        #region Type Declarations

        /// <summary>
        /// Selects the hit test used in Update; it is parsed from the map properties in the
        /// constructor.
        /// </summary>
        enum THTriggerEvaluationTime
        {
            /// <summary>
            /// Any overlap between the region shape and the hero's world collision bounds counts,
            /// as found by ComputeIntersection.
            /// </summary>
            OnPartialIntersection,
            /// <summary>
            /// The hero's bounding rectangle must lie wholly inside the region's bounding
            /// rectangle.
            /// </summary>
            OnFullIntersection,
            /// <summary>
            /// Skips the geometry test, so only the save conditions, the key sequence and
            /// mTriggered gate the action.
            /// </summary>
            EveryFrame,
        }

        /// <summary>
        /// Parsed case-insensitively from the "Action" property; each value has its own case in
        /// DoAction.
        /// </summary>
        enum THTriggerAction
        {
            CopyTiles,
            Dialogue,
            DemoEnd,
            EnterApocalypseIndraBattle,
            InstaDeath,
            CheckPoint,
            EndingTrigger,
            HunterDroneTrigger,
            KeyPoint,
            Message,
            PowerOn,
            UndergroundExplosion,
            GameState,
        }

        #endregion


        private THTriggerAction mAction;
        /// <summary>
        /// Serves both as the save key point that DoAction records and, for Dialogue, as the name
        /// of the cutscene to create.
        /// </summary>
        private string          mKeyPointName;
        /// <summary>
        /// Once true, ShouldTrigger returns false, so DoAction cannot run again from Update.
        /// </summary>
        private bool            mTriggered;
        private THTriggerEvaluationTime mEvaluationTime;
        /// <summary>
        /// Null when the map object has no KeyCode property; ShouldTrigger uses that null to skip
        /// the key check.
        /// </summary>
        private THInputActions[] mKeyCode;
        /// <summary>
        /// Index of the next expected entry in mKeyCode. It is kept between frames, so a sequence
        /// can be entered across many Update calls.
        /// </summary>
        private int             mKeyCodeIndex;
        private bool            mKeyCodeEntered;

        /// <summary>
        /// An "Action" value that names no THTriggerAction makes Enum.Parse throw, so the region
        /// fails to build.
        /// </summary>
        public THTriggerRegion(THMapObject mapObject, RectangleF bounds)
            : base(mapObject, bounds)
        {
            // EvaluateTriggerConditions and DoAction read their properties through this field.
            mMapObject = mapObject;

            mAction = (THTriggerAction)Enum.Parse(typeof(THTriggerAction),
                mapObject.GetProperty("Action"), true);

            mKeyPointName = mapObject.GetProperty("KeyPoint");
            // A key point already completed in the current save marks the region as fired on load,
            // so it does not repeat after a reload.
            if (!(string.IsNullOrEmpty(mKeyPointName)) && DalviLin.mGame.GetCurrentSave().IsCompleted(mKeyPointName))
            {
                mTriggered = true;
            }

            // Determine the trigger evaluation time.
            if (!(string.IsNullOrEmpty(mapObject.GetProperty("FullIntersection"))))
            {
                // Any non-empty FullIntersection value selects full containment, even text like
                // "false", and EvaluationTime is then ignored.
                mEvaluationTime = THTriggerEvaluationTime.OnFullIntersection;
            }
            else
            {
                string evalTimeString = mapObject.GetProperty("EvaluationTime");
                // A missing, empty or whitespace-only EvaluationTime falls back to partial
                // intersection.
                if (!(string.IsNullOrWhiteSpace(evalTimeString)))
                {
                    mEvaluationTime = (THTriggerEvaluationTime)Enum.Parse(typeof(THTriggerEvaluationTime),
                        evalTimeString, true);
                }
                else
                {
                    mEvaluationTime = THTriggerEvaluationTime.OnPartialIntersection;
                }
            }

            // Check for a sequence of key presses in properties.
            string keyCodeString = mapObject.GetProperty("KeyCode");
            if (!(string.IsNullOrEmpty(keyCodeString)))
            {
                // A comma-separated list, e.g. "Jump,Jump,Attack", becomes a three-entry sequence
                // that must be entered in that order.
                string[] keyCodeStrings = keyCodeString.Split(',');
                mKeyCode = new THInputActions[keyCodeStrings.Length];
                for (int i = 0; i < keyCodeStrings.Length; ++i)
                {
                    string inputStr = keyCodeStrings[i];
                    // Each entry must name a THInputActions value, or Enum.Parse throws while the
                    // region is built.
                    mKeyCode[i] = (THInputActions)Enum.Parse(typeof(THInputActions),
                        inputStr, true);
                }
            }
        }

        internal bool RequiresFullIntersection()
        {
            return (mEvaluationTime == THTriggerEvaluationTime.OnFullIntersection);
        }

        /// <summary>
        /// Passing false re-arms the region so ShouldTrigger can pass again.
        /// </summary>
        internal void SetTriggered(bool onoff)
        {
            mTriggered = onoff;
        }

        // If the key code has not been completely entered, we check to see if the key that was passed
        // in equals the next key in the key code sequence.  If it does, then we increment the
        // index we're looking at for the next key.  If the index goes beyond the last key in this 
        // array, then we have completed the key code.
        // Return true if the whole sequence has been entered, false otherwise.
        private bool EvaluateKeyCode() 
        {
            if (mKeyCode != null && mKeyCodeIndex < mKeyCode.Length)
            {
                // Input is read from the hero on each call. Since Update calls this at most once
                // per frame, at most one step of the sequence advances per frame.
                THInput input = DalviLin.GetGameplay().GetHero().GetInput();
                if (input.ActionDepressed(mKeyCode[mKeyCodeIndex]))
                {
                    ++mKeyCodeIndex;

                    // Check if the whole sequence is entered.
                    if (mKeyCodeIndex >= mKeyCode.Length)
                    {
                        // The pickup sound and the trophy check run only on the call that
                        // completes the sequence.
                        DalviLin.mGame.GetItemFactory().GetItemPickupSound().Play();

                        // Unlock a trophy, maybe.
                        if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.ButtonMasher))
                        {
                            // The IsUnlocked guard means repeated completions do not unlock the
                            // trophy again.
                            DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.ButtonMasher);
                        }
                        // mKeyCodeIndex is left at mKeyCode.Length, so later calls skip the outer
                        // test and return false.
                        return true;
                    }
                }
                else if (input.ActionDepressed(~mKeyCode[mKeyCodeIndex]))
                {
                    // If we detect a different key being pressed, reset the sequence.
                    mKeyCodeIndex = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if the trigger has been activated (i.e. all the trigger conditions have been met), false otherwise.
        /// </summary>
        internal static bool EvaluateTriggerConditions(THMapObject mapObject)
        {
            // Static and stateless: it reads only map properties and the current save. Every
            // present property is a condition that must hold, and the first failing one returns
            // false.
            string lightSwitchStr = mapObject.GetProperty("LightSwitch");
            if (lightSwitchStr != null)
            {
                // A LightSwitch name with no switch data in the save fails the trigger outright.
                THSwitchSaveData switchData = DalviLin.mGame.GetCurrentSave().GetSwitchData(lightSwitchStr);
                if (switchData != null)
                {
                    // A LightSwitchState other than exactly "On" or "Off" adds no requirement on
                    // the switch's state.
                    string onoff = mapObject.GetProperty("LightSwitchState");
                    if (onoff.CompareTo("On") == 0)
                    {
                        if (switchData.mOnOff == false)
                        {
                            return false;
                        }
                    }
                    else if (onoff.CompareTo("Off") == 0)
                    {
                        if (switchData.mOnOff == true)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }

            // The whole property string is passed unchanged to IsCompleted; the trigger needs it
            // completed.
            string reqKeys = mapObject.GetProperty("RequiredKeys");
            if (reqKeys != null && !DalviLin.mGame.GetCurrentSave().IsCompleted(reqKeys))
            {
                return false;
            }

            // The inverse of RequiredKeys: the trigger is blocked once this key is completed.
            string exKeys = mapObject.GetProperty("ExcludedKeys");
            if (exKeys != null && DalviLin.mGame.GetCurrentSave().IsCompleted(exKeys))
            {
                return false;
            }

            // Requires the named item to be in the save, checked with the same pattern as the
            // keys.
            string reqItems = mapObject.GetProperty("RequiredItems");
            if (reqItems != null && !DalviLin.mGame.GetCurrentSave().IsItemAcquired(reqItems))
            {
                return false;
            }

            string exItems = mapObject.GetProperty("ExcludedItems");
            if (exItems != null && DalviLin.mGame.GetCurrentSave().IsItemAcquired(exItems))
            {
                return false;
            }

            // Absent properties impose nothing, so a map object with none of them always passes.
            return true;
        }

        public bool ShouldTrigger()
        {
            // An already-fired region returns false at once, without touching the save or the key
            // input.
            bool retVal = !mTriggered;

            if (retVal)
            {
                retVal = EvaluateTriggerConditions(mMapObject);

                if (mKeyCode != null)
                {
                    // &= does not short-circuit, so EvaluateKeyCode still runs and advances the
                    // sequence even when the save conditions have just failed.
                    retVal &= EvaluateKeyCode();
                }
            }

            return retVal;
        }
        
        /// <summary>
        /// Performs the action stored in mAction.
        /// </summary>
        internal void DoAction(THCharacter character)
        {
            THTriggerAction action = mAction;
            switch (action)
            { 
                // Region bounds are in pixels and are divided by 16 to get tile units. For
                // example, X=320 and Width=64 give destination column 20 and 4 columns. SourceX
                // and SourceY are read as tile indices.
                case (THTriggerAction.CopyTiles):
                    RectangleF bounds = mMapObject.GetBounds();
                    int sourceX = int.Parse(mMapObject.GetProperty("SourceX"));
                    int sourceY = int.Parse(mMapObject.GetProperty("SourceY"));
                    int destX = (int)bounds.X / 16;
                    int destY = (int)bounds.Y / 16;
                    int numCopyCols = (int)bounds.Width / 16;
                    int numCopyRows = (int)bounds.Height / 16;
                    THRenderLayer renderLayer = (THRenderLayer)Enum.Parse(
                        typeof(THRenderLayer), mMapObject.GetProperty("RenderLayer"), true);
                    THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
                    // Copies within the current tile map group, from the source rectangle to the
                    // region's own tile position on the named render layer.
                    tileMapGroup.CopyTiles(tileMapGroup, renderLayer, 
                        new Rectangle(sourceX, sourceY, numCopyCols, numCopyRows), 
                        new Point(destX, destY));
                break;

                // The key point is saved before the cutscene is pushed, and the cutscene is
                // created from mKeyPointName even when that name is empty.
                case (THTriggerAction.Dialogue):
                    if (!(string.IsNullOrEmpty(mKeyPointName)))
                    {
                        DalviLin.mGame.GetCurrentSave().AddKeyPoint(mKeyPointName);
                    }
                    THCutsceneState cutsceneState = 
                        DalviLin.mGame.GetCutsceneFactory().CreateCutscene(mKeyPointName, 
                        DalviLin.GetGameplay().GetContent(), null);
                    DalviLin.mGame.AddUIState(cutsceneState);
                break;

                case (THTriggerAction.DemoEnd):
					DalviLin.mGame.AddUIState (new THDemoEndState ());
                break;

                case (THTriggerAction.EnterApocalypseIndraBattle):
                    // Does nothing once IndraApocalypse is completed, though mTriggered is still
                    // set below.
                    if (!DalviLin.mGame.GetCurrentSave().IsCompleted(
                        "IndraApocalypse"))
                    {
                        DalviLin.mGame.mAudio.PlaySong(
                            "AV2_11Battle", true, 0, 0);
                        THRoom room = DalviLin.GetGameplay().GetCurrentRoom();

                        THApocalypseSaveStation apocalypseSaveStation = 
                            (THApocalypseSaveStation)room.GetSaveStation("CavernsEntranceSave1");
                        // Records the current room, plus the station's name and intake position,
                        // in the save's save-room fields.
                        DalviLin.mGame.GetCurrentSave().mSaveRoom =
                            DalviLin.GetGameplay().GetCurrentRoom().GetName();
                        DalviLin.mGame.GetCurrentSave().mSavePoint =
                            apocalypseSaveStation.GetName();
                        DalviLin.mGame.GetCurrentSave().mSaveRoomPos =
                            apocalypseSaveStation.GetIntakePos();

                        THIndraApocalypse indra = (THIndraApocalypse)room.GetNPC(
                            "IndraApocalypse");
                        indra.Spawn();

                        // The player can't move while they're watching the CG.
                        DalviLin.GetGameplay().GetHero().SetInputPaused(true);
                    }
                break;

                case (THTriggerAction.InstaDeath):
                    // Update passes the hero, so from there this kills the hero.
                    character.InstaKill();
                break;

                case (THTriggerAction.CheckPoint):
                    // Checkpoint saving is offered only while the save reports no Amashilama.
                    if(!DalviLin.mGame.GetCurrentSave().GetHasAmashilama())
					    DalviLin.mGame.AddUIState(new THCheckPointSaveState(character, this, null));
                break;

                case (THTriggerAction.EndingTrigger):
                    if (!(string.IsNullOrEmpty(mKeyPointName)))
                    {
                        DalviLin.mGame.GetCurrentSave().AddKeyPoint(mKeyPointName);
                    }
                    string switchName = mMapObject.GetProperty("PowerSwitch");
                    THSwitch theSwitch = (THSwitch)DalviLin.GetGameplay().GetCurrentRoom().GetNPC(switchName);
                    theSwitch.SetOnOff(true);
                    
                    // The type check stops a second THEndingState from being stacked; the repeat
                    // attempt is only logged.
                    if (!DalviLin.mGame.GetUIStateManager().ContainsStateOfType(typeof(THEndingState)))
                    {
                        DalviLinState endingState = new THEndingState();
                        DalviLin.mGame.AddUIState(endingState);
                    }
                    else
                    {
                        THDebug.PrintVerbose(THLogPriority.ERROR, "THTriggerRegion.DoAction():  Attempted to add THEndingState more than once!");
                    }

                break;

                case (THTriggerAction.HunterDroneTrigger):
                    // The as-cast plus null check makes this a no-op when the room has no matching
                    // NPC.
                    THHunterDroneIntro introNPC = DalviLin.GetGameplay().GetCurrentRoom().GetNPC("HunterDroneIntro") as THHunterDroneIntro;
                    if (introNPC != null)
                    {
                        introNPC.OnTriggerHit();
                    }
                break;

                case (THTriggerAction.KeyPoint):
                    if (!(string.IsNullOrEmpty(mKeyPointName)))
                    {
                        DalviLin.mGame.GetCurrentSave().AddKeyPoint(mKeyPointName);
                    }
                break;

                case (THTriggerAction.Message):
                    if (!(string.IsNullOrEmpty(mKeyPointName)))
                    {
                        DalviLin.mGame.GetCurrentSave().AddKeyPoint(mKeyPointName);
                    }
                    // TextKey is handed straight to THMessageState; a missing property passes
                    // null.
                    string textKey = mMapObject.GetProperty("TextKey");
                    THMessageState messageState = new THMessageState(textKey);
                    DalviLin.mGame.AddUIState(messageState);
                break;

                case (THTriggerAction.PowerOn):
                    if (!(string.IsNullOrEmpty(mKeyPointName)))
                    {
                        DalviLin.mGame.GetCurrentSave().AddKeyPoint(mKeyPointName);
                    }
                    // The same switch activation as EndingTrigger, without the ending state.
                    string switchName2 = mMapObject.GetProperty("PowerSwitch");
                    THSwitch theSwitch2 = (THSwitch)DalviLin.GetGameplay().GetCurrentRoom().GetNPC(switchName2);
                    theSwitch2.SetOnOff(true);
                break;

                case (THTriggerAction.UndergroundExplosion):
                    // Skipped once ArmAmashilama is acquired, so the shake and the flood happen
                    // only before that item.
                    if (!DalviLin.mGame.GetCurrentSave().IsItemAcquired("ArmAmashilama"))
                    {
                        int radius = int.Parse(mMapObject.GetProperty("Radius"));
                        DalviLin.GetGameplay().GetCurrentRoom().DoImpactShake(3, 4, 90.0f,
                            mMapObject.GetBounds().Center, radius, DalviLin.mGame.mAudio.mUndergroundExplosionSound);

                        // Any non-empty BeginFlood value also pushes a flood state after the
                        // shake.
                        if (!(string.IsNullOrEmpty(mMapObject.GetProperty("BeginFlood"))))
                        {
                            THFloodState floodState = new THFloodState(60, 0.05F, 240);
                            DalviLin.mGame.AddUIState(floodState);
                        }
                    }
                break;
                case (THTriggerAction.GameState):
                    string state = mMapObject.GetProperty("StateName");
                    // An empty or missing StateName adds no state.
                    if (!(string.IsNullOrEmpty(state)))
                    {
                        DalviLinState gameState = DalviLin.mGame.GetGameStateFactory().CreateGameState(DalviLin.mGame.mContent, state);
                        DalviLin.mGame.AddUIState(gameState);
                    }
                break;
            }

            // Set whatever the case did, so a guarded case that did nothing (e.g. an already
            // completed Indra battle) still uses up the trigger.
            mTriggered = true;
        }

        internal void Update()
        {
            // Check if hero has collided with trigger region..
            bool hitTrigger = false;
            THCharacter hero = DalviLin.GetGameplay().GetHero();
            Vector2 contactPoint = Vector2.Zero;
            switch(mEvaluationTime)
            {
                case (THTriggerEvaluationTime.OnPartialIntersection):
                // The contact point filled in here is not used afterwards; only the boolean result
                // matters.
                if(mBounds.ComputeIntersection(hero.GetWorldCollisionBounds(), ref contactPoint))
                {
                    hitTrigger = true;
                }
                break;
                case (THTriggerEvaluationTime.OnFullIntersection):
                // Both shapes are reduced to axis-aligned bounding rectangles before the
                // containment test.
                RectangleF rect = mBounds.CreateBoundingRect();
                if (rect.Contains(hero.GetWorldCollisionBounds().CreateBoundingRect()))
                {
                    hitTrigger = true;
                }
                break;
                case (THTriggerEvaluationTime.EveryFrame):
                hitTrigger = true;
                break;
            }

            // && short-circuits, so the save conditions and key input are checked only while the
            // hit test passes. Key-sequence progress is therefore made only while the hero is
            // inside the region, or on every frame in EveryFrame mode.
            if (hitTrigger && ShouldTrigger())
            {
                DoAction(hero);
            }
        }
    }
}
