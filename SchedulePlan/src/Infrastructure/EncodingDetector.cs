using System.Text;

namespace SchedulePlan.Infrastructure;

/// <summary>
/// Decodes an MSPDI XML byte buffer to text. A UTF-8 BOM is honoured; otherwise the buffer is decoded
/// as strict UTF-8, falling back to GBK when the bytes are not valid UTF-8.
/// </summary>
internal static class EncodingDetector
{
    public const string Utf8BomName = "UTF-8 BOM";
    public const string Utf8Name = "UTF-8";
    public const string GbkName = "GBK";

    private static readonly byte[] Utf8BomBytes = [0xEF, 0xBB, 0xBF];
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    static EncodingDetector()
    {
        // Without the code-pages provider, .NET cannot resolve GBK and GetEncoding would throw.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static (string Name, string Text) Decode(byte[] bytes)
    {
        if (bytes.AsSpan().StartsWith(Utf8BomBytes))
        {
            return (Utf8BomName, Encoding.UTF8.GetString(bytes, Utf8BomBytes.Length, bytes.Length - Utf8BomBytes.Length));
        }

        // The strict decoder throws on invalid bytes, which triggers the GBK fallback; a lenient
        // one would silently substitute U+FFFD.
        try
        {
            return (Utf8Name, StrictUtf8.GetString(bytes));
        }
        catch (DecoderFallbackException)
        {
            return (GbkName, Encoding.GetEncoding(GbkName).GetString(bytes));
        }
    }
}
