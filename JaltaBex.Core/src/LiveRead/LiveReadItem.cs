namespace JaltaBex.Core.LiveRead;

/// <summary>
/// Um item obrigatório do testemunhal: o rótulo mostrado ao operador e as grafias aceitas para ele.
/// Basta uma das variantes ser dita para o item contar como encontrado.
/// </summary>
/// <param name="Label">Como o item aparece nas mensagens ("Faltou: ...").</param>
/// <param name="Variants">Cada forma aceita do item, em texto livre; o matcher a normaliza com <see cref="LiveReadText.Tokenize"/>.</param>
public sealed record LiveReadItem(string Label, IReadOnlyList<string> Variants);
