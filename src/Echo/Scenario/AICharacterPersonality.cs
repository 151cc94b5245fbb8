/*
 * Holds five integer trait scores for an AI character, two fixed profiles, and a lookup that picks
 * a profile from a preset. Each profile property returns a new value on every read.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct AICharacterPersonality
    {
        public int openness;
        public int orderliness;
        public int sociability;
        public int kindness;
        public int stability;

        public static AICharacterPersonality Default => new AICharacterPersonality
        {
            openness = 5,
            orderliness = 5,
            sociability = 5,
            kindness = 5,
            stability = 5,
        };

        public static AICharacterPersonality Instructor => new AICharacterPersonality
        {
            openness = 8,
            orderliness = 9,
            sociability = 7,
            kindness = 8,
            stability = 9,
        };

        /// <summary>
        /// CUSTOM gives the neutral profile of all fives and INSTRUCTOR gives the higher Instructor
        /// scores. Any other value, such as an enum cast from an unknown integer, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static AICharacterPersonality FromPreset(AICharacterPreset preset)
        {
            switch (preset) {
                case AICharacterPreset.CUSTOM:
                    return Default;
                case AICharacterPreset.INSTRUCTOR:
                    return Instructor;
                default:
                    throw new ArgumentOutOfRangeException(nameof(preset), preset, null);
            }
        }
    }
}
