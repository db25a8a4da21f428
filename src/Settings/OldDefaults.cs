using System;
using System.IO;
using System.Linq;

namespace LanleRel.TempestRite.Settings;

// A settings file records which version of the mod wrote it in its first line, in the shape "## <heading> v<version>".
// Comparing that version with the release that changed a default tells whether a stored value may still be an old default.
internal static class OldDefaults
{
    // The version a file's header says it was written by. It is null when the file is missing, cannot be read, or has
    // no such header.
    internal static Version SavedBy (string path)
    {
        try
        {
            // An empty file makes FirstOrDefault return null, which ParseHeader turns into null.
            return File.Exists (path) ? ParseHeader (File.ReadLines (path).FirstOrDefault ()) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static Version ParseHeader (string line)
    {
        if (line is null || !line.StartsWith ("##"))
            return null;

        // The last " v" is taken so that a heading which itself contains " v" still yields the
        // trailing version, as in "## My v2 notes v1.4.0" giving 1.4.0.
        var marker = line.LastIndexOf (" v", StringComparison.Ordinal);

        // Version.TryParse needs at least a major and a minor part, so a header ending in "v3"
        // gives null.
        return marker < 0 ? null : Version.TryParse (line.Substring (marker + 2).Trim (), out var version) ? version : null;
    }

    // True when the default that <paramref name="changedIn"/> bumped still applied in the build that wrote the file,
    // which is to say when the value this build no longer writes is a value the file legitimately still carries.
    internal static bool Applies (Version savedBy, string changedIn)
        => savedBy is not null && Version.TryParse (changedIn, out var version) && savedBy < version;

    // Two defaults are the same when they are equal. Two strings also count as the same when they match after
    // whitespace is removed, ignoring case.
    internal static bool Same<T> (T value, T oldDefault)
    {
        if (value is string text && oldDefault is string old)
            return string.Equals (Compact (text), Compact (old), StringComparison.OrdinalIgnoreCase);

        return Equals (value, oldDefault);
    }

    private static string Compact (string text) => new (text.Where (c => !char.IsWhiteSpace (c)).ToArray ());
}
