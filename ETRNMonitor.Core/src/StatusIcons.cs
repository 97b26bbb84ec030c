namespace ETRNMonitor.Core;


/// <summary>
/// Иконки в тексте статусов: эмодзи с селектором варианта U+FE0F, поэтому
/// длина строки в char больше видимой ширины.
/// </summary>
public static class StatusIcons
{
    public const string Assignment = "📋\uFE0F";
    public const string Order = "🚛\uFE0F";
    public const string Receipt = "📝\uFE0F";
    public const string Warehouse = "🏬\uFE0F";
    public const string Document = "📄\uFE0F";
    public const string Loading = "⬆\uFE0F";
    public const string CargoReceived = "🚚\uFE0F";
    public const string CargoAccepted = "📦\uFE0F";
    public const string CargoIssued = "✔\uFE0F"; // чёрная галочка: «выдан», не зелёная «можно грузить»
    public const string Redirected = "↩\uFE0F";
    public const string Replaced = "🔄\uFE0F";
    public const string Cost = "₽"; // не эмодзи, обычный символ

    public const string Withdrawn = "✖\uFE0F";
}
