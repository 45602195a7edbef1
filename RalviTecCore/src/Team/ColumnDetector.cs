using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace RalviTec.Core.Team;

/// <summary>
/// Maps a server list's columns onto their roles: host, ssh port, name, ssh user, project, state label and note.
/// Header names and the look of the cells are both scored; credential columns are never taken.
/// </summary>
public static partial class ColumnDetector
{
    /// <summary>
    /// A column whose header names a credential (case-insensitive) is never assigned a role, whatever its
    /// content looks like.
    /// </summary>
    public static bool IsSecret(string column) => Regex.IsMatch(
        column, @"pass(w|phrase|$|_)|pwd|kennwort|secret|geheim|token|private|credential|api_?key|ssh_?key",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// "hostname" and "server" are listed under both Host and Name. Host candidates are assigned
    /// first, so such a column goes to Host when it qualifies there.
    /// </summary>
    private static readonly Dictionary<ServerField, string[]> Names = new()
    {
        [ServerField.Host] = ["ip", "ipaddress", "ipaddr", "ipadresse", "ipv4", "host", "fqdn", "address",
            "adresse", "hostname", "dns", "dnsname", "server", "ipv6"],
        [ServerField.Port] = ["sshport", "port", "portssh"],
        [ServerField.Name] = ["servername", "name", "displayname", "bezeichnung", "hostname", "label", "title",
            "titel", "alias", "system", "server", "maschine", "machine"],
        [ServerField.User] = ["sshuser", "username", "user", "login", "benutzer", "benutzername",
            "loginname", "account"],
        [ServerField.Project] = ["project", "projekt", "projectname", "projektname", "customer", "kunde",
            "kundenname", "client", "mandant", "folder", "ordner", "group", "gruppe", "category", "kategorie",
            "team", "location", "standort", "site"],
        [ServerField.State] = ["state", "status", "environment", "umgebung", "env", "stage", "zustand",
            "betriebsart"],
        [ServerField.Note] = ["note", "notes", "bemerkung", "bemerkungen", "comment", "comments", "kommentar",
            "description", "beschreibung", "remark", "remarks", "notiz", "notizen", "anmerkung", "info", "hinweis"],
    };

    /// <summary>
    /// How well a header names the field: 40 when it is one of the field's names once case,
    /// spaces and punctuation are dropped, 20 when such a name of four letters or more is part of
    /// it ("server_ip_address"), else 0.
    /// </summary>
    private static double NameScore(ServerField field, string header)
    {
        var key = string.Concat(header.Where(char.IsLetterOrDigit)).ToLowerInvariant();
        if (Names[field].Contains(key)) return 40;
        return Names[field].Any(n => n.Length >= 4 && key.Contains(n)) ? 20 : 0;
    }

    /// <summary>The column chosen for each field: host first, then by score; each column is used once.</summary>
    public static Dictionary<ServerField, string> Detect(ServerRows data)
    {
        var scores = new List<(double Score, ServerField Field, int Column)>();
        for (var column = 0; column < data.Columns.Count; column++)
        {
            // The column is skipped before scoring, so no field can ever claim it.
            if (IsSecret(data.Columns[column])) continue;   // credentials stay dark whatever their content looks like
            // Blank cells are left out, so shares are taken over filled cells only.
            var values = data.Rows.Select(r => r[column].Trim()).Where(v => v.Length > 0).ToList();
            foreach (var field in Enum.GetValues<ServerField>())
            {
                var name = NameScore(field, data.Columns[column]);
                // A null from Fits vetoes the field. Otherwise the total must reach 20. A
                // headerless column of "22" values gets a bonus of 40 and qualifies.
                if (Fits(field, values, name) is { } bonus && name + bonus >= 20)
                    scores.Add((name + bonus, field, column));
            }
        }

        var result = new Dictionary<ServerField, string>();
        var taken = new HashSet<int>();
        // host is assigned first
        foreach (var (_, field, column) in scores.OrderByDescending(s => s.Field == ServerField.Host).ThenByDescending(s => s.Score).ThenBy(s => s.Field).ThenBy(s => s.Column))
        {
            // The column is marked taken only when its field is still free. A candidate for an
            // already assigned field leaves its column available.
            if (result.ContainsKey(field) || !taken.Add(column)) continue;
            result[field] = data.Columns[column];
        }
        return result;
    }

    /// <summary>How well a column's content fits a role: a score, or null when the values contradict it.</summary>
    private static double? Fits(ServerField field, List<string> values, double name)
    {
        // An empty column is never vetoed, so only its header can reach the threshold.
        if (values.Count == 0) return 0;
        // Ten values with nine distinct give 0.9.
        var unique = (double)values.Distinct().Count() / values.Count;
        double Share(Func<string, bool> test) => (double)values.Count(test) / values.Count;
        switch (field)
        {
            // At least 60% must look like hosts. The bonus then counts IPs and names ending in a
            // dot and two letters: 8 of 10 gives 40.
            case ServerField.Host when Share(v => ServerTable.ParseHost(v) is not null) < 0.6:
                return null;
            case ServerField.Host:
                // dotted hosts and raw IPv4/IPv6s
                return 50 * Share(v => ServerTable.ParseHost(v) is { } parsed &&
                    (IPAddress.TryParse(parsed.Host, out _) || Regex.IsMatch(parsed.Host, @"\.\p{L}{2,}$")));
            case ServerField.Port when Share(v => int.TryParse(v, out var p) && p is > 0 and <= 65535) < 0.8:
                return null;
            case ServerField.Port:
                // Only 22 and 2222 earn a content bonus. Other ports rely on the header.
                return 40 * Share(v => v is "22" or "2222");
            // a state label is short
            case ServerField.State when Share(v => v.Length <= 30) < 0.8:
                return null;
            case ServerField.State:
                return 60 * Share(v => ServerStates.Recognize(v) != StateKind.Other);
            // a description reads like sentences rather than single words
            case ServerField.Note:
                return Share(v => v.Contains(' ') && v.Length > 12) >= 0.5 ? 25 : 0;
            // a name is readable text, not numbers, dates or addresses
            case ServerField.Name when Share(v => v.Length <= 100) < 0.8 ||
                Share(v => double.TryParse(v, out _) || DateTime.TryParse(v, out _) || IPAddress.TryParse(v, out _)) > 0.5:
                return null;
            case ServerField.Name:
                // A header match adds up to 10 for distinct values. Without one, 20 requires over
                // 90% distinct values and over 80% short ones with at most two spaces.
                return name > 0 ? 10 * unique
                    : unique > 0.9 && Share(v => v.Length <= 40 && v.Count(c => c == ' ') <= 2) > 0.8 ? 20 : 0;
            // a user is one short account word
            case ServerField.User when Share(v => v.Contains(' ') || v.Length > 64) > 0.2:
                return null;
            case ServerField.User:
                return 40 * Share(v => v is "root" or "admin" or "administrator" or "ubuntu" or "debian" or "ec2-user");
            default:
                // a column of bare numbers fits none of the other roles
                return Share(v => v.All(char.IsAsciiDigit)) > 0.5 ? null : 0;
        }
    }
}
