/*
 * Declares what a shell host supplies: an identifier, a titled local page, model loading from a
 * path with material choices, and opening a saved path.
 */
using System.Windows;
using BelroTia.Rendering;

namespace BelroTia.Shell
{
    /// <summary>
    /// What the shell needs from its host.
    /// </summary>
    public interface IShellHost
    {
        string ClientId { get; }

        string LocalPageTitle { get; }

        UIElement BuildLocalPage(NorderoShell shell);

        LoadedModel LoadFile(string path, System.Collections.Generic.IReadOnlyDictionary<string, MaterialSpec> choices);

        bool CanOpenInHost { get; }

        void OpenInHost(string savedPath);
    }
}
