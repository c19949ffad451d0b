using System;
using System.Reflection;
using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Wpf;

/// <summary>
/// Resource URIs whose pack root is the WPF assembly's own AssemblyName,
/// joined to its Assets folder. The URI is derived from the running assembly's own
/// name at the call site rather than a per-consumer constant, so the assets stay
/// local to the module no matter which application hosts it.
/// </summary>
internal sealed class WpfResourceUriProvider : IResourceUriProvider
{
    /// <summary>
    /// Pack-root name used only when the running assembly exposes no usable name.
    /// </summary>
    internal const string FallbackAssemblyName = "PrineRel.CommonUi.Wpf";

    /// <summary>
    /// The result is an absolute pack URI into this assembly's Assets folder, so callers build
    /// images from it with UriKind.Absolute.
    /// </summary>
    public string For(string fileName) =>
        $"pack://application:,,,/{AssemblyNameOf(typeof(WpfResourceUriProvider))};component/Assets/{fileName}";

    internal static string AssemblyNameOf(Type type) =>
        NormalizeAssemblyName(type.Assembly.GetName().Name);

    /// <summary>
    /// AssemblyName.Name can be null, so the fallback keeps the pack URI from getting an empty root
    /// segment.
    /// </summary>
    internal static string NormalizeAssemblyName(string? assemblyName) =>
        assemblyName ?? FallbackAssemblyName;
}
