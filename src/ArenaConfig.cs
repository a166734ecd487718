/*
 * Builds the mod's BepInEx settings and registers a matching Risk Of Options control for each one.
 * ArenaConfig's constructor creates ArenaConfigMigration first, since every General and Local
 * entry is bound through it. It then binds the shared lobby and map entries, creates a profile for
 * each of FFA, Teams and KOTH, and binds the local control entries. Migration.Complete runs last,
 * and saving is held back until the end. Entries recorded by Track bump MatchRevision whenever
 * they change. MatchSettings copies one mode profile's current values into plain fields.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;

namespace ArenaPvP {
    /// <summary>
    /// Construction order matters here. Every migrated Read and Bind must happen before
    /// Migration.Complete, because Complete deletes only the legacy keys collected so far and then
    /// turns migration off.
    /// </summary>
    sealed class ArenaConfig {
        /// <summary>
        /// Holds exactly the FFA, Teams and KOTH profiles. Profile and IsEnabled depend on all
        /// three being added in the constructor.
        /// </summary>
        readonly Dictionary<ArenaMode, ArenaModeConfig> profiles = new Dictionary<ArenaMode, ArenaModeConfig>();
        /// <summary>
        /// Holds the entries whose changes advance MatchRevision. Track fills it and never adds the
        /// same entry twice.
        /// </summary>
        readonly List<ConfigEntryBase> matchEntries = new List<ConfigEntryBase>();
        internal readonly ConfigEntry<ArenaMode> DefaultMode;
        internal readonly ConfigEntry<string> MapBlacklist;
        internal readonly ConfigEntry<string> DefaultMap;
        internal readonly ConfigEntry<bool> AutoOpen;
        internal readonly ConfigEntry<bool> ShowNametags;
        internal readonly ConfigEntry<bool> ShowOpponentArrows;
        internal readonly ConfigEntry<KeyboardShortcut> PickerKey;
        internal readonly ConfigEntry<KeyboardShortcut> BoardKey;
        internal readonly ConfigEntry<KeyboardShortcut> VoteKey;
        internal readonly ArenaConfigMigration Migration;
        /// <summary>
        /// Holds the old "Rewards per event" value clamped to 0..12 when migrating, and 1
        /// otherwise. For example, a stored 20 becomes 12 and a stored -3 becomes 0.
        /// </summary>
        internal readonly int LegacyRewardAmount;
        internal IEnumerable<ConfigEntryBase> MatchEntries { get { return matchEntries; } }
        /// <summary>
        /// Starts at 1 and is raised by the SettingChanged handler. The wrap check keeps it from
        /// ever holding 0.
        /// </summary>
        internal uint MatchRevision { get; private set; } = 1;

        internal ArenaConfig(ConfigFile file) {
            // Saving is switched off so each Bind and migrated value assignment does not write the
            // file separately. The finally block restores the flag and saves once.
            bool autoSave = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            // Must exist before the first General or Local call, because both bind through it.
            Migration = new ArenaConfigMigration(file);
            try {
                // When no migration is needed, the legacy key is never read and the amount stays
                // 1.
                LegacyRewardAmount = Migration.Needed ? Math.Max(0, Math.Min(12, Migration.Read<int>("01 Rewards", "Rewards per event", 1))) : 1;
                Heading("01 General", "Lobby");
                DefaultMode = General("Default Arena mode", "05 Match", ArenaMode.FFA, "Mode used with no votes and as the tie-break for mode votes. Each mode has its own gameplay profile in the tabs below.");
                Add(new ChoiceOption(DefaultMode));
                Heading("01 General", "Map voting");
                DefaultMap = General("Default map", "07 Maps", "golemplains", "Host default before map votes. Blacklist and enabled DLC rules take priority. Shared by all Arena modes; applies in the lobby.");
                // Opens the same stage picker as the blacklist button below, but with the first
                // argument false instead of true.
                Add(new GenericButtonOption("Default map", "01 General", "Choose the shared default map by stage image.", "Choose stage", delegate { ArenaStageSettings.Open(false, false); }));
                MapBlacklist = General("Blacklisted map names", "07 Maps", "bazaar", "Stages excluded from map voting in every Arena mode. Bazaar Between Time is excluded by default. Applies in the lobby.");
                Add(new GenericButtonOption("Blacklisted map names", "01 General", "Tick stages to blacklist them for Arena map voting.", "Choose stages", delegate { ArenaStageSettings.Open(true, false); }));
                // Each profile receives this instance. The profiles are created after the General
                // entries and before the Controls entries.
                profiles.Add(ArenaMode.FFA, new ArenaModeConfig(this, ArenaMode.FFA));
                profiles.Add(ArenaMode.Teams, new ArenaModeConfig(this, ArenaMode.Teams));
                profiles.Add(ArenaMode.KOTH, new ArenaModeConfig(this, ArenaMode.KOTH));
                Heading("05 Controls", "Keybinds");
                PickerKey = Local("Open reward picker", new KeyboardShortcut(KeyCode.F2), "Open or close your personal reward picker.");
                BoardKey = Local("Toggle scoreboard", new KeyboardShortcut(KeyCode.F3), "Toggle your scoreboard.");
                VoteKey = Local("Open map vote", new KeyboardShortcut(KeyCode.F4), "Open or close map voting in the Arena lobby.");
                Add(new KeyBindOption(PickerKey));
                Add(new KeyBindOption(BoardKey));
                Add(new KeyBindOption(VoteKey));
                Heading("05 Controls", "Names and arrows");
                // The older nametag setting lived under "05 Match". Its value becomes the fallback
                // for the "06 Local controls" lookup in Bind. The order of precedence is the "06"
                // value, then the "05 Match" value, then true.
                bool showNametags = Migration.Needed ? Migration.Read<bool>("05 Match", "Show player nametags", true) : true;
                ShowNametags = Migration.Bind("05 Controls", "Show player nametags", "06 Local controls", "Show player nametags", true,
                    new ConfigDescription("Show overhead names on your screen. Does not change other clients or scoreboard names."), showNametags);
                ShowOpponentArrows = Local("Show opponent arrows", true, "Show player position arrows on your screen. Team modes use Red/Blue colours.");
                Add(new CheckBoxOption(ShowNametags));
                Add(new CheckBoxOption(ShowOpponentArrows));
                Heading("05 Controls", "Reward menu");
                AutoOpen = Local("Open new rewards automatically", true, "Open new item offers automatically, including arrivals behind banked rewards. Automatic opening waits until a vehicle or uninterruptible ability ends. Double-tap and release W to close without spending the reward. This preference stays local; existing saved choices are preserved.");
                Add(new CheckBoxOption(AutoOpen));
                // Removes every legacy key read above and sets the schema to 2. On later runs
                // Needed is false, so every Bind keeps its stored values.
                Migration.Complete();
                ModSettingsManager.SetModDescription("General contains shared lobby/maps. FFA, Teams and KOTH each have independent host gameplay profiles. Controls contains local keys, names, arrows and menu preferences. Existing saved rules are copied into all three profiles on upgrade. Mode rules apply to new matches; the active mode's scrapper toggle is live.", "com.alvalor.arenapvp", "RiskOfArena");
            } finally {
                // Runs even if a bind throws, so the file's auto-save setting is always put back.
                // It saves once only if auto-save was on.
                file.SaveOnConfigSet = autoSave;
                if (autoSave) file.Save();
            }
            // Registered after all binding, so values assigned during migration do not bump
            // MatchRevision. Changes to untracked entries, such as the keybinds, are ignored.
            file.SettingChanged += delegate(object sender, SettingChangedEventArgs args) {
                if (matchEntries.Contains(args.ChangedSetting)) {
                    ++MatchRevision;
                    // A uint increment past its maximum wraps to 0 without an error, and this
                    // resets it to 1.
                    if (MatchRevision == 0) MatchRevision = 1;
                }
            };
        }

        /// <summary>
        /// Throws KeyNotFoundException for any mode other than the three added in the constructor.
        /// </summary>
        internal ArenaModeConfig Profile(ArenaMode mode) { return profiles[mode]; }
        internal bool IsEnabled(ConfigEntryBase entry) {
            // The first profile whose Category equals the entry's section decides. Entries outside
            // every profile section, such as the General and Controls entries, count as enabled.
            foreach (ArenaModeConfig profile in profiles.Values) if (profile.Category == entry.Definition.Section) return profile.Enabled(entry);
            return true;
        }

        /// <summary>
        /// Every option is registered under the same mod GUID and display name that
        /// SetModDescription uses.
        /// </summary>
        internal void Add(BaseOption option) { ModSettingsManager.AddOption(option, "com.alvalor.arenapvp", "RiskOfArena"); }
        internal void Heading(string category, string title) { Add(new ArenaSettingsHeading(category, title)); }
        internal void Track(ConfigEntryBase entry) {
            // Skips entries whose section ArenaRules does not treat as a match setting group, so
            // they never affect MatchRevision.
            if (ArenaRules.IsMatchSettingGroup(entry.Definition.Section) && !matchEntries.Contains(entry)) matchEntries.Add(entry);
        }
        /// <summary>
        /// Binds under "01 General", migrating from the same name in oldSection. The default also
        /// serves as the legacy fallback, so a missing old key leaves the default in place.
        /// </summary>
        ConfigEntry<T> General<T>(string name, string oldSection, T value, string description) {
            ConfigEntry<T> entry = Migration.Bind("01 General", name, oldSection, name, value, new ConfigDescription(description), value);
            Track(entry);
            return entry;
        }
        /// <summary>
        /// Binds under "05 Controls", migrating from "06 Local controls". These entries are not
        /// tracked, so changing them never bumps MatchRevision.
        /// </summary>
        ConfigEntry<T> Local<T>(string name, T value, string description) {
            return Migration.Bind("05 Controls", name, "06 Local controls", name, value, new ConfigDescription(description), value);
        }
    }

    /// <summary>
    /// Snapshots one mode's profile when it is constructed. Later config edits do not reach an
    /// existing instance.
    /// </summary>
    sealed class MatchSettings {
        internal ItemSelection Selection;
        internal ArenaMode Mode;
        internal int FocusCaptures;
        internal int StartingBots;
        internal float BotThinkSeconds;
        internal float FocusChargeSeconds;
        internal float FocusRadius;
        internal float FocusMoveSeconds;
        internal bool AntiOneShot, RandomAutoLevel;
        internal float AntiBurstSeconds, RandomLevelSeconds;
        internal RespawnRule Respawn;
        internal bool OnStart, OnDeath, OnKill, OnTimer, AllowLevel, IncludeLunar, IncludeVoid, IncludeBoss;
        internal bool IncludeSpecial, IncludeEquipment, IncludeRestricted, Catchup, NoFallDamage;
        internal bool EnableScrapper;
        internal int StartingRewards, DeathRewards, KillRewards, TimedRewards, DraftSize, KillLimit, InitialCap, CapStep, MaximumLevel;
        internal int CommonWeight, GreenWeight, RedWeight;
        internal float ItemInterval, RespawnSeconds, ProtectionSeconds, CapInterval, MatchMinutes, WarmupSeconds;
        internal float DamageScale;
        internal float HealOnKill;
        internal string BannedItems, BannedEquipment;
        internal readonly EssenceWeights WeightedEssences;

        internal MatchSettings(ArenaConfig config, ArenaMode mode) {
            ArenaModeConfig profile = config.Profile(mode);
            Selection = profile.Selection.Value;
            Respawn = profile.Respawn.Value;
            Mode = mode;
            // The focus entries and KillLimit may be null on a profile. In that case fixed values
            // are used: 3 captures, 45 s charge, radius 25, 8 s move, and a kill limit of 0.
            FocusCaptures = profile.FocusCaptures == null ? 3 : profile.FocusCaptures.Value;
            StartingBots = profile.StartingBots.Value;
            BotThinkSeconds = profile.BotThinkSeconds.Value;
            FocusChargeSeconds = profile.FocusChargeSeconds == null ? 45f : profile.FocusChargeSeconds.Value;
            FocusRadius = profile.FocusRadius == null ? 25f : profile.FocusRadius.Value;
            FocusMoveSeconds = profile.FocusMoveSeconds == null ? 8f : profile.FocusMoveSeconds.Value;
            AntiOneShot = profile.AntiOneShot.Value;
            AntiBurstSeconds = profile.AntiBurstSeconds.Value;
            RandomAutoLevel = profile.RandomAutoLevel.Value;
            RandomLevelSeconds = profile.RandomLevelSeconds.Value;
            OnStart = profile.OnStart.Value;
            OnDeath = profile.OnDeath.Value;
            OnKill = profile.OnKill.Value;
            OnTimer = profile.OnTimer.Value;
            AllowLevel = profile.AllowLevel.Value;
            IncludeLunar = profile.IncludeLunar.Value;
            IncludeVoid = profile.IncludeVoid.Value;
            IncludeBoss = profile.IncludeBoss.Value;
            IncludeSpecial = profile.IncludeSpecial.Value;
            Catchup = profile.Catchup.Value;
            IncludeEquipment = profile.IncludeEquipment.Value;
            IncludeRestricted = profile.IncludeRestricted.Value;
            EnableScrapper = profile.EnableScrapper.Value;
            NoFallDamage = profile.NoFallDamage.Value;
            StartingRewards = profile.StartingRewards.Value;
            DeathRewards = profile.DeathRewards.Value;
            KillRewards = profile.KillRewards.Value;
            TimedRewards = profile.TimedRewards.Value;
            DraftSize = profile.DraftSize.Value;
            KillLimit = profile.KillLimit == null ? 0 : profile.KillLimit.Value;
            InitialCap = profile.InitialCap.Value;
            CapStep = profile.CapStep.Value;
            MaximumLevel = profile.MaximumLevel.Value;
            CommonWeight = profile.CommonWeight.Value;
            GreenWeight = profile.GreenWeight.Value;
            RedWeight = profile.RedWeight.Value;
            // The six essence chances are passed in this order: white, green, red, void, lunar,
            // equipment.
            WeightedEssences = new EssenceWeights(profile.WhiteEssenceChance.Value, profile.GreenEssenceChance.Value, profile.RedEssenceChance.Value, profile.VoidEssenceChance.Value, profile.LunarEssenceChance.Value, profile.EquipmentEssenceChance.Value);
            ItemInterval = profile.ItemInterval.Value;
            RespawnSeconds = profile.RespawnSeconds.Value;
            ProtectionSeconds = profile.ProtectionSeconds.Value;
            CapInterval = profile.CapInterval.Value;
            MatchMinutes = profile.MatchMinutes.Value;
            WarmupSeconds = profile.WarmupSeconds.Value;
            DamageScale = profile.DamageScale.Value;
            HealOnKill = profile.HealOnKill.Value;
            BannedItems = profile.BannedItems.Value;
            BannedEquipment = profile.BannedEquipment.Value;
        }
    }

    /// <summary>
    /// Tracks migration with an integer schema entry in "00 Internal". Values below 2 mean the old
    /// layout still has to be copied. Every legacy key it reads is remembered so Complete can
    /// delete it.
    /// </summary>
    sealed class ArenaConfigMigration {
        readonly ConfigFile file;
        readonly ConfigEntry<int> schema;
        readonly HashSet<ConfigDefinition> legacy = new HashSet<ConfigDefinition>();
        /// <summary>
        /// Reads the entry on every call, so it turns false as soon as Complete stores 2.
        /// </summary>
        internal bool Needed { get { return schema.Value < 2; } }

        internal ArenaConfigMigration(ConfigFile file) {
            this.file = file;
            schema = file.Bind("00 Internal", "Settings schema", 0, "Internal settings migration version.");
        }
        internal T Read<T>(string section, string name, T fallback) {
            // Binding with the fallback as the default means an absent old key yields the
            // fallback. The key this creates is removed later by Complete.
            ConfigEntry<T> entry = file.Bind(section, name, fallback, "Legacy value migrated to mode profiles.");
            legacy.Add(entry.Definition);
            return entry.Value;
        }
        internal ConfigEntry<T> Bind<T>(string section, string name, string oldSection, string oldName, T factory, ConfigDescription description, T legacyFallback) {
            ConfigEntry<T> entry = file.Bind(section, name, factory, description);
            // While migrating, the old value overwrites whatever is already stored under the new
            // key. Once migration is finished, the stored value is kept.
            if (Needed) entry.Value = Read(oldSection, oldName, legacyFallback);
            return entry;
        }
        internal ConfigEntry<ItemSelection> Selection(string section, string name, string description) {
            ConfigEntry<ItemSelection> entry = file.Bind(section, name, ItemSelection.Command, description);
            ItemSelection parsed;
            // The old string is normalized and parsed without regard to case. A numeric string can
            // parse to an undefined value, so IsDefined rejects it. If parsing fails, the entry
            // keeps its stored value or Command.
            if (Needed && Enum.TryParse(SelectionNames.Normalize(Read("01 Rewards", "Item selection", "Command")), true, out parsed) && Enum.IsDefined(typeof(ItemSelection), parsed)) entry.Value = parsed;
            return entry;
        }
        internal void Complete() {
            if (!Needed) return;
            // Deletes each legacy key and then raises the schema, so later runs skip migration
            // entirely.
            foreach (ConfigDefinition definition in legacy) file.Remove(definition);
            schema.Value = 2;
        }
    }
}
