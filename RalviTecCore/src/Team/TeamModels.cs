namespace RalviTec.Core.Team;

/// <summary>The columns of a server row, in their fixed order.</summary>
public enum ServerField { Host, Port, Name, User, Project, State, Note }

/// <summary>
/// Explicit numbers keep each member's value if members move.
/// </summary>
public enum DatabaseTls
{
    Verified = 0,
    Unverified = 1,
    Off = 2,
}

public enum StateKind
{
    Other = 0,
    Production = 1,
    Test = 2,
    Maintenance = 3,
    Off = 4,
}

public enum TeamState
{
    New = 0,
    Changed = 1,
    Same = 2,
}
