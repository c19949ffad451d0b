using System;
using System.Runtime.InteropServices;
using System.Windows;
using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Wpf.Services;

/// <summary>
/// The WPF clipboard edge: writes the system clipboard through WPF. The only place
/// the WPF clipboard API appears, so the shared behaviour above it stays portable.
/// </summary>
internal sealed class WpfClipboardWriter : IClipboardWriter
{
    /// <summary>The real implementation: writing the system clipboard through WPF.</summary>
    public WpfClipboardWriter()
        : this(Clipboard.SetText)
    {
    }

    /// <summary>
    /// Tests can pass a substitute setter here in place of the system clipboard.
    /// </summary>
    internal WpfClipboardWriter(Action<string> setText)
    {
        ArgumentNullException.ThrowIfNull(setText);
        _setText = setText;
    }

    private readonly Action<string> _setText;

    public bool TryCopy(string text)
    {
        // ExternalException is the only failure mapped to false; any other exception from the
        // setter still propagates.
        try
        {
            _setText(text);
            return true;
        }
        catch (ExternalException)
        {
            // A clipboard-in-use condition is reported as a failed copy, not a crash.
            return false;
        }
    }
}
