using RalviTec.Core.Agent;

namespace RalviTec.Agent;

public partial class AgentWindow
{
    private sealed partial record Row
    {
        /// <summary>Whether the key has a passphrase: only such a key locks.</summary>
        public bool Protected => Key.Retention is not null;
    }
}
