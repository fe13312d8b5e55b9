/*
 * Turns one job-bag JSON object into a list entry: From reads the id, status, update time and
 * description, then derives Title, Subtitle and the ordered Fields list from the same node. Blank
 * or missing values fall back to defaults or are left out. All values are set inside From, and the
 * setters are private.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroTia.Cloud;

/// <summary>One job bag in the list.</summary>
public sealed class BagSummary
{
    public string Id { get; private set; } = "";
    public string Status { get; private set; } = "active";

    /// <summary>Customer name if there is one, else company, else description.</summary>
    public string Title { get; private set; } = "Untitled job bag";

    /// <summary>"Ring · 18k white gold" - the jewellery-shaped summary of the form.</summary>
    public string Subtitle { get; private set; } = "";

    /// <summary>Detail fields in display order, blanks already dropped.</summary>
    public List<KeyValuePair<string, string>> Fields { get; } = new();
    public string? UpdatedAt { get; private set; }
    public string? Description { get; private set; }

    // Display order of the detail fields.
    private static readonly (string Raw, string Display)[] FieldOrder =
    {
        ("model_number", "Model number"), ("customer_name", "Customer"),
        ("company_name", "Company"), ("company_address", "Company address"),
        ("company_phone", "Company phone"), ("company_email", "Company email"),
        ("contact_number", "Contact number"), ("order_date", "Order date"),
        ("piece_type", "Piece type"), ("metal", "Metal"),
        ("metal_color", "Metal colour"), ("ring_size", "Ring size"),
        ("center_stone", "Center stone"), ("side_stones", "Side stones"),
        ("bag_color", "Bag colour"),
    };

    public static BagSummary From(JsonNode b)
    {
        var s = new BagSummary
        {
            Id = b["id"].StrOr(""),
            Status = b["status"].StrOr("active"),
            UpdatedAt = b["updated_at"].Str,
            Description = b["description"].Str,
        };
        // Takes the first non-null of customer, company and description, so a bag with only a
        // company name is titled by the company.
        s.Title = b["customer_name"].Str ?? b["company_name"].Str ?? b["description"].Str ?? "Untitled job bag";
        // The company appears here only when a customer name took the title. For example, customer
        // set, company "X", piece type "ring" and metal "18k" give "X · ring · 18k". Without a
        // customer the company is already the title, so the subtitle is "ring · 18k".
        s.Subtitle = string.Join(" · ", new[] { b["customer_name"].Str != null ? b["company_name"].Str : null,
                                                b["piece_type"].Str, b["metal"].Str }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Fields follow FieldOrder, not the JSON order, and whitespace-only values are skipped.
        foreach (var (raw, label) in FieldOrder)
        {
            var v = b[raw].Str;
            if (!string.IsNullOrWhiteSpace(v))
                s.Fields.Add(new KeyValuePair<string, string>(label,
                    raw == "piece_type" ? char.ToUpperInvariant(v[0]) + v[1..] : v));
        }
        return s;
    }
}
