namespace ETRNMonitor.Core;

// Сторона этапа (отправитель/получатель): ФИО + организация + ИНН. Who показывает «ФИО · организация», а при нехватке данных — то, что есть (ФИО, организация или ИНН).
public sealed class StageActor
{
    public string Role { get; set; } = string.Empty; // отправитель / получатель

    public string? PersonName { get; set; }
    public string? Organization { get; set; } // party.name (ЮЛ)
    public string? Inn { get; set; } // ИНН стороны

    public string Who
    {
        get
        {
            // Blank or whitespace-only names count as absent, so a lone space never produces a
            // dangling " · " separator.
            var person = string.IsNullOrWhiteSpace(PersonName) ? null : PersonName!.Trim();
            var organization = string.IsNullOrWhiteSpace(Organization) ? null : Organization!.Trim();
            if (person is not null && organization is not null)
            {
                return person + " · " + organization; // ФИО · организация, компактно в одну строку этапа
            }
            // Inn is not trimmed or blank-checked here, so a whitespace-only Inn comes through as
            // is; all three absent yields an empty string.
            return person ?? organization ?? Inn ?? string.Empty;
        }
    }

    /// <summary>
    /// Role alone when Who is blank and Who alone when Role is blank, so the caption never ends in
    /// a bare ": ".
    /// </summary>
    public string Caption => string.IsNullOrWhiteSpace(Role) ? Who : string.IsNullOrWhiteSpace(Who) ? Role : Role + ": " + Who; // «Отправитель: ФИО · организация»

    public static StageActor FromParty(string role, Party party, string? personName = null) => new()
    {
        Role = role,
        PersonName = personName,
        Organization = party.Name,
        Inn = party.Inn,
    };
}
