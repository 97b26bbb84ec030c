namespace ETRNMonitor.Core.Platform;

public interface IBrowserLauncher
{
    // Вызывающий заранее проверяет, что схема — http или https: если схему не
    // сузить до http(s), этим можно открыть file://, UNC или произвольный
    // обработчик.
    void Open(Uri url);
}
