/*
 * Represents one server row loaded from a team source database and turns it into a session
 * profile, filled from a stored credential when one applies. The derived properties are marked
 * JsonIgnore, so only the stored fields serialize. Address and Detail are built through
 * ToProfile(null), so they show the profile's address without credential data. ServerList groups
 * the rows from one source with their load time and whether the list was cut short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using RalviTec.Core.Sessions;

namespace RalviTec.Core.Team;

public sealed record DatabaseServer
{
    public Guid Id { get; init; }
    public Guid SourceId { get; init; }
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; } = 22;
    public string User { get; init; } = "";
    public string? Project { get; init; }
    public string State { get; init; } = "";
    public string Note { get; init; } = "";

    [JsonIgnore]
    public StateKind Kind => ServerStates.Recognize(State);

    [JsonIgnore]
    public string DisplayName => Name.Length > 0 ? Name : Host;

    [JsonIgnore]
    public string Address => ToProfile(null).Address;

    [JsonIgnore]
    public string Detail => Note.Length > 0 ? Address + " · " + Note : Address;

    /// <summary>
    /// Empty values and repeats are dropped, so with an empty Name the Host-based DisplayName is
    /// not listed twice.
    /// </summary>
    [JsonIgnore]
    public string Info => string.Join("\n",
        new[] { DisplayName, Address, Project, State, Note }
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct());

    public SessionProfile ToProfile(Credential? credential)
    {
        var profile = new SessionProfile
        {
            Id = Id,
            Name = Name,
            Host = Host,
            Port = Port,
            User = User,
            Folder = Project,
        };
        // A credential applies only when the server names no user or the same user; a server user
        // "deploy" with a credential for "root" gets the bare profile.
        if (credential is null || (User.Length != 0 && User != credential.User))
            return profile;
        return credential.ApplyTo(profile);
    }
}

public sealed record ServerList(Guid SourceId, DateTime Loaded, bool Truncated, IReadOnlyList<DatabaseServer> Servers);
