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
    const string Guid = "com.alvalor.arenapvp";
    static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>();
    static GameObject manager;

    public static int Main(string[] args)
    {
        TextReader input = System.Console.In;
        var optional = new List<string>();
        foreach (string arg in args)
            if (arg.StartsWith("--with-")) optional.Add(arg.Substring(7));
            else input = new StreamReader(arg);
        Load(optional);
        string line;
        while ((line = input.ReadLine()) != null)
            if (!Execute(line)) break;
        return 0;
    }

    // The mod loader's part: the manager object, the plug-ins on it, then the game's load event and a hosted lobby.
    public static void Load(IEnumerable<string> optional)
    {
        Commands();
        RoR2Application.Boot();
        manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        var assemblies = new List<System.Reflection.Assembly> { typeof(ArenaPvP.Plugin).Assembly };
        if (optional.Any()) assemblies.Add(typeof(Chainloader).Assembly);
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.IsDefined(typeof(BepInPlugin), false)
                && (type == typeof(ArenaPvP.Plugin) || optional.Any(o => type.FullName.IndexOf(o, StringComparison.OrdinalIgnoreCase) >= 0)))
                manager.AddComponent(type);
        RoR2Application.FireOnLoad();
        RoR2Application.HostLobby();
        EngineLoop.Step(Time.fixedDeltaTime);
    }

    public static bool Execute(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return true;
        if (words[0] == "quit") return false;
        System.Console.WriteLine("> " + line.Trim());
        if (!commands.TryGetValue(words[0], out var command)) { System.Console.WriteLine("unknown command; try help"); return true; }
        try { command(words.Skip(1).ToArray()); }
        catch (Exception error) { System.Console.WriteLine("error: " + error.Message); }
        return true;
    }

    static string Rest(string[] args, int from = 0) => string.Join(" ", args.Skip(from));
    static NetworkUser User(string name) =>
        NetworkUser.readOnlyInstancesList.FirstOrDefault(u => string.Equals(u.userName, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("no player named " + name);
    static CharacterBody Body(string name) => User(name).GetCurrentBody() ?? throw new ArgumentException(name + " has no body");
    static void Frames(float seconds) => EngineLoop.Run(seconds);

    static void Commands()
    {
        commands["help"] = _ => System.Console.WriteLine(string.Join(" | ", new[] {
            "join NAME", "client NAME", "leave NAME", "players", "difficulty NAME", "launch", "endrun", "wait SECONDS", "frames N",
            "key KEY", "hold KEY on|off", "click TEXT", "rclick TEXT", "type FIELD = TEXT", "screen", "options", "set NAME = VALUE", "press NAME",
            "damage ATTACKER VICTIM AMOUNT", "kill ATTACKER VICTIM", "respawn NAME", "cmd LINE", "quit" }));
        commands["join"] = a => { NetworkUser.CreateLocalPlayer(Rest(a)); Frames(.1f); };
        commands["client"] = a => { NetworkUser.CreateClientPlayer(Rest(a)); Frames(.1f); };
        commands["leave"] = a => { User(Rest(a)).Leave(); Frames(.1f); };
        commands["players"] = _ =>
        {
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                var body = user.GetCurrentBody();
                System.Console.WriteLine(user.userName + (body ? " body " + body.name + " health " + Mathf.Round(body.healthComponent.health) + "/" + Mathf.Round(body.healthComponent.fullHealth)
                    + " team " + body.teamComponent.teamIndex + " level " + body.level : " no body"));
            }
        };
        commands["difficulty"] = a =>
        {
            string name = Rest(a);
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
        commands["launch"] = _ => { PreGameController.instance.StartLaunch(); Frames(1.5f); };
        commands["endrun"] = _ => { NetworkSession.instance.EndRun(); Frames(.5f); };
        commands["wait"] = a => Frames(float.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture));
        commands["frames"] = a => { for (int i = int.Parse(a[0]); i > 0; i--) EngineLoop.Step(Time.fixedDeltaTime); };
        commands["key"] = a => { Input.Press(Key(a[0])); EngineLoop.Step(Time.fixedDeltaTime); EngineLoop.Step(Time.fixedDeltaTime); };
        commands["hold"] = a => { Input.Hold(Key(a[0]), a.Length < 2 || a[1] != "off"); EngineLoop.Step(Time.fixedDeltaTime); };
        commands["click"] = a => { System.Console.WriteLine(EventSystem.ClickText(Rest(a)) ? "clicked" : "no such button"); Frames(.1f); };
        commands["rclick"] = a => { System.Console.WriteLine(EventSystem.ClickText(Rest(a), PointerEventData.InputButton.Right) ? "clicked" : "no such button"); Frames(.1f); };
        commands["type"] = a =>
        {
            string[] parts = Rest(a).Split('=', 2);
            System.Console.WriteLine(EventSystem.TypeText(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "") ? "typed" : "no such field");
            Frames(.1f);
        };
        commands["screen"] = _ => System.Console.WriteLine(EventSystem.ScreenText());
        commands["options"] = _ =>
        {
            foreach (var option in ModSettingsManager.OptionsOf(Guid))
                System.Console.WriteLine("[" + option.Category + "] " + option.Name + " = " + (option is RiskOfOptions.Options.GenericButtonOption button ? "(" + button.ButtonText + ")" : option.Value) + (option.Disabled ? "  (greyed out)" : ""));
        };
        commands["set"] = a =>
        {
            string[] parts = Rest(a).Split('=', 2);
            var option = Option(parts[0].Trim(), false);
            System.Console.WriteLine(option.SetValue(parts.Length > 1 ? parts[1].Trim() : "") ? option.Name + " = " + option.Value : "refused");
            Frames(.1f);
        };
        commands["press"] = a => { ((RiskOfOptions.Options.GenericButtonOption)Option(Rest(a), true)).Press(); Frames(.1f); };
        commands["damage"] = a => { Body(a[1]).healthComponent.TakeDamageFrom(Body(a[0]), float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture)); Frames(.1f); };
        commands["kill"] = a => { Body(a[1]).healthComponent.KillBy(Body(a[0])); Frames(.1f); };
        commands["respawn"] = a => { User(Rest(a)).master.RespawnAtSafePosition(); Frames(.1f); };
        commands["cmd"] = a =>
        {
            var host = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u.localUser != null);
            if (!RoR2.Console.RunCmd(host, Rest(a))) System.Console.WriteLine("no such console command");
            Frames(.1f);
        };
    }

    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    // "Section/Name" or Name; a button option when asked for one, else an entry option.
    static RiskOfOptions.Options.BaseOption Option(string name, bool button)
    {
        string[] parts = name.Split('/', 2);
        var found = ModSettingsManager.OptionsOf(Guid).Where(o => (o is RiskOfOptions.Options.GenericButtonOption) == button
            && (parts.Length == 1 ? string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)
                : string.Equals(o.Category, parts[0], StringComparison.OrdinalIgnoreCase) && string.Equals(o.Name, parts[1], StringComparison.OrdinalIgnoreCase))).ToList();
        if (found.Count != 1) throw new ArgumentException(found.Count == 0 ? "no option " + name : "several options named " + name + "; write CATEGORY/NAME");
        return found[0];
    }
}
