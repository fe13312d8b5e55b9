using System.Collections.Generic;

namespace BelroTia.Cloud;

/// <summary>A job bag shared with the user: the access it grants and who shared it.</summary>
public sealed record SharedBag(BagSummary Bag, string Access, string SharedBy, string ViaCompany);

/// <summary>One step of a bag's workflow.</summary>
public sealed record BagStep(string Step, string Label, bool Optional, bool Done, string? DoneAt);

/// <summary>One file in a bag.</summary>
public sealed record BagFile(string Id, string Filename, string Kind, long? Size, bool InUse);

/// <summary>Everything needed to show one bag: its steps and files.</summary>
public sealed record BagDetail(BagSummary Bag, string Access, List<BagStep> Steps, List<BagFile> Files);
