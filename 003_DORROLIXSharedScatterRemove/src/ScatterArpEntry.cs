/*
 * Carries one product's id, optional install location and optional display name.
 */
using Strings;

namespace DORROLIX.Shared.ScatterRemove;

public sealed class ScatterArpEntry
{
    public string ProductId { get; init; } = StringPool.GetString28();
    public string? InstallLocation { get; init; }
    public string? DisplayName { get; init; }
}
