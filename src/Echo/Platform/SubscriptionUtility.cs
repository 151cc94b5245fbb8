/*
 * Filters AI character voices by subscription tier: individual and team tiers keep only voices
 * whose language is "en", while none, enterprise and any other tier keep them all; a null sequence
 * becomes an empty one.
 */
using System.Collections.Generic;
using System.Linq;

namespace Echo.Platform
{
    public static class SubscriptionUtility
    {
        public static IEnumerable<AI.AICharacterVoice> ConformSubscription(this IEnumerable<AI.AICharacterVoice> voices, Shared.SubscriptionTier tier)
        {
            if (voices == null) return System.Array.Empty<AI.AICharacterVoice>();

            return tier switch
            {
                Shared.SubscriptionTier.NONE => voices,
                Shared.SubscriptionTier.INDIVIDUAL => voices.Where(voice => voice.language == "en"),
                Shared.SubscriptionTier.TEAM => voices.Where(voice => voice.language == "en"),
                Shared.SubscriptionTier.ENTERPRISE => voices,
                _ => voices,
            };
        }
    }
}
