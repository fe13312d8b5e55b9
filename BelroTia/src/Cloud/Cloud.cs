using System;

namespace BelroTia.Cloud;

/// <summary>
/// A failure the app can show on Nordero's own terms. Its message is written
/// for the person at the screen — no URLs, ports, or TLS jargon — because
/// this is what they see when they can't reach their work.
/// </summary>
public sealed class NorderoException : Exception
{
    /// <summary>Short form of the firewall message.</summary>
    public const string ShortFirewallMessage = "your firewall is blocking Nordero (click Send for the fix)";

    /// <summary>
    /// A plain message leaves IsFirewallBlocked false, so only FirewallBlocked produces an error
    /// the firewall screen treats as a block.
    /// </summary>
    public NorderoException(string message) : base(message) { }

    /// <summary>
    /// True when the connection was stopped by a firewall on the computer
    /// rather than by the service being down or the internet being out.
    /// </summary>
    public bool IsFirewallBlocked { get; private set; }

    /// <summary>
    /// The one the firewall screen gets: names the Windows steps, gives the
    /// person the helper's full path so a pasted message already holds it, and
    /// says plainly who else can fix it.
    /// </summary>
    public static NorderoException FirewallBlocked(string helperPath) => new(
        "Your firewall only lets approved programs use the internet, so Nordero can't connect." +
        "\n\nTo fix it, allow Nordero's connection helper " +
        "through the firewall. It's this file:\n" + helperPath +
        "\n\nWindows Defender Firewall: open the Start menu, type \"Windows Defender Firewall with Advanced Security\" " +
        "and open it. Click Outbound Rules, then New Rule… on the right. Choose Program, click Next, paste the file path " +
        "above into \"This program path\", then click Next, choose Allow the connection, and keep clicking Next. " +
        "Give the rule a name like \"Nordero\" and click Finish. Then try again." +
        "\n\nUsing a different firewall or antivirus (Norton, ESET, Bitdefender…), or does someone else look after this " +
        "computer? Allow that same file there, or send them this message.")
    { IsFirewallBlocked = true };
}

/// <summary>The signed-in user, and whether job bags are shown to them.</summary>
public sealed record Me(string Email, string Name, bool ShowJobBags);

/// <summary>
/// Size is null when no size is known, so callers must handle a missing value rather than read it
/// as zero bytes.
/// </summary>
public sealed record CloudFile(string Id, string Filename, long? Size, string CreatedAt, int ShareCount, string JobBag);
/// <summary>
/// ViaCompany is set when the file reached the user through a company share rather than directly.
/// </summary>
public sealed record SharedFile(string Id, string Filename, string Access, string SharedBy, string ViaCompany, string SharedAt);
/// <summary>
/// <paramref name="DownloadUrl"/> is null when there is no link to the
/// original; such a file can only be viewed.
/// </summary>
public sealed record FileDetail(string Id, string Filename, long? Size, string Access, string SharedBy,
                                string ViewUrl, string? DownloadUrl, string? JobBagId)
{
    /// <summary>
    /// Ownership is an exact, case-sensitive match on the access string "owner"; any other value,
    /// including null, counts as not owner.
    /// </summary>
    public bool IsOwner => Access == "owner";
    /// <summary>
    /// Download needs both a link to the original and access other than "view"; an owner with a
    /// null DownloadUrl still cannot download.
    /// </summary>
    public bool CanDownload => DownloadUrl is not null && Access != "view";
}
/// <summary>
/// One recipient. <paramref name="Id"/> is a user id, or a company id when
/// <paramref name="IsCompany"/> is set.
/// </summary>
public sealed record ShareRow(string Id, string Label, bool IsCompany, bool AllowDownload);
/// <summary>
/// A company the user can pick as a share recipient, matched to ShareRow by Id.
/// </summary>
public sealed record CompanyRef(string Id, string Name);
