/*
 * Shows one titled box of category, kind and purity dropdowns for each material layer, and pushes
 * the user's picks back into that layer. UpdateLayers rebuilds every box from each layer's current
 * ShownAs spec. Each dropdown change is turned into a MaterialSpec and passed to a local Apply,
 * which calls the layer's Apply and then the one registered change callback. A shared flag mutes
 * those changes while the rows are being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelroTia.Rendering;

namespace BelroTia.UI;

/// <summary>Material picker: one group of dropdowns (category, kind, purity) per material layer.</summary>
public sealed class MaterialPanel : StackPanel
{
    private Action? _onMaterialChanged;
    /// <summary>
    /// True only while UpdateLayers rebuilds the rows; Apply returns early while it is set, so
    /// selection changes raised during a rebuild reach neither the layer nor the callback.
    /// </summary>
    private bool _suppressChangeEvents;
    private readonly TextBlock _hint;
    private readonly StackPanel _rowsPanel = new();

    public MaterialPanel(string hint)
    {
        _hint = Ui.Hint(hint);
        Children.Add(_hint);
        Children.Add(_rowsPanel);
    }

    public void SetHint(string hint) => _hint.Text = hint;

    public void SetOnMaterialChanged(Action callback) => _onMaterialChanged = callback;

    public void UpdateLayers(IEnumerable<MaterialLayer> layers)
    {
        _suppressChangeEvents = true;
        _rowsPanel.Children.Clear();
        // Rows are sorted by layer name ignoring case, so "band" comes before "Stone".
        foreach (var layer in layers.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
            _rowsPanel.Children.Add(BuildLayerBox(layer));
        // An empty sequence leaves a single hint line instead of a blank panel.
        if (_rowsPanel.Children.Count == 0)
            _rowsPanel.Children.Add(Ui.Hint("Nothing visible yet."));
        _suppressChangeEvents = false;
    }

    private UIElement BuildLayerBox(MaterialLayer layer)
    {
        var current = layer.ShownAs;

        var categoryCombo = new ComboBox { Width = 80, Margin = new Thickness(0, 0, 6, 0) };
        categoryCombo.Items.Add(MaterialCategory.Gem);
        categoryCombo.Items.Add(MaterialCategory.Metal);
        categoryCombo.SelectedItem = current.Kind.Category();

        var kindCombo = new ComboBox { Width = 110, Margin = new Thickness(0, 0, 6, 0) };
        // Only kinds in the current kind's category are offered, and that list includes the
        // current kind itself, so the First lookup below always finds a match.
        foreach (var k in Enum.GetValues(typeof(MaterialKind)).Cast<MaterialKind>().Where(k => k.Category() == current.Kind.Category()))
            kindCombo.Items.Add(new ComboBoxItem { Content = k.DisplayName(), Tag = k });
        kindCombo.SelectedItem = kindCombo.Items.Cast<ComboBoxItem>().First(item => (MaterialKind)item.Tag == current.Kind);

        var purityCombo = new ComboBox { Width = 60 };
        // Gemstones have no purity, so their purity box is collapsed and its handler never fires.
        if (!current.IsGemstone)
        {
            foreach (var p in MaterialPresets.GetPurities(current.Kind))
                purityCombo.Items.Add(p);
            purityCombo.SelectedItem = current.Purity;
        }
        else
            purityCombo.Visibility = Visibility.Collapsed;

        // Changing the category also switches to a default kind of that category.
        void Apply(MaterialSpec spec)
        {
            // A pick equal to the spec the row was built with is dropped, so reselecting the shown
            // values neither updates the layer nor raises the callback.
            if (_suppressChangeEvents || spec.Equals(current)) return;
            layer.Apply(spec);
            _onMaterialChanged?.Invoke();
        }

        categoryCombo.SelectionChanged += (_, _) =>
        {
            if (categoryCombo.SelectedItem is MaterialCategory category && category != current.Kind.Category())
                Apply(new MaterialSpec(category == MaterialCategory.Gem ? MaterialKind.Diamond : MaterialKind.Platinum, null));
        };

        kindCombo.SelectionChanged += (_, _) =>
        {
            if (kindCombo.SelectedItem is ComboBoxItem { Tag: MaterialKind kind })
                Apply(new MaterialSpec(kind, MaterialPresets.IsValidPurity(kind, current.Purity) ? current.Purity : null));
        };

        purityCombo.SelectionChanged += (_, _) =>
        {
            if (purityCombo.SelectedItem is string purity)
                Apply(new MaterialSpec(current.Kind, purity));
        };

        var box = Ui.Section(layer.Name, Ui.Stack(Ui.Row(categoryCombo, kindCombo, purityCombo)));
        box.Margin = new Thickness(0, 0, 0, 6);
        return box;
    }
}
