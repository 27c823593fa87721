using System.Text;
using System.Text.Json;

namespace JalvaTec;

// Immutable snapshot of this PC's own hosted Relay server, parsed from the
// "relay" object of the phone list response.
internal sealed record RelayServerStatus(
    bool Pilot,      // this PC is the Pilot at all
    bool On,         // the hosted server's on/off switch
    bool Here,       // actually reachable on this PC right now
    bool PhoneActive,// a live pairing session exists
    bool Awake)      // on AND a phone is actively using it right now
{
    public static readonly RelayServerStatus NotPilot =
        new(false, false, false, false, false);

    public static RelayServerStatus From(JsonElement e)
    {
        // TryGetProperty throws on a non-object, hence the kind check. Anything but a literal
        // true, including a missing field, reads as false, so a non-object "relay" equals
        // NotPilot.
        bool B(string n) => e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        return new(B("pilot"), B("on"), B("here"), B("phoneActive"), B("awake"));
    }
}

// One row of the phone list - a phone that has paired with this PC's hosted
// Relay server.
internal sealed record LinkedPhone(long Id, string Device, string Created, string LastSeen,
    bool ByThisPc)
{
    /// <summary>
    /// Timestamps that don't parse fall back to their first 16 characters, the length of the
    /// yyyy-MM-dd HH:mm form.
    /// </summary>
    public static string Short(string iso) =>
        DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : iso.Length > 16 ? iso[..16] : iso;
}

internal sealed record PhoneListResult(List<LinkedPhone> Phones, RelayServerStatus Relay)
{
    public static PhoneListResult From(JsonElement root)
    {
        static string S(JsonElement m, string n) =>
            m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

        var result = new List<LinkedPhone>();
        // root must be a JSON object. A missing or non-array "phones" yields an empty list.
        if (root.TryGetProperty("phones", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var p in arr.EnumerateArray())
            {
                // A missing id becomes 0.
                static long L(JsonElement m, string n) =>
                    m.TryGetProperty(n, out var v) && v.TryGetInt64(out var x) ? x : 0;
                static bool Bl(JsonElement m, string n) =>
                    m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
                result.Add(new(L(p, "id"), S(p, "device"), S(p, "created"), S(p, "lastSeen"),
                    Bl(p, "byThisPc")));
            }
        // No "relay" object means every flag is false.
        var rel = root.TryGetProperty("relay", out var r) ? RelayServerStatus.From(r) : RelayServerStatus.NotPilot;
        return new(result, rel);
    }
}
