namespace Echo.Networking
{
    /// <summary>
    /// This class contains layouts which define the location of Network prefabs in the Resource folder. 
    /// </summary> 
    public static class PunPrefabs
    {
        /// <summary>
        /// Each name must match a prefab under a Resources folder for instantiation.
        /// </summary>
        public const string PLAYER_PROXY = "PlayerProxy";
        public const string SCENARIO_SYNCHRONIZER = "ScenarioSynchronizer";
        public const string SCENARIO_POINTER = "ScenarioPointer";
    }
}
