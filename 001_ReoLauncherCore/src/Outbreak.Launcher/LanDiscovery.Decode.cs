/*
 * Turns a discovery reply datagram into a Game. The prefix picks the edition, and the JSON after
 * it is read field by field, with defaults for absent keys. A reply that fails any check, or
 * throws while being read, yields null.
 */
using System.Text.Json;

namespace Outbreak.Launcher;

public static partial class LanDiscovery
{
    /// <summary>Decodes a receiver's reply. Null for anything but a well-formed reply; older file1 replies lack the later fields.</summary>
    internal static Game? Decode(byte[] data)
    {
        // The file2 prefix is tested first, so a reply starting with it is never read as file1; a
        // reply with neither prefix is dropped.
        var edition = data.AsSpan().StartsWith(File2ReplyPrefix) ? "file2" : data.AsSpan().StartsWith(ReplyPrefix) ? "file1" : null;
        if (edition is null || data.Length > MaxPacket) return null;
        try
        {
            using var json = JsonDocument.Parse(data.AsMemory(ReplyPrefix.Length));
            var root = json.RootElement;
            JsonElement? Field(string key) => root.TryGetProperty(key, out var value) ? value : null;
            string name = Field("name")?.GetString() ?? "";
            string version = Field("version")?.GetString() ?? "";
            bool roomReady = Field("roomReady")?.GetBoolean() ?? false;
            int signup = Field("signup")?.GetInt32() ?? AutomaticAccount.DefaultSignupPort;
            // An absent gameId falls back to the prefix's edition, so older replies pass the check
            // below; a gameId naming the other edition is rejected.
            string gameId = Field("gameId")?.GetString() ?? edition;
            string roomTitle = Field("roomTitle")?.GetString() ?? "";
            if (!OnlineOptions.ValidUsername(name) || !OnlineOptions.TryHost(Field("address")?.GetString(), out var address) ||
                version.Length is 0 or > 32 || version.Any(char.IsControl) || signup is < 1024 or > 65535 ||
                gameId != edition || roomTitle.Length > 0 && !ValidTitle(roomTitle))
                return null;
            return new Game(name, address, version, roomReady, signup, gameId, roomTitle);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
