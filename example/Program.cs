/*
 * Runs the ArenaPvP plug-in without the mod loader and drives the game from text commands. Main
 * reads the flags, then calls Load, then passes each input line to Execute until the input ends or
 * `quit` is read. Load fills the shared `commands` table and boots the game. It then adds the
 * chosen plug-ins to one persistent manager object, fires the load event and hosts or joins a
 * lobby. Execute looks up the first word of a line in `commands` and runs the action with the
 * remaining words. Most actions then advance the engine briefly so their effects settle before the
 * next line. Name lookups (User, Body, Master, Nearest, Spot, Option) throw ArgumentException, and
 * Execute prints that message and reads on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;

// The start: does the mod loader's part (loads the ArenaPvP plug-in) and the game's and players'
// part on commands, one a line, from stdin or a script file. `help` lists the commands.
public static class Program
{
    /// <summary>
    /// Same GUID as the plug-in's [BepInPlugin], so "--config" copies into the "&lt;Guid&gt;.cfg"
    /// the plug-in's config opens, and Option lists this plug-in's options.
    /// </summary>
    const string Guid = "com.alvalor.arenapvp";
    /// <summary>
    /// Keyed by the command word with the default case-sensitive comparer, so "Help" is unknown. A
    /// later assignment to an existing key replaces it, which WorldCommands uses to chain `help`.
    /// </summary>
    static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>();
    /// <summary>
    /// Kept across scene loads by DontDestroyOnLoad in Load, since the plug-ins live on it as
    /// components.
    /// </summary>
    static GameObject manager;

    public static int Main(string[] args)
    {
        // Each argument that is neither a flag nor a flag's value replaces this, so the last
        // script file named wins.
        TextReader input = System.Console.In;
        var optional = new List<string>();
        // Substring(7) drops the 7 characters of "--with-", so "--with-options" adds "options".
        // The config copy happens before Load, so the plug-in's constructor reads the copied file.
        // ClientPeer.Option advances i itself when it consumes a value.
        for (int i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--with-")) optional.Add(args[i].Substring(7));
            else if (args[i] == "--config" && i + 1 < args.Length) File.Copy(args[++i], Guid + ".cfg", true); // start from a given (old-layout) config file
            else if (ClientPeer.Option(args, ref i)) { } // --listen PORT, --join PORT, --name NAME
            else input = new StreamReader(args[i]);
        // The command table and the game must exist before the first line runs.
        Load(optional);
        string line;
        // Stops at end of input or at `quit`; every other line, failed or not, lets the loop go
        // on.
        while ((line = input.ReadLine()) != null)
            if (!Execute(line)) break;
        return 0;
    }

    // The mod loader's part: the manager object, the plug-ins on it, then the game's load event and a hosted (or joined) lobby.
    public static void Load(IEnumerable<string> optional)
    {
        // Must run before WorldCommands, which reads commands["help"] to chain it and would
        // otherwise throw KeyNotFoundException.
        Commands();
        WorldCommands();
        ClientPeer.Commands(commands);
        RoR2Application.Boot();
        manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        // ArenaPvP's assembly is always scanned; the Chainloader's assembly is scanned only when
        // some "--with-" text was given, so its plug-in classes can be picked.
        var assemblies = new List<System.Reflection.Assembly> { typeof(ArenaPvP.Plugin).Assembly };
        if (optional.Any()) assemblies.Add(typeof(Chainloader).Assembly);
        // Takes concrete BaseUnityPlugin subclasses marked [BepInPlugin]. ArenaPvP.Plugin always
        // passes; any other class passes only if its full name contains a "--with-" text in any
        // case. For example "options" matches a name containing "Options". Each plug-in is built
        // here, in the order the assemblies list their types.
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.IsDefined(typeof(BepInPlugin), false)
                && (type == typeof(ArenaPvP.Plugin) || optional.Any(o => type.FullName.IndexOf(o, StringComparison.OrdinalIgnoreCase) >= 0)))
                manager.AddComponent(type);
        // Fired only after the plug-ins are on the manager, so their handlers for the load event
        // see it.
        RoR2Application.FireOnLoad();
        ClientPeer.HostOrJoin();
        // One fixed step so the lobby exists before the first command is read.
        EngineLoop.Step(Time.fixedDeltaTime);
    }

    public static bool Execute(string line)
    {
        // Empty entries are dropped, so "join  Bob" gives ["join", "Bob"]. Blank lines and lines
        // starting with "#" are skipped without being echoed.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return true;
        if (words[0] == "quit") return false;
        System.Console.WriteLine("> " + line.Trim());
        // Any exception the command throws (an unknown name, an unparsable number, a missing word
        // giving IndexOutOfRangeException) is printed, and the script carries on.
        if (!commands.TryGetValue(words[0], out var command)) { System.Console.WriteLine("unknown command; try help"); return true; }
        try { command(words.Skip(1).ToArray()); }
        catch (Exception error) { System.Console.WriteLine("error: " + error.Message); }
        return true;
    }

    /// <summary>
    /// Joins the words from `from` on with single spaces, so multi-word names survive the split;
    /// "Big   Bob" arrives as "Big Bob".
    /// </summary>
    static string Rest(string[] args, int from = 0) => string.Join(" ", args.Skip(from));
    /// <summary>
    /// The first user whose name matches in any case; no match throws "no player named".
    /// </summary>
    static NetworkUser User(string name) =>
        NetworkUser.readOnlyInstancesList.FirstOrDefault(u => string.Equals(u.userName, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("no player named " + name);
    // A player's body, or else a living character named so (e.g. a summoned LemurianBody), or "#N" the body of master N (as `ai` lists).
    static CharacterBody Body(string name) =>
        (name.StartsWith("#") ? CharacterMaster.readOnlyInstancesList.FirstOrDefault(m => m && "#" + m.netId.Value == name)?.GetBody()
            : NetworkUser.readOnlyInstancesList.Any(u => string.Equals(u.userName, name, StringComparison.OrdinalIgnoreCase)) ? User(name).GetCurrentBody()
            : CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && string.Equals(b.name, name, StringComparison.OrdinalIgnoreCase)) ?? User(name).GetCurrentBody())
        ?? throw new ArgumentException(name + " has no body");
    /// <summary>
    /// Advances the engine by this much game time; the commands use it so spawns, deaths and UI
    /// changes land before the next line.
    /// </summary>
    static void Frames(float seconds) => EngineLoop.Run(seconds);

    static void Commands()
    {
        commands["help"] = _ => System.Console.WriteLine(string.Join(" | ", new[] {
            "join NAME", "client NAME", "leave NAME", "players", "difficulty NAME", "launch", "endrun", "wait SECONDS", "frames N",
            "rule CHOICE", "key KEY", "hold KEY on|off", "click TEXT", "click ROW > TEXT", "rclick TEXT", "type FIELD = TEXT", "slide ROW = VALUE", "screen", "options", "set NAME = VALUE", "press NAME",
            "damage ATTACKER VICTIM AMOUNT", "kill ATTACKER VICTIM", "respawn NAME", "void NAME", "where NAME", "goto NAME X Y Z|PLAYER|WORLD-LABEL", "quit" }));
        commands["join"] = a => { NetworkUser.CreateLocalPlayer(Rest(a)); Frames(.1f); };
        commands["client"] = a => { NetworkUser.CreateClientPlayer(Rest(a)); Frames(.1f); };
        commands["leave"] = a => { User(Rest(a)).Leave(); Frames(.1f); };
        commands["players"] = _ =>
        {
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                var body = user.GetCurrentBody();
                System.Console.WriteLine(user.userName + (body ? " body " + body.name + " health " + Mathf.Round(body.healthComponent.health) + "/" + Mathf.Round(body.healthComponent.fullHealth)
                    + " team " + (int)body.teamComponent.teamIndex + " level " + body.level : " no body"));
            }
        };
        // Compares with the localized name, so "difficulty arena" finds the Arena difficulty whose
        // token Plugin.Awake maps to "Arena". Null definitions in the catalog are skipped.
        commands["difficulty"] = a =>
        {
            string name = Rest(a);
            // The pre-game controller exists only in the lobby, so this refuses once a run has
            // begun.
            if (!PreGameController.instance) { System.Console.WriteLine("no lobby: a run is on"); return; }
            for (int i = 0; i < DifficultyCatalog.difficultyCount; i++)
            {
                var def = DifficultyCatalog.GetDifficultyDef((DifficultyIndex)i);
                if (def != null && string.Equals(Language.GetString(def.nameToken), name, StringComparison.OrdinalIgnoreCase))
                {
                    System.Console.WriteLine(PreGameController.instance.SetDifficulty((DifficultyIndex)i) ? "difficulty " + name : "difficulty refused");
                    Frames(.1f);
                    return;
                }
            }
            System.Console.WriteLine("no difficulty named " + name);
        };
        // Called without a lobby, PreGameController.instance is null and the resulting exception
        // is printed by Execute.
        commands["launch"] = _ => { PreGameController.instance.StartLaunch(); Frames(1.5f); };
        commands["endrun"] = _ => { NetworkSession.instance.EndRun(); Frames(.5f); };
        // Invariant culture, so "0.5" parses the same under any system locale.
        commands["wait"] = a => Frames(float.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture));
        // Runs N fixed steps; zero or a negative N runs none.
        commands["frames"] = a => { for (int i = int.Parse(a[0]); i > 0; i--) EngineLoop.Step(Time.fixedDeltaTime); };
        commands["key"] = a => { Input.Press(Key(a[0])); EngineLoop.Step(Time.fixedDeltaTime); EngineLoop.Step(Time.fixedDeltaTime); };
        // Holds unless the second word is exactly "off"; a missing second word means on.
        commands["hold"] = a => { Input.Hold(Key(a[0]), a.Length < 2 || a[1] != "off"); EngineLoop.Step(Time.fixedDeltaTime); };
        commands["click"] = a =>
        {
            string[] parts = Rest(a).Split(" > ", 2); // ROW > TEXT: the control captioned TEXT inside the row captioned ROW
            System.Console.WriteLine((parts.Length > 1 ? EventSystem.ClickTextIn(parts[0], parts[1]) : EventSystem.ClickText(Rest(a))) ? "clicked" : "no such button");
            Frames(.1f);
        };
        commands["rclick"] = a => { System.Console.WriteLine(EventSystem.ClickText(Rest(a), PointerEventData.InputButton.Right) ? "clicked" : "no such button"); Frames(.1f); };
        commands["type"] = a =>
        {
            // Splits at the first '=' only, so "type Name = a=b" types "a=b" into "Name". Without
            // '=' an empty text is typed.
            string[] parts = Rest(a).Split('=', 2);
            System.Console.WriteLine(EventSystem.TypeText(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "") ? "typed" : "no such field");
            Frames(.1f);
        };
        commands["rule"] = a =>
        {
            // Looks the choice up by its global name. The rule book is read back afterwards, so a
            // choice the lobby rejects prints "rule refused".
            var choice = RoR2.RuleCatalog.FindChoiceDef(Rest(a)) ?? throw new ArgumentException("no rule choice " + Rest(a) + " (e.g. Expansions.DLC1.Off)");
            PreGameController.instance.ApplyChoice(choice);
            System.Console.WriteLine(PreGameController.instance.readOnlyRuleBook.IsChoiceActive(choice) ? "rule " + choice.globalName : "rule refused");
            Frames(.1f);
        };
        commands["slide"] = a =>
        {
            string[] parts = Rest(a).Split('=', 2);
            // && stops before parsing when there is no '=', so a missing value prints "no such
            // slider" instead of throwing; an unparsable value still throws FormatException.
            System.Console.WriteLine(parts.Length > 1 && EventSystem.SlideText(parts[0].Trim(), float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)) ? "slid" : "no such slider (or greyed out)");
            Frames(.1f);
        };
        commands["screen"] = _ => System.Console.WriteLine(EventSystem.ScreenText());
        commands["options"] = _ =>
        {
            // The page's rows as the options mod builds them: an option whose row is a titled bar prints as a heading bar.
            var page = new GameObject("Mod Options page");
            // Each option builds its row under a throwaway page; a row with a TMP_Text child is
            // printed as a heading. Button options show their caption in place of a value. The
            // page is destroyed right after, so no rows remain in the scene.
            foreach (var option in ModSettingsManager.OptionsOf(Guid))
                if (option.CreateOptionGameObject(null, page.transform).GetComponentInChildren<TMPro.TMP_Text>() is TMPro.TMP_Text bar)
                    System.Console.WriteLine("[" + option.Category + "] ==== " + bar.text + " ====");
                else System.Console.WriteLine("[" + option.Category + "] " + option.Name + " = " + (option is RiskOfOptions.Options.GenericButtonOption button ? "(" + button.ButtonText + ")" : option.Value) + (option.Disabled ? "  (greyed out)" : ""));
            UnityEngine.Object.DestroyImmediate(page);
        };
        commands["set"] = a =>
        {
            string[] parts = Rest(a).Split('=', 2);
            // Asks for a non-button option, so a button and an entry with the same name never
            // clash here.
            var option = Option(parts[0].Trim(), false);
            // A value the option rejects prints "refused"; otherwise the value is read back, so
            // the echo shows what was stored.
            System.Console.WriteLine(option.SetValue(parts.Length > 1 ? parts[1].Trim() : "") ? option.Name + " = " + option.Value : "refused");
            Frames(.1f);
        };
        // Option(..., true) returns only GenericButtonOption instances, so this cast cannot fail.
        commands["press"] = a => { ((RiskOfOptions.Options.GenericButtonOption)Option(Rest(a), true)).Press(); Frames(.1f); };
        // Word order is ATTACKER VICTIM AMOUNT, so a[1] names the body that takes the damage.
        commands["damage"] = a => { Body(a[1]).healthComponent.TakeDamageFrom(Body(a[0]), float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture)); Frames(.1f); };
        commands["kill"] = a => { Body(a[1]).healthComponent.KillBy(Body(a[0])); Frames(.1f); };
        commands["respawn"] = a => { User(Rest(a)).master.RespawnAtSafePosition(); Frames(.1f); };
        // Kills with no attacker and the out-of-bounds damage type.
        commands["void"] = a => { Body(Rest(a)).healthComponent.Suicide(null, null, DamageType.OutOfBounds); Frames(.1f); };
        commands["where"] = a => System.Console.WriteLine(Rest(a) + " at " + Body(Rest(a)).footPosition);
        // The first word is the body; every later word forms the target, so "goto Bob VOID FOCUS"
        // finds the label "VOID FOCUS".
        commands["goto"] = a => { Body(a[0]).transform.position = Spot(Rest(a, 1)); Frames(.1f); };
    }

    // "X Y Z", where a player stands, or the ground under a label shown in the world (e.g. VOID FOCUS).
    static Vector3 Spot(string target)
    {
        // Each word becomes a float or NaN. Only exactly three numbers count as coordinates: "1 2
        // 3" gives (1, 2, 3), while "1 2" falls through to players and labels.
        float[] xyz = target.Split(' ').Select(w => float.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
        if (xyz.Length == 3 && !xyz.Any(float.IsNaN)) return new Vector3(xyz[0], xyz[1], xyz[2]);
        if (NetworkUser.readOnlyInstancesList.Any(u => string.Equals(u.userName, target, StringComparison.OrdinalIgnoreCase))) return Body(target).footPosition;
        // The first active 3D text whose parsed text contains the target in any case. The raycast
        // down gives the ground below it, or the label's own position when nothing is hit.
        var label = UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>().FirstOrDefault(t => t.isActiveAndEnabled && t.GetParsedText().IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0)
            ?? throw new ArgumentException("no player or world label " + target);
        return Physics.Raycast(label.transform.position, Vector3.down, out var hit) ? hit.point : label.transform.position;
    }

    // The world's commands: bots, teams and nameplates, interactables, pickups, summons, vehicles, items and scene objects.
    static void WorldCommands()
    {
        // Captures the help action Commands set and chains it, so `help` prints both lists.
        var help = commands["help"];
        commands["help"] = a => { help(a); System.Console.WriteLine(string.Join(" | ", new[] {
            "survivor NAME BODY", "ai", "nameplates", "give NAME ITEM|EQUIPMENT [COUNT]", "inventory NAME", "interact NAME OBJECT", "touch NAME OBJECT",
            "drop PICKUPKIND NAME", "summon OWNER|world MASTER", "fall NAME AMOUNT", "ride NAME", "exit NAME", "objects [TEXT]" })); };
        commands["survivor"] = a =>
        {
            var body = BodyCatalog.FindBodyIndex(a[1]);
            // Throws before touching the player, so an unknown body name leaves the preference
            // unchanged.
            if (body == BodyIndex.None) throw new ArgumentException("no body named " + a[1]);
            User(a[0]).bodyIndexPreference = body;
            System.Console.WriteLine(a[0] + " plays " + a[1]);
        };
        commands["ai"] = _ =>
        {
            // For each AI: its target's master when the enemy has a body, else its goal position,
            // else no target.
            foreach (var ai in UnityEngine.Object.FindObjectsOfType<RoR2.CharacterAI.BaseAI>())
                System.Console.WriteLine(Who(ai.master) + (ai.currentEnemy.characterBody ? " targets " + Who(ai.currentEnemy.characterBody.master)
                    : ai.goal.HasValue ? " heads for " + ai.goal.Value : " has no target"));
        };
        commands["nameplates"] = _ =>
        {
            foreach (var plate in UnityEngine.Object.FindObjectsOfType<RoR2.UI.Nameplate>())
            {
                var body = plate.GetComponentInParent<CharacterBody>();
                var team = body ? body.GetComponent<TeamComponent>() : null;
                // Marker colour comes from the first coloured sprite. A plate outside any
                // character body reports "nobody" and team -1.
                System.Console.WriteLine(Who(body ? body.master : null) + ": label " + (plate.label.enabled ? "\"" + plate.label.text + "\" " + plate.label.color : "hidden")
                    + ", marker " + (plate.aliveObject.activeSelf || plate.deadObject.activeSelf ? "shown " + plate.coloredSprites[0].color : "hidden")
                    + ", team " + (team ? (int)team.teamIndex : -1) + ", indicator " + (team && team.indicator ? team.indicator.name : "none"));
            }
        };
        commands["give"] = a =>
        {
            // Master throws for an unknown player or one without a master.
            var inventory = Master(a[0]).inventory;
            int count = a.Length > 2 ? int.Parse(a[2]) : 1;
            var item = ItemCatalog.FindItemIndex(a[1]);
            var equipment = EquipmentCatalog.FindEquipmentIndex(a[1]);
            // An item name is checked before an equipment name. Equipment ignores the count and
            // goes into the active equipment slot, so only items print " xN".
            if (item != ItemIndex.None) inventory.GiveItemPermanent(item, count);
            else if (equipment != EquipmentIndex.None) { var slot = inventory.activeEquipmentLocation; inventory.SetEquipmentIndex(equipment, ref slot); }
            else throw new ArgumentException("no item or equipment named " + a[1]);
            System.Console.WriteLine(a[0] + " got " + a[1] + (item != ItemIndex.None ? " x" + count : ""));
            Frames(.1f);
        };
        commands["inventory"] = a =>
        {
            var master = Master(a[0]);
            var inventory = master.inventory;
            var body = master.GetBody();
            // Lists items in the order they were acquired, keeping only those with a positive
            // total count.
            System.Console.WriteLine("items: " + string.Join(", ", inventory.itemAcquisitionOrder.Where(i => inventory.GetItemCountTotal(i) > 0)
                .Select(i => ItemCatalog.GetItemDef(i).name + " x" + inventory.GetItemCountTotal(i))));
            // Walks slots 0 to equipmentSlotCount - 1; a slot with no catalog definition prints
            // "empty".
            System.Console.WriteLine("equipment: " + string.Join(", ", Enumerable.Range(0, (int)inventory.equipmentSlotCount).Select(s =>
                "slot " + s + " " + (EquipmentCatalog.GetEquipmentDef(inventory.GetEquipment(new EquipmentLocation { slot = (uint)s }).equipmentIndex)?.name ?? "empty")))
                + "; active slot " + inventory.activeEquipmentSlot);
            System.Console.WriteLine("bead experience " + inventory.beadExperience + ", bead health +" + inventory.beadAppliedHealth + ", team level " +
                (TeamManager.instance ? TeamManager.instance.GetTeamLevel(master.teamIndex) : 0));
            // The body line appears only while the master has a body. It ends with each state
            // machine and the type of its current state.
            if (body) System.Console.WriteLine("body " + body.name + " level " + body.level + " health " + Mathf.Round(body.healthComponent.health) + "/" + Mathf.Round(body.healthComponent.fullHealth)
                + " shield " + Mathf.Round(body.healthComponent.fullShield) + " barrier " + Mathf.Round(body.healthComponent.barrier)
                + string.Concat(body.GetComponents<EntityStateMachine>().Select(m => ", " + m.customName + " " + (m.state == null ? "none" : m.state.GetType().Name))));
            if (body && body.skillLocator) System.Console.WriteLine("skills: " + string.Join(", ", body.skillLocator.allSkills.Select(k =>
                k.skillName + (k.IsReady() ? " ready" : k.cooldownRemaining > 0f ? " recharging" : " unavailable"))));
        };
        commands["interact"] = a =>
        {
            var body = Body(a[0]);
            // Only objects with an IInteractable component are candidates; the acting body itself
            // is excluded.
            var target = Nearest(body, Rest(a, 1), o => o.GetComponent<IInteractable>() != null);
            body.GetComponent<Interactor>().AttemptInteraction(target);
            System.Console.WriteLine(a[0] + " uses " + target.name);
            Frames(.1f);
        };
        commands["touch"] = a =>
        {
            var body = Body(a[0]);
            var target = Nearest(body, Rest(a, 1), o => true);
            Physics.Touch(target, body);
            System.Console.WriteLine(a[0] + " touches " + target.name);
            Frames(.1f);
        };
        commands["drop"] = a =>
        {
            // Drop returns null for an unknown kind, which becomes the ArgumentException listing
            // the kinds it knows.
            var pickup = MinorPickup.Drop(a[0], Body(a[1])) ?? throw new ArgumentException("no pickup kind " + a[0] + " (MoneyPickup, HealthPickup, AmmoPickup, LowHealthOrbPickup, ElusiveAntlersPickup)");
            System.Console.WriteLine(pickup.name + " dropped for " + a[1] + "'s team");
            Frames(.1f);
        };
        commands["summon"] = a =>
        {
            // "world" passes no owner. A null result prints "spawn refused".
            var minion = DirectorCore.Summon(a[0] == "world" ? null : Body(a[0]), a[1]);
            System.Console.WriteLine(minion ? minion.name + " summoned on team " + (int)minion.GetComponent<TeamComponent>().teamIndex : "spawn refused");
            Frames(.1f);
        };
        // Damage with no attacker, tagged as fall damage.
        commands["fall"] = a => { Body(a[0]).healthComponent.TakeDamageFrom(null, float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture), DamageType.FallDamage); Frames(.1f); };
        commands["ride"] = a => { System.Console.WriteLine(SojournVehicleBase.Launch(Body(a[0])) ? a[0] + " rides a vehicle" : "no vehicle"); Frames(.1f); };
        commands["exit"] = a =>
        {
            // Throws when the body rides nothing, so no eject call is made.
            var seat = Body(a[0]).currentVehicle ?? throw new ArgumentException(a[0] + " rides nothing");
            seat.CallCmdEjectPassenger();
            Frames(.1f);
        };
        commands["objects"] = a =>
        {
            string text = Rest(a);
            // Only active root objects count. An empty TEXT is contained in every name, so
            // `objects` alone lists all roots.
            var found = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                .Where(o => o.activeInHierarchy && o.transform.parent == null && o.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Objects are grouped by name plus component list, and each group prints once with its
            // count. Disabled behaviours are marked "(off)".
            foreach (var group in found.GroupBy(o => o.name + ": " + string.Join(", ", o.GetComponents<Component>().Where(c => !(c is Transform))
                .Select(c => c.GetType().Name + (c is Behaviour b && !b.enabled ? " (off)" : "")))))
                System.Console.WriteLine(group.Key + (group.Count() > 1 ? "  (x" + group.Count() + ")" : ""));
        };
    }

    static CharacterMaster Master(string name) => User(name).master ?? throw new ArgumentException(name + " has no master");
    /// <summary>
    /// Players print their user name. Others print the body's display name (or the master's name)
    /// plus "#netId", the same "#N" form Body accepts.
    /// </summary>
    static string Who(CharacterMaster master) => !master ? "nobody" : master.playerCharacterMasterController && master.playerCharacterMasterController.networkUser
        ? master.playerCharacterMasterController.networkUser.userName : (master.GetBody() ? master.GetBody().GetDisplayName() : master.name) + " #" + master.netId.Value;
    /// <summary>
    /// Orders by squared distance, which gives the same order as true distance without a square
    /// root. OrderBy is stable, so ties keep FindObjectsOfType's order. Throws when nothing
    /// qualifies.
    /// </summary>
    static GameObject Nearest(CharacterBody body, string name, Func<GameObject, bool> allowed) =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
            .Where(o => o.activeInHierarchy && o != body.gameObject && o.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 && allowed(o))
            .OrderBy(o => (o.transform.position - body.transform.position).sqrMagnitude).FirstOrDefault()
        ?? throw new ArgumentException("nothing named " + name);

    /// <summary>
    /// Parses ignoring case, so "escape" gives KeyCode.Escape; an unknown name throws
    /// ArgumentException.
    /// </summary>
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    // "Section/Name" or Name; a button option when asked for one, else an entry option.
    static RiskOfOptions.Options.BaseOption Option(string name, bool button)
    {
        // Splits at the first '/' only. "Section/Name" must match both category and name, while a
        // bare Name must match the name alone.
        string[] parts = name.Split('/', 2);
        var found = ModSettingsManager.OptionsOf(Guid).Where(o => (o is RiskOfOptions.Options.GenericButtonOption) == button
            && (parts.Length == 1 ? string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)
                : string.Equals(o.Category, parts[0], StringComparison.OrdinalIgnoreCase) && string.Equals(o.Name, parts[1], StringComparison.OrdinalIgnoreCase))).ToList();
        // Exactly one match is required; several matches ask for CATEGORY/NAME, because picking
        // the first would be arbitrary.
        if (found.Count != 1) throw new ArgumentException(found.Count == 0 ? "no option " + name : "several options named " + name + "; write CATEGORY/NAME");
        return found[0];
    }
}
