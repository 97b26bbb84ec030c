namespace ETRNMonitor.Core.OnPrem;

// Тональности листов монитора по состоянию документа.
public static class SheetTone
{
    /// <summary>
    /// Tone values are plain lowercase strings, matched exactly.
    /// </summary>
    public const string Draft = "draft";
    public const string Signed = "signed";
    public const string Withdrawn = "withdrawn";
    public const string Error = "error";
}
