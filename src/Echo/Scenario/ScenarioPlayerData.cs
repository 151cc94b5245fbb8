namespace Echo.Scenario
{
    /// <summary>
    /// Position of the local player among the scenario's players.
    /// </summary>
    public struct ScenarioPlayerData
    {
        // The photon actor number set in the photon room
        public int actorNumber;

        // The index in order of joining in the scenario
        public int numberInRoom;

        /// <summary>
        /// actorNumber -1 marks no actor. Both derived values give -1 here.
        /// </summary>
        public static ScenarioPlayerData Empty { get; } = new ScenarioPlayerData
        {
            actorNumber = -1,
            numberInRoom = 0,
            playersInRoom = 0,
        };

        /// <summary>
        /// numberInRoom counts from 1, so 1 gives 0.
        /// </summary>
        public int NumberInScenario => numberInRoom - 1;
        /// <summary>
        /// playersInRoom 3 gives 2.
        /// </summary>
        public int PlayersInScenario => playersInRoom - 1;

        // The number of players in this scenario
        public int playersInRoom;

        public ScenarioPlayerData(int actorNumber, int numberInRoom, int playersInRoom)
        {
            this.actorNumber = actorNumber;
            this.numberInRoom = numberInRoom;
            this.playersInRoom = playersInRoom;
        }
    }
}
