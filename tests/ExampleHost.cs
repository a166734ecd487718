using System;
using System.IO;
using UnityEngine;

namespace ArenaPvP.Tests
{
    // Runs the example as a person would: a fresh world, the plug-in loaded, typed commands; returns what was printed.
    static class ExampleHost
    {
        public static string Start(params string[] optional)
        {
            EngineLoop.Reset();
            File.Delete("com.alvalor.arenapvp.cfg");
            return Capture(() => Program.Load(optional));
        }

        public static string Run(params string[] lines)
        {
            return Capture(() => { foreach (var line in lines) Program.Execute(line); });
        }

        static string Capture(Action action)
        {
            var previous = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(previous); }
            return output.ToString();
        }
    }
}
