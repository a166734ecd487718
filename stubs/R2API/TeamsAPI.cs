// Stand-in for R2API's team module: adds team indexes after the game's own teams.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static partial class TeamsAPI
    {
        public enum TeamClassification
        {
            None,
            Particular
        }

        public partial class TeamBehavior
        {
            public string name;
            public TeamClassification classification;

            public TeamBehavior(string name, TeamClassification classification)
            {
                this.name = name;
                this.classification = classification;
            }
        }

        static readonly Dictionary<TeamIndex, TeamBehavior> behaviors = new Dictionary<TeamIndex, TeamBehavior>();

        // A fresh world (EngineLoop.Reset) has no added teams (the catalog drops them too).
        static TeamsAPI()
        {
            UnityEngine.EngineLoop.onReset += behaviors.Clear;
        }

        // Team indexes are sbytes, so the added teams fit between the game's own and sbyte.MaxValue.
        public static int ModdedTeamCountLimit { get { return sbyte.MaxValue - (int)TeamIndex.Count; } }

        // Adds the team to the game's team catalog; None once the limit is reached.
        public static TeamIndex RegisterTeam(TeamDef teamDef, TeamBehavior behavior)
        {
            if (behaviors.Count >= ModdedTeamCountLimit) return TeamIndex.None;
            TeamIndex index = TeamCatalog.Register(teamDef);
            if (index != TeamIndex.None) behaviors[index] = behavior;
            return index;
        }
    }
}
