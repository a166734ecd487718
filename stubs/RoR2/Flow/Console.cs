// Stand-in for the game's (RoR2) console: [ConCommand] static methods found in the loaded assemblies, run by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags
    {
        None = 0,
        ExecuteOnServer = 1,
        SenderMustBeServer = 2,
        Cheat = 4
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public partial struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;
    }

    public partial class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        private static Dictionary<string, (MethodInfo method, ConCommandAttribute attribute)> commands;
        private static int scannedAssemblies;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        public static IEnumerable<string> commandNames { get { Scan(); return commands.Keys; } }

        // Rescans whenever more assemblies have been loaded since the last scan.
        private static void Scan()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (commands != null && assemblies.Length == scannedAssemblies) return;
            scannedAssemblies = assemblies.Length;
            commands = new Dictionary<string, (MethodInfo, ConCommandAttribute)>(StringComparer.OrdinalIgnoreCase);
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // A method whose attributes cannot be loaded (a test host's own assemblies) is not a command.
                        try
                        {
                            foreach (var attribute in method.GetCustomAttributes<ConCommandAttribute>())
                                if (!string.IsNullOrEmpty(attribute.commandName)) commands[attribute.commandName] = (method, attribute);
                        }
                        catch (TypeLoadException) { }
                    }
            }
        }

        // Runs a console command by name; false when no such command exists. // host control
        public static bool RunCmd(NetworkUser sender, string line) // host control
        {
            var words = Split(line);
            if (words.Count == 0) return false;
            Scan();
            if (!commands.TryGetValue(words[0], out var command))
            {
                System.Console.WriteLine("Unknown command \"" + words[0] + "\".");
                return false;
            }
            var args = new ConCommandArgs { commandName = words[0], sender = sender, userArgs = words.Skip(1).ToList() };
            command.method.Invoke(null, new object[] { args });
            return true;
        }

        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line ?? "")
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) words.Add(current.ToString());
                    current.Clear();
                    any = false;
                    continue;
                }
                current.Append(c);
                any = true;
            }
            if (any) words.Add(current.ToString());
            return words;
        }

        [ConCommand(commandName = "help", helpText = "Lists the console commands.")]
        private static void CCHelp(ConCommandArgs args)
        {
            foreach (var name in commandNames.OrderBy(n => n)) System.Console.WriteLine(name + ": " + commands[name].attribute.helpText);
        }
    }
}
