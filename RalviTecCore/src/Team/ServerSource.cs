/*
 * Describes a database that supplies the team's server list: how to connect, where to read rows,
 * how to map columns, and how often to sync. Agent forwarding is stored as a default plus a list
 * of exceptions. A server forwards when the default and its presence in that list disagree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalviTec.Core.Team
{
    /// <summary>
    /// A database that holds the team's server list: connection, table or query, column mapping,
    /// sync interval and agent forwarding with per-server exceptions.
    /// </summary>
    public sealed record ServerSource
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Name { get; init; } = "";
        public string Host { get; init; } = "";
        public int Port { get; init; } = 3306;
        public string Database { get; init; } = "";
        public string User { get; init; } = "";
        public string Password { get; init; } = "";
        public DatabaseTls Tls { get; init; }
        public string Table { get; init; } = "";
        public string? Query { get; init; }
        public IReadOnlyDictionary<ServerField, string> Columns { get; init; } = new Dictionary<ServerField, string>();
        public Guid? CredentialId { get; init; }
        public int SyncMinutes { get; init; } = 60;
        public bool ForwardAgent { get; init; } = true;
        public bool ForwardConfirm { get; init; } = true;

        /// <summary>Servers whose forwarding differs from <see cref="ForwardAgent"/>.</summary>
        public IReadOnlyList<Guid> ForwardExceptions { get; init; } = Array.Empty<Guid>();

        /// <summary>
        /// Acts as an exclusive or: with ForwardAgent true and the server listed, true != true
        /// gives false, so it does not forward.
        /// </summary>
        public bool Forwards(Guid server) => ForwardAgent != ForwardExceptions.Contains(server);

        /// <summary>
        /// Any existing entry for the server is removed first. It is added back only when the
        /// wanted setting differs from the default, so the list holds no duplicate or redundant
        /// entry for it. For example, with a default of true and on false, the server is added;
        /// with on true, it is left out.
        /// </summary>
        public ServerSource WithForwarding(Guid server, bool on) => this with
        {
            ForwardExceptions =
            [
                .. ForwardExceptions.Where(id => id != server),
                .. (on == ForwardAgent ? Array.Empty<Guid>() : new[] { server }),
            ],
        };

        public override string ToString() => Name;
    }
}
