using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

// The second peer: `--join PORT` makes this process a client of a host on 127.0.0.1:PORT; a host started with
// `--listen PORT` (or `spawnclient NAME`, which starts a client process itself) takes clients. A host forwards
// `client: LINE` to the client it started and keeps both peers in step: the client first takes every byte the host
// has sent and runs one frame, then runs LINE; the host then takes every byte the client has sent and runs 0.1 s.
public static class ClientPeer
{
    const int Timeout = 20000;
    static int listenPort = -1, joinPort;
    static string playerName = "Client";
    static Process process;
    static BlockingCollection<string> output;
    static SocketConnection connection;

    // --listen PORT (host), --join PORT and --name NAME (client).
    public static bool Option(string[] args, ref int i)
    {
        if (i + 1 >= args.Length || (args[i] != "--listen" && args[i] != "--join" && args[i] != "--name")) return false;
        if (args[i] == "--name") playerName = args[++i];
        else if (args[i] == "--join") joinPort = int.Parse(args[++i]);
        else listenPort = int.Parse(args[++i]);
        return true;
    }

    // The lobby: joined as a client, or hosted (and open to clients when asked).
    public static void HostOrJoin()
    {
        if (joinPort > 0)
        {
            connection = (SocketConnection)RoR2Application.JoinLobby(joinPort, playerName).connection;
            return;
        }
        RoR2Application.HostLobby();
        if (listenPort >= 0) System.Console.WriteLine("listening on 127.0.0.1:" + RoR2Application.ListenForClients(listenPort));
    }

    public static void Commands(Dictionary<string, Action<string[]>> commands)
    {
        var help = commands["help"];
        if (joinPort > 0)
        {
            commands["help"] = a => { help(a); System.Console.WriteLine("forge NAME (this client speaks as another player)"); };
            commands["forge"] = a => System.Console.WriteLine(NetworkUser.ForgeLocalPlayer(string.Join(" ", a)) ? "now sending as " + string.Join(" ", a) : "no player named " + string.Join(" ", a));
            commands["@sync"] = a =>
            {
                if (!connection.WaitReceived(long.Parse(a[0]), Timeout)) System.Console.WriteLine("the host's bytes did not arrive");
                EngineLoop.Step(Time.fixedDeltaTime);
            };
            commands["@ack"] = _ => System.Console.WriteLine("@ack " + connection.localPort + " " + connection.bytesSent);
            return;
        }
        commands["help"] = a => { help(a); System.Console.WriteLine("spawnclient NAME | client: LINE"); };
        commands["spawnclient"] = a => Spawn(string.Join(" ", a));
        commands["client:"] = a => Forward(string.Join(" ", a));
    }

    // Starts a client process of this example (own folder and config) that joins this host as player name.
    static void Spawn(string name)
    {
        if (process != null && !process.HasExited) throw new InvalidOperationException("a client is already running (client: quit ends it)");
        int port = RoR2Application.ListenForClients(Math.Max(listenPort, 0));
        string folder = Path.Combine(Directory.GetCurrentDirectory(), "client-" + name);
        Directory.CreateDirectory(folder);
        File.Delete(Path.Combine(folder, "com.alvalor.arenapvp.cfg"));
        string dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
        if (string.IsNullOrEmpty(dotnet)) dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
        var start = new ProcessStartInfo(dotnet) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { typeof(ClientPeer).Assembly.Location, "--join", port.ToString(), "--name", name }) start.ArgumentList.Add(arg);
        output = new BlockingCollection<string>();
        process = Process.Start(start);
        var lines = output;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
        process.ErrorDataReceived += (_, e) => { try { if (e.Data != null) lines.Add(e.Data); } catch (InvalidOperationException) { } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit -= Exit;
        AppDomain.CurrentDomain.ProcessExit += Exit;
        connection = null;
        Forward(null);
    }

    static void Forward(string line)
    {
        if (process == null || process.HasExited) throw new InvalidOperationException("no client running (spawnclient NAME starts one)");
        process.StandardInput.WriteLine("@sync " + (connection != null ? connection.bytesSent : 0));
        if (line != null) process.StandardInput.WriteLine(line);
        process.StandardInput.WriteLine("@ack");
        process.StandardInput.Flush();
        string[] ack = null;
        while (ack == null)
        {
            if (!output.TryTake(out string text, Timeout))
            {
                if (line != "quit") System.Console.WriteLine("client: no answer");
                Stop();
                return;
            }
            if (text.StartsWith("@ack ")) ack = text.Split(' ');
            else if (!text.StartsWith("> ")) System.Console.WriteLine("  [client] " + text);
        }
        connection ??= SocketTransport.Accept(int.Parse(ack[1]), Timeout);
        if (connection == null || !connection.WaitReceived(long.Parse(ack[2]), Timeout)) System.Console.WriteLine("client: its bytes did not arrive");
        EngineLoop.Run(.1f);
    }

    // Ends the client process started by spawnclient (the host's side of it goes at the next frame).
    public static void Stop()
    {
        if (process != null && !process.HasExited) process.Kill();
        process?.WaitForExit(Timeout);
        process = null;
    }

    static void Exit(object sender, EventArgs e) => Stop();
}
