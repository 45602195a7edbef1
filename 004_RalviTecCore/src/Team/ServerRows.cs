using System.Collections.Generic;
using System.Text.Json;

namespace RalviTec.Core.Team
{
    /// <summary>
    /// Разобранное содержимое запроса: имена столбцов, строки, и взят ли запрос целиком.
    /// </summary>
    public sealed record ServerRows(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows, bool Truncated = false);
}
