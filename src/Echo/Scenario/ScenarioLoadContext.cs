/*
 * Immutable description of how a scenario was loaded: player count and play mode. Its members turn
 * these into decisions used elsewhere: which changes may be evaluated, whether the session has no
 * participants and which controller operates the parameters. A default value has isLoaded false,
 * which disallows all evaluation.
 */
namespace Echo.Scenario
{
    public readonly struct ScenarioLoadContext
    {
        public readonly int playerCount;
        public readonly bool isLoaded;
        public readonly ScenarioPlayMode playMode;
        
        public bool IsLoadedByExplore => playMode == ScenarioPlayMode.LOCAL;
        
        public ScenarioLoadContext(int playerCount, ScenarioPlayMode playMode)
        {
            this.playerCount = playerCount;
            this.playMode = playMode;
            isLoaded = true;
        }
        
        public bool AllowsForEvaluationOf(ChangeType type)
        {
            if (!isLoaded)
                return false;

            // Example: GROUP with one player counts as a non-local single-player session, so user
            // value changes are not evaluated there.
            if (IsLoadedAsNonLocalSinglePlayerSession && type == ChangeType.USER_VALUE)
                return false;
            
            return ParameterUtility.IsEvaluatableChange(type);
        }

        public bool IsLoadedAsNonLocalSinglePlayerSession
        {
            get
            {
                if(!isLoaded) return false;
                
                // LOCAL falls to the default branch and returns false.
                switch (playMode)
                {
                    case ScenarioPlayMode.GROUP:
                        return playerCount < 2;
                    case ScenarioPlayMode.INDIVIDUAL:
                        return true;
                    case ScenarioPlayMode.DEBUG:
                    default:
                        return false;
                }
            }
        }

        public bool IsLoadedWithoutParticipants
        {
            get
            {
                // DEBUG returns true even when isLoaded is false; GROUP and INDIVIDUAL need a
                // loaded context with zero players.
                switch (playMode)
                {
                    case ScenarioPlayMode.GROUP:
                    case ScenarioPlayMode.INDIVIDUAL:
                        return isLoaded && playerCount == 0;
                    case ScenarioPlayMode.LOCAL:
                        return false;
                    case ScenarioPlayMode.DEBUG:
                        return true;
                    default: return false;
                }
            }
        }
        
        public ParameterController OperatorController
        {
            get
            {
                // Play modes not listed give UNDETIRMINED; in GROUP and INDIVIDUAL the choice
                // follows IsLoadedWithoutParticipants.
                switch (playMode)
                {
                    case ScenarioPlayMode.GROUP:
                    case ScenarioPlayMode.INDIVIDUAL:
                        return IsLoadedWithoutParticipants
                            ? ParameterController.GUIDE_PLAYER
                            : ParameterController.GUIDE;
                    case ScenarioPlayMode.LOCAL:
                        return ParameterController.EXPLORE;
                    case ScenarioPlayMode.DEBUG:
                        return ParameterController.GUIDE_PLAYER;
                    default: return ParameterController.UNDETIRMINED;
                }
            }
        }
    }
}
