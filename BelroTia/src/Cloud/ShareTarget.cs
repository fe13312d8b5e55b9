using System;

namespace BelroTia.Cloud;

/// <summary>What a share points at: a single file or a whole bag.</summary>
public sealed class ShareTarget
{
    private ShareTarget(string field, string id) { Field = field; Id = id; }
    public string Field { get; }
    public string Id { get; }
    /// <summary>
    /// The id is escaped so characters like '&amp;' or '=' cannot split the query, e.g. bag
    /// "a&amp;b" gives "bagId=a%26b".
    /// </summary>
    public string Query => Field + "=" + Uri.EscapeDataString(Id);
    public static ShareTarget File(string fileId) => new("fileId", fileId);
    public static ShareTarget Bag(string bagId) => new("bagId", bagId);
}
