/*
 * Loads the rewards file from disk and the two rule sets carried inside the mod assembly as
 * embedded resources. Each is parsed with RewardFile.Parse, and every parse problem goes to the
 * given log under a prefix naming its source. Load writes the embedded default when the file is
 * absent and then reads it back, so a first run parses the same text later runs will. Any
 * exception on that path is logged and turns into RewardFile.Empty. Wind and Extra catch nothing,
 * so a missing resource reaches their caller as the exception thrown by Resource.
 */
using System;
using System.IO;
using System.Reflection;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// Reading and writing <c>rewards.json</c>. A read can never stop the game: a
/// missing file becomes the default's own bytes (written out, so the file in
/// plain language cannot drift from the code), and anything else that is wrong
/// becomes the empty file's, which leaves the rules exactly as the game ships
/// them and says in the log what was ignored.
internal static class RewardFileStore
{
    /// <summary>
    /// Manifest resource names: each must match a file embedded in the assembly, or Resource
    /// throws.
    /// </summary>
    private const string DefaultResource = "MoreRewards.rewards.default.json";
    private const string WindResource = "MoreRewards.wind-rewards.json";
    private const string ExtraResource = "MoreRewards.extra-rewards.json";

    /// The rewards file at this path; a missing one is written out first from
    /// the mod's own copy.
    public static RewardFile Load(string path, Action<string> log)
    {
        try
        {
            if (!File.Exists(path))
            {
                // Only an absent file is written; an existing one, even an empty or broken one, is
                // never replaced here.
                File.WriteAllText(path, Resource(DefaultResource));
                log($"wrote the default rewards file to {path}");
            }
            var file = RewardFile.Parse(File.ReadAllText(path));
            // Parse problems do not stop the load; they are logged one by one and the parsed file
            // is still returned.
            foreach (var problem in file.Problems)
                log($"rewards file: {problem}");
            return file;
        }
        catch (Exception ex)
        {
            // The catch also covers a failed write of the default, so an unwritable folder yields
            // the empty file rather than an error.
            log($"rewards file could not be read, so it changes nothing: {ex.Message}");
            return RewardFile.Empty;
        }
    }

    /// The rewards that let the wind defence be signed up for, from the mod's own
    /// copy; problems go to the log.
    public static RewardFile Wind(Action<string> log)
    {
        var file = RewardFile.Parse(Resource(WindResource));
        foreach (var problem in file.Problems)
            log($"wind rewards: {problem}");
        return file;
    }

    /// The text of the wind rewards as the mod carries it.
    public static string WindText() => Resource(WindResource);

    /// The extra rewards, from the mod's own copy; problems go to the log.
    public static RewardFile Extra(Action<string> log)
    {
        var file = RewardFile.Parse(Resource(ExtraResource));
        foreach (var problem in file.Problems)
            log($"extra rewards: {problem}");
        return file;
    }

    /// The text of the extra rewards as the mod carries it.
    public static string ExtraText() => Resource(ExtraResource);

    private static string Resource(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"{name} is missing from the mod");
        using var reader = new StreamReader(stream);
        // Reads the whole resource as one string; StreamReader detects a byte order mark and
        // otherwise reads UTF-8.
        return reader.ReadToEnd();
    }
}
