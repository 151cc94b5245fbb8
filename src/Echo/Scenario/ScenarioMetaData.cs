/*
 * Serializable scenario details: title, description, intro, an interaction type string, spectator
 * location, an autostart flag and a subscription tier.
 */
using System;

using Echo.Shared;

namespace Echo.Scenario
{
    [Serializable]
    public struct ScenarioMetaData
    {
        public string title;
        public string description;
        public string introText;
        public string interactionType;
        public string spectatorLocation;
        public bool usesAutoStart;
        public SubscriptionTier subscription;
    }
}
