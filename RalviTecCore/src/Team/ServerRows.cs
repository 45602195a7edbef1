using System.Collections.Generic;
using System.Text.Json;

namespace RalviTec.Core.Team
{
    /// <summary>
    /// The parsed result of a query: the column names, the rows, and whether the result was cut short.
    /// </summary>
    public sealed record ServerRows(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows, bool Truncated = false);
}
