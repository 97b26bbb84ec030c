/*
 * Turns a set of titles into a fixed nine-row stage table. It keeps one title per non-blank KND
 * code, then emits a snapshot for each entry of KnownStages in order, and finally a summary row 9
 * for titles whose codes match no known stage. Status is reported as the enum name in text, and an
 * absent stage gets Present false with null status and stage name.
 */
using System.Linq;

namespace ETRNMonitor.Core;

// Всегда 8 известных титулов комплекта (отсутствующие помечаются как не пришедшие)
// и сводный «Титул 9 (прочие)» для всех остальных КНД из опроса.
public sealed record TitleStageDefinition(int Number, string Knd, string Caption, bool Required);

/// <summary>
/// One stage row as Build reports it: the definition plus whether a title is present, its status
/// and its stage name.
/// </summary>
public sealed record TitleStageSnapshot(int Number, string Knd, string Caption, bool Required, bool Present, string? Status, string? StageName);

public static class TitlePipeline
{
    public static readonly IReadOnlyList<TitleStageDefinition> KnownStages =
    [
        new TitleStageDefinition(1, "1110339", "Титул 1", true),
        new TitleStageDefinition(2, "1110340", "Титул 2", true),
        new TitleStageDefinition(3, "1110341", "Титул 3", true),
        new TitleStageDefinition(4, "1110342", "Титул 4", true),
        new TitleStageDefinition(5, "1110343", "Титул 5", false),
        new TitleStageDefinition(6, "1110344", "Титул 6", false),
        new TitleStageDefinition(7, "1110345", "Титул 7", false),
        new TitleStageDefinition(8, "1110346", "Титул 8", false),
    ];

    public static IReadOnlyList<TitleStageSnapshot> Build(IEnumerable<Title> titles)
    {
        ArgumentNullException.ThrowIfNull(titles);

        // When several titles share a code, the first in enumeration order is kept and the rest
        // are ignored.
        var present = titles
            .Where(item => !string.IsNullOrWhiteSpace(item.Knd))
            .GroupBy(item => item.Knd!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        var result = new List<TitleStageSnapshot>(KnownStages.Count + 1);
        foreach (var stage in KnownStages)
        {
            // TryGetValue leaves title null for a missing code, which yields Present false.
            present.TryGetValue(stage.Knd, out var title);
            result.Add(new TitleStageSnapshot(stage.Number, stage.Knd, stage.Caption, stage.Required, title is not null, title?.Status.ToString(), title?.StageName));
        }

        var unknown = present.Values.Where(item => KnownStages.All(stage => !string.Equals(stage.Knd, item.Knd, StringComparison.Ordinal))).ToArray();
        // Row 9 joins the distinct unknown codes with ", " but takes status and stage name from
        // the first unknown title only; for example, unknown codes A and B give Knd "A, B", while
        // no unknown titles give an empty Knd and Present false.
        result.Add(new TitleStageSnapshot(9, unknown.Length == 0 ? string.Empty : string.Join(", ", unknown.Select(item => item.Knd).Distinct(StringComparer.Ordinal)), "Титул 9 (прочие)", false, unknown.Length > 0, unknown.FirstOrDefault()?.Status.ToString(), unknown.FirstOrDefault()?.StageName));
        return result;
    }
}
