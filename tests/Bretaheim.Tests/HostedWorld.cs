using System;
using System.IO;
using Bretaheim;
using UnityEngine;

/// <summary>A made-up game-data folder, written once for the tests that read it.</summary>
public class GameDataFolder : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("u5data").FullName;
    public GameDataFolder() => GameData.Program.Write(Dir);
    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>
/// The host started once for a test class in a game folder whose settings point at the made-up data, in a world of
/// this seed (a new one for null); devcommands on and the new character's introduction skipped where asked.
/// </summary>
public abstract class HostedWorld : IDisposable
{
    public readonly GameDataFolder Data = new GameDataFolder();
    private readonly string game;

    protected HostedWorld(string seed, bool devcommands, bool skipIntro)
    {
        game = Start(Settings($"UltimaVDirectory = {Data.Dir}"), seed, false);
        if (devcommands)
        {
            Host.Run("devcommands");
        }

        if (skipIntro)
        {
            // A new character's introduction starts half a second in: skipped, as a player would.
            Host.Frames(30);
            ZInput.Press(KeyCode.Escape);
            Host.Frames(2);
        }
    }

    public void Dispose()
    {
        Host.Stop();
        Directory.Delete(game, true);
        Data.Dispose();
    }

    /// <summary>
    /// Starts the host in a game folder whose plug-in settings have this General section (and any sections after it),
    /// in a world of this seed, as the game's dedicated server when asked; runs the check with the game folder and what
    /// was logged while the host started; stops. Gives what was logged while the check ran.
    /// </summary>
    public static string Play(string general, string seed, bool server, Action<string, string> check)
    {
        string game = Settings(general);
        var console = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        try
        {
            Start(game, seed, server);
            string started = log.ToString();
            log.GetStringBuilder().Clear();
            check(game, started);
        }
        finally
        {
            System.Console.SetOut(console);
            Host.Stop();
            Directory.Delete(game, true);
        }

        return log.ToString();
    }

    /// <summary>A new game folder whose plug-in settings have this General section.</summary>
    private static string Settings(string general)
    {
        string game = Directory.CreateTempSubdirectory("game").FullName;
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", Plugin.PluginGUID + ".cfg"), $"[General]\n{general}\n");
        return game;
    }

    /// <summary>The host started in this game folder as a new game process (no data read before).</summary>
    private static string Start(string game, string seed, bool server)
    {
        typeof(Plugin).GetProperty(nameof(Plugin.U5)).SetValue(null, null);
        Host.Start(game, seed, server);
        return game;
    }
}

/// <summary>A new Britannia world, devcommands on, the introduction skipped.</summary>
public sealed class BritanniaWorld : HostedWorld
{
    public BritanniaWorld() : base(null, true, true) { }
}

/// <summary>A world of another seed, devcommands on, the introduction skipped.</summary>
public sealed class MeadowsWorld : HostedWorld
{
    public MeadowsWorld() : base("Meadows", true, true) { }
}
