using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    /// <summary>
    /// Drone that carries baby drones. Each baby tells its carrier when it dies, and the carrier
    /// forgets it.
    /// </summary>
    class THCarrierDrone : THNPC
    {
        #region Private Members

        private List<THNPC> mBabies = new List<THNPC>();

        #endregion

        #region Public Methods

        public THCarrierDrone(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
        }

        internal void OnBabyDeath(THNPC baby)
        {
            mBabies.Remove(baby);
        }

        #endregion
    }
}
