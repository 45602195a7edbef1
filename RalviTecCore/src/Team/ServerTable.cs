using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RalviTec.Core.Files;
using RalviTec.Core.Sessions;

namespace RalviTec.Core.Team;

/// <summary>
/// Turns tabular data returned from a query into a server list, based on the user-defined column mapping.
///
/// This function acts as the line of defense along with <see cref="ServerSource"/>: the choice of table, column, and
/// query is all defined by the developer, and the values they deliver must not be blindly trusted.
/// </summary>
public static class ServerTable
{
    /// <summary>
    /// Rows without a usable host are skipped, and duplicate rows are merged. Each server gets an
    /// id derived from the source and its host, port and user, then the list is sorted by project
    /// and display name.
    /// </summary>
    public static List<DatabaseServer> Build(ServerSource source, ServerRows data)
    {
        Dictionary<ServerField, int> index = [];

        for (int column = 0; column < data.Columns.Count; column++)
        {
            foreach (var (field, columnName) in source.Columns)
            {
                if (columnName == data.Columns[column])
                {
                    // TryAdd keeps the first column with a matching name when the result repeats a
                    // column name.
                    index.TryAdd(field, column);
                }
            }
        }

        // Without a Host column no row can be used, so the result is empty.
        if (!index.ContainsKey(ServerField.Host)) return [];

        var items = new List<DatabaseServer>();

        // A field with no mapped column reads as "" instead of failing.
        string Value(ServerField field, int length, IReadOnlyList<string> row) =>
            index.TryGetValue(field, out int column) ? Clean(row[column], length) : "";

        foreach (var row in data.Rows)
        {
            if (ParseHost(Value(ServerField.Host, 300, row)) is not var (host, user, hostPort))
            {
                continue;
            }

            int port = int.TryParse(Value(ServerField.Port, 10, row), out int value) && value is > 0 and <= 65535 ?
                value : hostPort ?? 22;

            items.Add(new()
            {
                SourceId = source.Id,
                Host = host,
                Port = port,
                Name = Value(ServerField.Name, 100, row),
                User = Value(ServerField.User, 100, row) is [_, ..] mappedUser ? mappedUser : user ?? "",
                Project = Value(ServerField.Project, 100, row) is [_, ..] project ? project : null,
                State = Value(ServerField.State, 30, row),
                Note = Value(ServerField.Note, 300, row),
            });
        }

        // Distinct drops rows that are equal in every field. Within a group, the first server's id
        // depends only on the key, so renaming it keeps its id. Later ones also hash the name and
        // position.
        return items.Distinct().GroupBy(s => $"{s.Host.ToLowerInvariant()}\n{s.Port}\n{s.User}")
            .SelectMany(g => g.Select((s, i) => s with
            {
                Id = MakeId(source.Id, i == 0 ? g.Key : $"{g.Key}\n{s.Name}\n{i}")
            }))
            .OrderBy(s => s.Project, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Determines a stable ID from an external source and its contents, so that ownership is still retained after merging.</summary>
    private static Guid MakeId(Guid source, string key)
    {
        // Id is the first 16 bytes of SHA-256 over the source GUID bytes followed by the UTF-8
        // key. The same pair always gives the same id, and another source gives another id.
        byte[] bytes = [.. source.ToByteArray(), .. Encoding.UTF8.GetBytes(key)];
        return new(SHA256.HashData(bytes).AsSpan(0, 16));
    }

    /// <summary>Trims unexpected control characters from the database and truncates them to a safe length.</summary>
    internal static string Clean(string text, int length)
    {
        // Direction marks are dropped and control characters become spaces. Runs of spaces
        // collapse and the ends are trimmed.
        string value = string.Join(' ',
            string.Concat(text.Where(c => !LocalName.IsDirectionMark(c)).Select(c => char.IsControl(c) ? ' ' : c))
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // The result can be one character over the limit. For example, "abcdefg" with length 5
        // gives "abcde…".
        return value.Length <= length ? value : value[..length].TrimEnd() + "…";
    }

    internal static (string Host, string? User, int? Port)? ParseHost(string text)
    {
        var (host, user, port) = HostInput.Parse(text);
        if (uint.TryParse(host, out uint number) && number >= 1u << 24)
        {
            host = $"{number >> 24}.{number >> 16 & 255}.{number >> 8 & 255}.{number & 255}";
        }
        // Accepts 1 to 253 characters, not all digits, not starting with '-', and recognized by
        // Uri.CheckHostName.
        if (host is not [_, .. { Length: <= 252 }] ||
            host.All(char.IsAsciiDigit) || host.StartsWith('-') ||
            Uri.CheckHostName(host) is UriHostNameType.Unknown)
        {
            return null;
        }

        return (host, user, port);
    }
}
