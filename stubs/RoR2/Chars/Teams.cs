// Stand-in for the game's (RoR2) teams: team indexes, definitions, catalog, team components and the team manager.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    public partial class TeamDef
    {
        public string nameToken;
        public int softCharacterLimit;
        public float friendlyFireScaling = 1f;
        public GameObject levelUpEffect;
        public string levelUpSound;
    }

    public static partial class TeamCatalog
    {
        private static readonly List<TeamDef> teamDefs = new List<TeamDef>
        {
            new TeamDef { nameToken = "TEAM_NEUTRAL_NAME", softCharacterLimit = 40 },
            new TeamDef { nameToken = "TEAM_PLAYER_NAME", softCharacterLimit = 20, friendlyFireScaling = 0f, levelUpSound = "Play_UI_levelUp_player" },
            new TeamDef { nameToken = "TEAM_MONSTER_NAME", softCharacterLimit = 40, levelUpSound = "Play_UI_levelUp_enemy" },
            new TeamDef { nameToken = "TEAM_LUNAR_NAME", softCharacterLimit = 40 },
            new TeamDef { nameToken = "TEAM_VOID_NAME", softCharacterLimit = 40 },
        };

        private static readonly int builtInCount = teamDefs.Count;

        static TeamCatalog()
        {
            EngineLoop.onReset += () => teamDefs.RemoveRange(builtInCount, teamDefs.Count - builtInCount);
        }

        public static TeamDef GetTeamDef(TeamIndex teamIndex)
        {
            int index = (int)teamIndex;
            return index >= 0 && index < teamDefs.Count ? teamDefs[index] : null;
        }

        // Appends a team after the built-in ones (used by the R2API stand-in); None when the sbyte range is full.
        internal static TeamIndex Register(TeamDef teamDef)
        {
            if (teamDefs.Count > sbyte.MaxValue) return TeamIndex.None;
            teamDefs.Add(teamDef);
            return (TeamIndex)(teamDefs.Count - 1);
        }
    }

    public partial class TeamComponent : NetworkBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        private static GameObject sharedIndicatorPrefab;
        private GameObject defaultIndicatorPrefab;
        private TeamIndex _teamIndex = TeamIndex.None;
        private bool listed;
        public GameObject indicator;
        public CharacterBody body { get; private set; }

        public TeamIndex teamIndex
        {
            get { return _teamIndex; }
            set
            {
                if (_teamIndex == value) return;
                Unlist();
                _teamIndex = value;
                if (isActiveAndEnabled) List();
                if (body) SetupIndicator();
            }
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            return members.TryGetValue(teamIndex, out var list) ? list.AsReadOnly() : new List<TeamComponent>().AsReadOnly();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (!sharedIndicatorPrefab) sharedIndicatorPrefab = BodyCatalog.MakePrefab("TeamPositionIndicator");
            defaultIndicatorPrefab = sharedIndicatorPrefab;
        }

        private void OnEnable() { List(); }
        private void OnDisable() { Unlist(); }
        private void Start() { SetupIndicator(); }
        private void OnDestroy() { if (indicator) Destroy(indicator); }

        public void RebuildIndicator() { SetupIndicator(); }

        // Player-controlled bodies carry a position indicator made from the default prefab.
        private void SetupIndicator()
        {
            if (indicator) Destroy(indicator);
            indicator = null;
            if (!body || !body.isPlayerControlled || !defaultIndicatorPrefab) return;
            indicator = Instantiate(defaultIndicatorPrefab, transform);
            indicator.name = defaultIndicatorPrefab.name;
            PositionIndicator marker = indicator.GetComponent<PositionIndicator>();
            if (!marker) marker = indicator.AddComponent<PositionIndicator>();
            marker.targetTransform = transform;
            marker.ReCalcHeadOffset(transform);
        }

        private void List()
        {
            if (listed || _teamIndex == TeamIndex.None) return;
            if (!members.TryGetValue(_teamIndex, out var list)) members[_teamIndex] = list = new List<TeamComponent>();
            list.Add(this);
            listed = true;
        }

        private void Unlist()
        {
            if (listed && members.TryGetValue(_teamIndex, out var list)) list.Remove(this);
            listed = false;
        }
    }

    public partial class TeamFilter : NetworkBehaviour
    {
        public TeamIndex defaultTeam = TeamIndex.None;
        private TeamIndex _teamIndex = TeamIndex.None;
        private bool assigned;

        public TeamIndex teamIndex
        {
            get { return assigned ? _teamIndex : defaultTeam; }
            set { _teamIndex = value; assigned = true; }
        }
    }

    public partial class TeamManager : NetworkBehaviour
    {
        private static TeamManager _instance;
        private readonly Dictionary<TeamIndex, ulong> experience = new Dictionary<TeamIndex, ulong>();
        private readonly Dictionary<TeamIndex, uint> levels = new Dictionary<TeamIndex, uint>();
        public const uint naturalLevelCap = 99;

        // The run carries the team manager; it is made on the run's object the first time it is asked for.
        public static TeamManager instance
        {
            get
            {
                if (!_instance && Run.instance) _instance = Run.instance.gameObject.AddComponent<TeamManager>();
                return _instance;
            }
        }

        private void Awake() { _instance = this; }
        private void OnDestroy() { if (_instance == this) _instance = null; }

        // Experience needed to reach a level: 20 for level 2, each further level 1.55 times the previous step.
        public static ulong GetExperienceForLevel(uint level)
        {
            double total = 0, step = 20;
            for (uint l = 2; l <= level && l <= naturalLevelCap; l++) { total += step; step *= 1.55; }
            return (ulong)total;
        }

        public static uint FindLevelForExperience(ulong experience)
        {
            uint level = 1;
            while (level < naturalLevelCap && GetExperienceForLevel(level + 1) <= experience) level++;
            return level;
        }

        public uint GetTeamLevel(TeamIndex teamIndex)
        {
            return levels.TryGetValue(teamIndex, out uint level) ? level : 1u;
        }

        public ulong GetTeamExperience(TeamIndex teamIndex)
        {
            return experience.TryGetValue(teamIndex, out ulong value) ? value : 0ul;
        }

        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience)
        {
            if (teamIndex == TeamIndex.None) return;
            ulong total = GetTeamExperience(teamIndex) + experience;
            this.experience[teamIndex] = total;
            uint level = FindLevelForExperience(total);
            if (level != GetTeamLevel(teamIndex)) SetTeamLevel(teamIndex, level);
        }

        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel)
        {
            if (teamIndex == TeamIndex.None) return;
            newLevel = Math.Max(1u, newLevel);
            // Setting the level here only recalculates member stats; the game also plays the
            // team's level-up effect and sound for its members when the level rises.
            levels[teamIndex] = newLevel;
            ulong floor = GetExperienceForLevel(newLevel);
            if (GetTeamExperience(teamIndex) < floor || FindLevelForExperience(GetTeamExperience(teamIndex)) != newLevel)
                experience[teamIndex] = floor;
            foreach (TeamComponent member in GetTeamMembersCopy(teamIndex))
                if (member && member.body) member.body.RecalculateStats();
        }

        private static TeamComponent[] GetTeamMembersCopy(TeamIndex teamIndex)
        {
            var list = TeamComponent.GetTeamMembers(teamIndex);
            var copy = new TeamComponent[list.Count];
            list.CopyTo(copy, 0);
            return copy;
        }
    }
}
