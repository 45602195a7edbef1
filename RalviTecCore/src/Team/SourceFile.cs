using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RalviTec.Core.Sessions;

namespace RalviTec.Core.Team;

/// <summary>Read and write the shared database definition, so a teammate can quickly get their own tool working with the same server list.</summary>
public static class SourceFile
{
    /// <summary>Standard extension for the shared server definition file.</summary>
    public const string Extension = ".gshdb";

    /// <summary>
    /// The same bytes are passed when encrypting and decrypting, so both sides must agree on them.
    /// </summary>
    internal static readonly byte[] Magic = "GSHDBSQ1"u8.ToArray();

    /// <summary>More than 4 MB is not a server list. Oversized files are rejected before any decryption is attempted.</summary>
    const int MaxSize = 4 << 20;

    /// <summary>Upper bound on the number of sources taken from one file.</summary>
    const int MaxSources = 100;

    /// <summary>A shared file does not need to carry very long queries.</summary>
    const int MaxQuery = 100_000;

    /// <summary>Save the source definition. <paramref name="includePasswords"/> controls whether to include the distributor's own account password.</summary>
    public static void Write(string path, IEnumerable<ServerSource> sources, bool includePasswords, string password) =>
        AppPaths.WriteAtomic(path, Encrypt(sources, includePasswords, password));

    public static List<ServerSource> Read(string path, string password)
    {
        // Regardless of the validity of the content, reject it if it is unexpectedly large.
        if (new FileInfo(path).Length > MaxSize)
        {
            // Same exception type as a wrong password or corrupt content.
            throw new CryptographicException("Unknown file");
        }

        return Decrypt(File.ReadAllBytes(path), password);
    }

    /// <summary>
    /// Local settings are stripped first. Without includePasswords the password is written as "",
    /// which Merge treats as keep the local password.
    /// </summary>
    public static byte[] Encrypt(IEnumerable<ServerSource> sources, bool includePasswords, string password) =>
        PasswordFile.Encrypt(JsonSerializer.SerializeToUtf8Bytes(
            sources.Select(s => Shared(s) with { Password = includePasswords ? s.Password : "" })), password, Magic);

    public static List<ServerSource> Decrypt(byte[] file, string password) =>
        PasswordFile.Decrypt(file, password, Magic, plain => Parse(plain));

    /// <summary>Remove credentials, synchronization settings, and agent forwarding from shared sources.</summary>
    static ServerSource Shared(ServerSource source) => source with
    {
        CredentialId = null,
        SyncMinutes = ServerSync.DefaultMinutes,
        ForwardAgent = false,
        ForwardConfirm = true,
        ForwardExceptions = [],
    };

    /// <summary>For the password check. Decryption and JSON corruption are treated as authentication failures.</summary>
    internal static List<ServerSource> Parse(ReadOnlySpan<byte> json)
    {
        List<ServerSource?>? loaded;
        try
        {
            loaded = JsonSerializer.Deserialize<List<ServerSource?>>(json) ?? [];
        }
        catch (JsonException ex)
        {
            // Malformed JSON is reported like a failed decryption, so callers see one kind of
            // failure.
            throw new CryptographicException(ex.Message, ex);
        }

        // Null entries and entries with missing fields are dropped. So are entries with an
        // out-of-range port, an oversized or non-single-select query, or an undefined enum value.
        // A host must already be in the form ParseHost returns, so "user@host" or a numeric
        // address is rejected. The first entry per id is kept, and at most 100 in total.
        return loaded.OfType<ServerSource>()
            .Where(s => s is { Name: not null, Host: not null } and
                { Port: > 0 and <= 65535, Database: not null, User: not null, Password: not null, Table: not null,
                    Columns: not null } and
                { Query: null or { Length: <= MaxQuery } } && (s.Query is null || ServerDatabase.IsSingleSelect(s.Query)) &&
                ServerTable.ParseHost(s.Host) is var (host, _, _) && host == s.Host &&
                Enum.IsDefined(s.Tls) && s.Columns.All(c => Enum.IsDefined(c.Key) && c.Value is not null))
            .DistinctBy(s => s.Id).Take(MaxSources).Select(s =>
            {
                // Shared is applied again on load, so a file cannot set credentials or forwarding
                // settings on the receiving machine.
                // The name is cleaned and cut at 100 characters. An empty result falls back to the
                // host.
                string name = ServerTable.Clean(s.Name, 100);

                return Shared(s) with { Name = name is [_, ..] ? name : s.Host };
            }).ToList();
    }

    /// <summary>
    /// The team shares the same source server list, but each machine's database account, sync and agent forwarding settings are applied locally.
    ///
    /// Even if an update is pushed, working settings will not break.
    /// If the destination or the query changes, agent forwarding must be confirmed again, and the local account is only kept while the destination stays the same.
    /// </summary>
    public static List<ServerSource> Merge(
        IReadOnlyCollection<ServerSource> local, IReadOnlyCollection<ServerSource> incoming) =>
        [
            ..local.Where(s => incoming.All(i => i.Id != s.Id)),
            ..incoming.Select(source =>
            {
                // A source new to this machine is taken as it arrives. Local sources missing from
                // incoming stay.
                if (local.FirstOrDefault(s => s.Id == source.Id) is not { } s) return source;

                source = source with
                {
                    SyncMinutes = s.SyncMinutes,
                    ForwardAgent = s.ForwardAgent,
                    ForwardExceptions = s.ForwardExceptions,
                };

                // The route counts as unchanged only for the same host (ignoring case), port and
                // database, with a Tls value no higher in enum order than the local one.
                bool route = s.Host.Equals(source.Host, StringComparison.OrdinalIgnoreCase) &&
                             s.Port == source.Port && s.Database == source.Database && source.Tls <= s.Tls;
                bool select = s.Query == source.Query && s.Table == source.Table &&
                              s.Columns.Count == source.Columns.Count &&
                              s.Columns.All(c => source.Columns.GetValueOrDefault(c.Key) == c.Value);

                // If the destination or the selected data changes, have the user confirm agent forwarding again.
                source = source with { ForwardConfirm = s.ForwardConfirm || !route || !select };
                // When the route changes, the incoming account is used and no local credential
                // remains.
                if (!route) return source;

                // An empty incoming password for the same user keeps the local password. A
                // credential is kept only while the query, table and column mapping are also
                // unchanged.
                return source with
                {
                    CredentialId = select ? s.CredentialId : null,
                    Password = source.Password is [] && source.User == s.User ? s.Password : source.Password,
                };
            }),
        ];
}
