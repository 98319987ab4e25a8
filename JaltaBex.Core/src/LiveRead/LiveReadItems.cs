namespace JaltaBex.Core.LiveRead;

/// <summary>
/// Os itens obrigatórios de um testemunhal no texto em que o operador os digita e o banco os guarda
/// (<see cref="Entities.Spot.LiveReadItems"/>): um item por linha e, na linha, as grafias aceitas
/// separadas por <c>|</c>. A primeira grafia é o rótulo do item.
/// </summary>
public static class LiveReadItems
{
    /// <summary>Separador das grafias de um mesmo item numa linha.</summary>
    public const char VariantSeparator = '|';

    /// <summary>Lê os itens; linhas vazias e grafias em branco são ignoradas. Texto nulo dá lista vazia.</summary>
    public static List<LiveReadItem> Parse(string? text)
    {
        var items = new List<LiveReadItem>();
        foreach (var line in (text ?? "").Split('\n'))
        {
            var variants = line.Split(VariantSeparator)
                .Select(v => v.Trim())
                .Where(v => v.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (variants.Count > 0)
                items.Add(new LiveReadItem(variants[0], variants));
        }
        return items;
    }

    /// <summary>O texto guardado: um item por linha (separadas por <c>\n</c>), grafias unidas por " | ".</summary>
    public static string Format(IEnumerable<LiveReadItem> items) =>
        string.Join("\n", items.Select(i => string.Join(" " + VariantSeparator + " ", i.Variants)));
}
