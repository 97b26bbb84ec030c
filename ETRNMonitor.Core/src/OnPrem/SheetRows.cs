using System.Collections.ObjectModel;

namespace ETRNMonitor.Core.OnPrem;

/// <summary>
/// Синхронизация области прокрутки и страницы данных без пересоздания элементов: та же строка —
/// тот же объект (иначе интерфейс перерисует всё с позиции прокрутки —
/// то, что в PoC вызывало резкий прыжок секции и обрыв текста при нажатии).
/// </summary>
public static class SheetRows
{
    /// <summary>
    /// Items are matched by reference, not Equals; duplicates in page are collapsed to their first
    /// occurrence.
    /// </summary>
    public static void SyncTo<T>(ObservableCollection<T> rows, IEnumerable<T> page) where T : class
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(page);
        var wanted = page.Distinct(ReferenceEqualityComparer.Instance).Cast<T>().ToList();
        var keep = new HashSet<T>(wanted, ReferenceEqualityComparer.Instance);
        // Removal runs backwards so RemoveAt does not shift the indices still to be checked.
        for (var index = rows.Count - 1; index >= 0; index--)
        {
            if (!keep.Contains(rows[index])) rows.RemoveAt(index);
        }
        // Keeps the first copy of any object present several times in rows, so every item appears
        // at most once before reordering.
        for (var index = rows.Count - 1; index >= 0; index--)
        {
            for (var before = 0; before < index; before++)
            {
                if (ReferenceEquals(rows[before], rows[index]))
                {
                    rows.RemoveAt(index);
                    break;
                }
            }
        }
        // Invariant: after step position, rows[0..position] equals wanted[0..position]; items are
        // moved forward instead of reinserted so row objects keep their identity. Every leftover
        // row is in wanted, so rows ends with exactly wanted.Count items.
        for (var position = 0; position < wanted.Count; position++)
        {
            var item = wanted[position];
            var current = IndexOf(rows, item, position);
            if (current == position) continue;
            if (current > position) rows.Move(current, position);
            else rows.Insert(position, item);
        }
    }

    /// <summary>
    /// Searches only from position onward, because earlier slots are already settled.
    /// </summary>
    private static int IndexOf<T>(ObservableCollection<T> rows, T item, int from) where T : class
    {
        for (var index = from; index < rows.Count; index++)
        {
            if (ReferenceEquals(rows[index], item)) return index;
        }
        return -1;
    }
}
