// Polyfills for the WinForms and LINQ APIs of .NET Core that Mono 6.8 lacks (net48 build only);
// the others stand in GedFiles' Compat/MonoCompat.cs.
#if NETFRAMEWORK
namespace System;

internal static class MonoCompatForms
{
    extension(Windows.Forms.FolderBrowserDialog dialogue)
    {
        /// <summary>.NET Core 3 property; Mono's dialog has no title to set: ignored.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}

internal static class MonoCompatLinq
{
    /// <summary>.NET 6 <c>FirstOrDefault(source, defaultValue)</c>.</summary>
    public static T FirstOrDefault<T>(this Collections.Generic.IEnumerable<T> source, T defaultValue)
    {
        foreach (var element in source) return element;
        return defaultValue;
    }
}
#endif
