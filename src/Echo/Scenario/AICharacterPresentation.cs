/*
 * Serializable wrapper around the list of illustrations a character presents.
 */
using System;
using System.Collections.Generic;

namespace Echo.Scenario
{
    [Serializable]
    public struct AICharacterPresentation
    {
        public List<AICharacterIllustration> illustrations;
    }
}
