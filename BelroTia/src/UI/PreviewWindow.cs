/*
 * Hosts one full PreviewView in a window that opens at 1280 by 780, and shuts the view down when
 * the window closes, which disposes its render surface.
 */
using System.Windows;
using BelroTia.Rendering;

namespace BelroTia.UI;

/// <summary>A standalone window wrapping <see cref="PreviewView"/>.</summary>
public sealed class PreviewWindow : Window
{
    public PreviewWindow(string materialsHint, string recenterTooltip)
    {
        Title = "BelroTia";
        Width = 1280;
        Height = 780;

        View = new PreviewView(materialsHint, recenterTooltip);
        Content = View;

        Closed += (_, _) => View.Shutdown();
    }

    public PreviewView View { get; }
}
