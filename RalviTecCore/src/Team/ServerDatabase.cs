using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using RalviTec.Core.Localization;
using MySqlConnector;

namespace RalviTec.Core.Team;

public static class ServerDatabase
{
    public const int MaxServers = 2000;
    const int SampleRows = 200;
    const int MaxTables = 5_000;
    const int MaxColumns = 200;
    const int MaxText = 500;

    public static async Task<List<string>> TablesAsync(ServerSource source, CancellationToken cancel = default)
    {
        await using var connection = await OpenAsync(source, cancel).ConfigureAwait(false);
        await using var command = new MySqlCommand(
            $"SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE() ORDER BY table_name LIMIT {MaxTables}",
            connection);
        await using var reader = await command.ExecuteReaderAsync(cancel).ConfigureAwait(false);
        var tables = new List<string>();
        while (tables.Count < MaxTables && await reader.ReadAsync(cancel).ConfigureAwait(false))
            tables.Add(ToText(reader.GetValue(0)));
        return tables;
    }

    public static Task<ServerRows> SampleAsync(ServerSource source, CancellationToken cancel = default) =>
        ReadAsync(source, null, SampleRows, cancel);

    public static async Task<ServerList> LoadAsync(ServerSource source, CancellationToken cancel = default)
    {
        // Only the columns the mapping assigns are queried, so password columns never leave the database host.
        var rows = await ReadAsync(source, [.. source.Columns.Values.Distinct()], MaxServers, cancel).ConfigureAwait(false);
        return new ServerList(source.Id, DateTime.Now, rows.Truncated,
            ServerTable.Build(source, rows));
    }

    // Identifiers cannot be parameters, so the table and each column are quoted one by one.
    static async Task<ServerRows> ReadAsync(ServerSource source, IReadOnlyCollection<string> wanted,
        int limit, CancellationToken cancel)
    {
        // A free query must be a single SELECT, and only the allowed columns of its result are read.
        if (source.Query is { } query && !IsSingleSelect(query))
            throw new ArgumentException(Texts.Get("db_single_select"));
        var target = source.Query is { } selectQuery
            ? $"(\n{Trim(selectQuery)}\n) AS servers"
            : Quote(source.Table);
        await using var connection = await OpenAsync(source, cancel).ConfigureAwait(false);
        IReadOnlyList<string> header;
        await using (var headCommand = new MySqlCommand($"SELECT * FROM {target} LIMIT 0", connection))
        {
            await using var reader = await headCommand.ExecuteReaderAsync(cancel).ConfigureAwait(false);
            var names = new List<string>();
            for (var i = 0; i < reader.FieldCount; i++)
                names.Add(reader.GetName(i));
            header = names;
        }
        var columns = header
            .Where(c => !ColumnDetector.IsSecret(c) && (wanted == null || wanted.Contains(c)))
            .Take(MaxColumns)
            .ToList();
        if (columns.Count == 0) return new ServerRows([], [], false);
        var select = string.Join(", ", columns.Select(c => $"LEFT({Quote(c)}, {MaxText})"));
        await using var command = new MySqlCommand(
            $"SELECT {select} FROM {target} LIMIT {limit + 1}", connection);
        await using var data = await command.ExecuteReaderAsync(cancel).ConfigureAwait(false);
        var rows = new List<IReadOnlyList<string>>();
        if (data.FieldCount != columns.Count) throw new IOException("Unexpected answer of the database");
        while (rows.Count <= limit && await data.ReadAsync(cancel).ConfigureAwait(false))
        {
            rows.Add([.. Enumerable.Range(0, columns.Count).Select(i => ToText(data.GetValue(i)))]);
        }
        return new ServerRows(columns, [.. rows.Take(limit)], rows.Count > limit);
    }

    static string Trim(string query) => query.Trim().TrimEnd(';', ' ', '\t', '\r', '\n');

    internal static bool IsSingleSelect(string query)
    {
        query = Trim(query);
        if (query.Length == 0 || query.Contains(';') || query.Contains('\0') ||
            query.Contains("/*!", StringComparison.Ordinal) || query.Contains("/*M!", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(query, "\\\\['\"`]")) return false;
        var depth = 0;
        for (var i = 0; i < query.Length; i++)
        {
            var c = query[i];
            var next = i + 1 < query.Length ? query[i + 1] : '\0';
            if (c is '\'' or '"' or '`')
            {
                i = query.IndexOf(c, i + 1);
                if (i < 0) return false;
            }
            else if (c == '/' && next == '*')
            {
                i = query.IndexOf("*/", i + 2, StringComparison.Ordinal) + 1;
                if (i <= 0) return false;
            }
            else if (c == '#' || c == '-' && next == '-' && (i + 2 >= query.Length || query[i + 2] <= 0x20))
            {
                i = query.IndexOf('\n', i);
                if (i < 0) break;
            }
            else if (c == '(') depth++;
            else if (c == ')' && --depth < 0) return false;
        }
        return depth == 0;
    }

    static string ToText(object value)
    {
        var text = ReadText(value);
        return text.Length > MaxText ? text[..MaxText] : text;
    }

    // MySqlConnector passes varbinary and tinyblob from the text protocol on as byte arrays. A host
    // field is usually text and stays UTF-8, but four or sixteen non-text bytes are read as IPv4 or IPv6.
    static string ReadText(object value) => value switch
    {
        DBNull => "",
        byte[] { Length: 4 or 16 } bytes when bytes.Any(b => b is < 0x20 or > 0x7e) => new IPAddress(bytes).ToString(),
        byte[] bytes => Encoding.UTF8.GetString(bytes),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
    };

    static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

    static async Task<MySqlConnection> OpenAsync(ServerSource source, CancellationToken cancel)
    {
        var builder = new MySqlConnectionStringBuilder
        {
            Server = source.Host,
            Port = (uint)source.Port,
            Database = source.Database,
            UserID = source.User,
            Password = source.Password,
            SslMode = source.Tls switch
            {
                DatabaseTls.Verified => MySqlSslMode.VerifyFull,
                DatabaseTls.Unverified => MySqlSslMode.Required,
                _ => MySqlSslMode.None
            },
            ConnectionProtocol = MySqlConnectionProtocol.Tcp,
            ConnectionTimeout = 10u,
            DefaultCommandTimeout = 20u,
            Pooling = false,
            AllowLoadLocalInfile = false,
            ApplicationName = "RalviTec"
        };
        var connection = new MySqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancel).ConfigureAwait(false);
            await using var command = new MySqlCommand("SET SESSION TRANSACTION READ ONLY", connection);
            await command.ExecuteNonQueryAsync(cancel).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public static string? LikelyTable(IReadOnlyCollection<string> tables)
    {
        return new[] { "^(servers?|hosts?)$", "server", "host", "system|machine|maschine|inventar|inventory|asset" }
            .Select(pattern => tables.FirstOrDefault(t => Regex.IsMatch(t, pattern, RegexOptions.IgnoreCase)))
            .FirstOrDefault(t => t is not null)
            ?? (tables.Count == 1 ? tables.First() : null);
    }
}
