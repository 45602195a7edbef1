namespace RalviTec.Core.Agent;

internal interface IAgentLoginKey
{
    AgentIdentity Identity { get; }

    AgentClient Client { get; }

    bool HasSigned { get; }
}

/// <summary>How long a released key stays in the agent.</summary>
public enum KeyRetention
{
    /// <summary>
    /// EveryUse is 0, so it is default(KeyRetention).
    /// </summary>
    EveryUse = 0,
    Minutes30 = 1,
    Hours2 = 2,
    Hours4 = 3,
    Hours8 = 4,
    UntilExit = 5,
}
