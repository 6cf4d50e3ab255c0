namespace WelveRex
{
    /// <summary>
    /// Carrier of baby drones. Each baby tells its carrier when it dies.
    /// </summary>
    class THCarrierDrone
    {
        #region Public Methods

        internal void OnBabyDeath(THNPC baby)
        {
        }

        #endregion
    }
}
