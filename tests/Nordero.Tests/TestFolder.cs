using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Nordero.Tests;

/// <summary>Keeps every file the tests write (settings, log, session) under one temporary folder.</summary>
internal static class TestFolder
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "nordero-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointAppDataAtTemp()
    {
        // On Linux ApplicationData is $XDG_CONFIG_HOME, and empty when that folder doesn't exist.
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public static string NewFile(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName, name);
}
