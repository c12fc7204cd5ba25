/*
 * Guesses whether an installed program is game-related from its text fields, using keyword
 * matching on one lowercase string. Strong markers decide first, exclusion words next, and the
 * loose marker last.
 */
namespace Syrenex;

public static class GameHeuristics
{
    private static readonly string[] Markers =
    {
        "steam", "epic games", "epic games launcher", "gog galaxy", "gog.com", "battle.net",
        "riot games", "riot client", "ubisoft connect", "ubisoft", "ea app", "ea desktop",
        "origin", "rockstar games", "bethesda", "paradox launcher", "wargaming.net game center",
        "wargaming", "world of tanks", "world of warships", "minecraft launcher", "minecraft",
        "roblox", "wemod", "bwmods", "bwxmods", "tomato.gg", "nhcmod", "modpack",
        "xbox 360 controller emulator", "game launcher"
    };

    // Generic while excluding common support packages.
    private static readonly string[] LooseMarkers = { "launcher" };

    public static bool LooksLikeGame(params string[] fields)
    {
        // Blank or null fields are dropped before the join; if nothing remains, the result is
        // false.
        var haystack = string.Join(' ', fields.Where(f => !string.IsNullOrWhiteSpace(f))).ToLowerInvariant();
        if (haystack.Length == 0)
        {
            return false;
        }

        // Markers match as plain substrings, so a marker inside a longer word also counts.
        foreach (var marker in Markers)
        {
            if (haystack.Contains(marker, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Strong markers are checked before this exclusion, so a text such as "steam runtime" is
        // still a game. "foo launcher runtime" is not, because the exclusion comes before the
        // loose marker.
        if (haystack.Contains("driver", StringComparison.Ordinal) ||
            haystack.Contains("runtime", StringComparison.Ordinal) ||
            haystack.Contains("redistributable", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var marker in LooseMarkers)
        {
            if (haystack.Contains(marker, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
