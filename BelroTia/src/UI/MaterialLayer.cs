using System;
using BelroTia.Rendering;

namespace BelroTia.UI;

/// <summary>
/// One row of the material picker: a layer's name, the material it is shown as, and what to do
/// when the user picks another (the host saves the choice and reloads).
/// </summary>
public sealed class MaterialLayer
{
    private readonly Action<MaterialSpec> _apply;

    public MaterialLayer(string name, MaterialSpec shownAs, Action<MaterialSpec> apply)
    {
        Name = name;
        ShownAs = shownAs;
        _apply = apply;
    }

    public string Name { get; }

    public MaterialSpec ShownAs { get; }

    public void Apply(MaterialSpec spec) => _apply(spec);
}
