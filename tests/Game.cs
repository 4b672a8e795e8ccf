// Test helper: a game folder made in a temp dir, and the start (the example host) run on it as a
// player runs it, with actions on standard input. Each run is a new process, so the mod's static
// state starts fresh.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tests;

sealed class Game : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("modpacks-").FullName;
    private Process Process;

    /// <summary>Installs a mod in mods/&lt;folder&gt;/ with its requirements.</summary>
    public Game Mod(string folder, string id, params string[] requirements) =>
        File($"mods/{folder}/modinfo.json", $"{{\"id\": \"{id}\", \"name\": \"{id} name\", \"requirements\": [{string.Join(", ", requirements.Select(x => $"\"{x}\""))}]}}");

    /// <summary>A modpack file on disk, modpacks/&lt;hash&gt;.mp.</summary>
    public Game Pack(string hash, string name, params string[] modIds) =>
        File($"modpacks/{hash}.mp", $"{{\"Name\": \"{name}\", \"ModIds\": [{string.Join(", ", modIds.Select(x => $"\"{x}\""))}]}}");

    public Game File(string path, string text)
    {
        string full = Path.Combine(Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        System.IO.File.WriteAllText(full, text);
        return this;
    }

    public string Read(string path) => System.IO.File.ReadAllText(Path.Combine(Folder, path));

    public string[] Packs() => Directory.GetFiles(Path.Combine(Folder, "modpacks"), "*.mp").Select(System.IO.File.ReadAllText).ToArray();

    /// <summary>Starts the game and sends the actions, without quitting.</summary>
    public Game Start(params string[] actions)
    {
        string host = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
        Process = Process.Start(new ProcessStartInfo(host, $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" \"{Folder}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        return Send(actions);
    }

    public Game Send(params string[] actions)
    {
        foreach (string action in actions)
            Process.StandardInput.WriteLine(action);
        Process.StandardInput.Flush();
        return this;
    }

    /// <summary>Reads what the game prints up to the first line that holds the text.</summary>
    public string Until(string text)
    {
        string read = "", line;
        while ((line = Process.StandardOutput.ReadLine()) != null && !line.Contains(text))
            read += line + "\n";
        return read + line;
    }

    /// <summary>Quits and returns what each action printed: [0] the start, [i] action i.</summary>
    public string[] Quit()
    {
        Send("quit");
        string output = Process.StandardOutput.ReadToEnd();
        if (!Process.WaitForExit(60000)) throw new TimeoutException("The game did not quit.");
        return Regex.Split(output, "^> ", RegexOptions.Multiline);
    }

    /// <summary>Runs a whole session: the actions, then quit.</summary>
    public string[] Run(params string[] actions) => Start(actions).Quit();

    public void Dispose()
    {
        Process?.Dispose();
        Directory.Delete(Folder, true);
    }
}
