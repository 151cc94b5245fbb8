/*
 * Holds an AI character's voice parameters; Default builds a new instance on each read, with
 * English, full volume and no speech boost.
 */
namespace Echo.AI
{
    public struct AICharacterVoice
    {
        public string           name;
        public string           voiceIdentifier;
        public string           language;
        public float            volume;
        public float            speechBoost;

        public static AICharacterVoice Default => new()
        {
            name            = string.Empty,
            voiceIdentifier = "gUABw7pXQjhjt0kNFBTF",
            language        = "en",
            volume          = 1.0f,
            speechBoost     = 0.0f,
        };
    }
}
