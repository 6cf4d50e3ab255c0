/*
 * Registers a townsperson under the factory key "THOracle". When a permissions hack hits it, the
 * DLG_Oracle3 cutscene plays if the current save has not completed it yet. The same hack always
 * switches on the room's FilterPower switch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THOracle))]
    class THOracle : THTownsPerson
    {   
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THOracle", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            // The vertical flip flag is not used, and the townsperson is created with -1 infected
            // minutes.
            THTownsPerson person = new THOracle(content, npcData, mapObject, position, flipH, -1);

            return person;
        }

        protected override void ApplyInstantHack(THHackEffect hack)
        {
            // The base hack handling runs before the permissions case.
            base.ApplyInstantHack(hack);

            switch(hack.mData.mType)
            {
                case THHackEffectType.PERMISSIONS:
                    if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_Oracle3"))
                    {
                        THCutsceneState cs = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_Oracle3", DalviLin.GetGameplay().GetContent(), null);
                        DalviLin.mGame.AddUIState(cs);
                    }

                    ((THSwitch)DalviLin.GetGameplay().GetCurrentRoom().GetNPC("FilterPower")).SetOnOff(true);
                    break;
            }            
        }

        public THOracle(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position, bool flipH, int infectedMinutes) :
            base(content, npcData, mapObject, position, flipH, infectedMinutes)
        {
        }

        /// <summary>
        /// The mouth point sits 74 units above the character's position.
        /// </summary>
        internal override Vector2 GetMouthPosition()
        {
            return new Vector2(mPosition.X, mPosition.Y - 74);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }        
    }
}
