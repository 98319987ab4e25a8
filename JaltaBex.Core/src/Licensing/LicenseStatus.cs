namespace JaltaBex.Core.Licensing;

/// <summary>
/// A situação da licença num dia: o estado, os limites de gravação que ele impõe e o texto para a tela.
/// </summary>
/// <param name="State">Estado avaliado.</param>
/// <param name="License">A licença aberta; null sem arquivo ou com arquivo recusado.</param>
/// <param name="DaysLeft">Dias até a validade (0 = vence hoje); 0 sem licença.</param>
/// <param name="Problem">Motivo da recusa do arquivo de licença (ou da licença retirada), para a tela.</param>
public sealed record LicenseStatus(LicenseState State, LicenseData? License, int DaysLeft, string? Problem)
{
    /// <summary>A partir de quantos dias antes da validade a licença passa a "vence em breve".</summary>
    public const int ExpiringDays = 30;

    /// <summary>Abaixo disso o aviso de vencimento fica crítico.</summary>
    public const int CriticalDays = 7;

    /// <summary>Dias de carência depois da validade de uma licença comprada: ainda grava como licenciada.</summary>
    public const int GraceDays = 7;

    /// <summary>Teto de cada gravação sem licença em vigor.</summary>
    public static readonly TimeSpan DemoSessionLimit = TimeSpan.FromMinutes(30);

    /// <summary>Quantas entradas gravam sem licença em vigor.</summary>
    public const int DemoInputs = 1;

    /// <summary>Avalia a licença para <paramref name="today"/>. O relógio voltado para trás vence a licença aberta.</summary>
    public static LicenseStatus Evaluate(LicenseData? license, string? problem, DateOnly today, bool clockWentBack)
    {
        if (license is null)
        {
            return problem is null
                ? new LicenseStatus(LicenseState.Demo, null, 0, null)
                : new LicenseStatus(LicenseState.Invalid, null, 0, problem);
        }
        if (clockWentBack)
        {
            return new LicenseStatus(LicenseState.ClockBack, license, 0, null);
        }
        if (today < license.Inicio)
        {
            return new LicenseStatus(LicenseState.NotYet, license, 0, null);
        }
        var daysLeft = license.Validade.DayNumber - today.DayNumber;
        if (daysLeft >= 0)
        {
            return new LicenseStatus(daysLeft <= ExpiringDays ? LicenseState.Expiring : LicenseState.Valid, license, daysLeft, null);
        }
        // A avaliação gratuita termina na validade; a licença comprada tem a carência.
        var state = !license.IsTrial && today <= license.Validade.AddDays(GraceDays) ? LicenseState.Grace : LicenseState.Expired;
        return new LicenseStatus(state, license, 0, null);
    }

    /// <summary>Grava como licenciado: em dia, vencendo ou na carência.</summary>
    public bool IsLicensed => State is LicenseState.Valid or LicenseState.Expiring or LicenseState.Grace;

    /// <summary>Último dia da carência de uma licença vencida.</summary>
    public DateOnly? GraceEnd => License is null ? null : License.Validade.AddDays(GraceDays);

    /// <summary>Entradas que gravam ao mesmo tempo.</summary>
    public int MaxInputs => IsLicensed ? License!.MaxEntradas : DemoInputs;

    /// <summary>Licenciado, as gravações começam sozinhas; na demonstração, só pelo botão Gravar.</summary>
    public bool AutoStart => IsLicensed;

    /// <summary>30 min por gravação sem licença em vigor; null licenciado.</summary>
    public TimeSpan? SessionLimit => IsLicensed ? null : DemoSessionLimit;

    /// <summary>O aviso pede atenção já (vence em poucos dias, carência, vencida, recusada, data errada).</summary>
    public bool IsCritical => State switch
    {
        LicenseState.Expiring => DaysLeft < CriticalDays,
        LicenseState.Valid or LicenseState.Demo or LicenseState.NotYet => false,
        _ => true,
    };

    /// <summary>Uma frase da situação, para o banner, a bandeja e a tela Licença.</summary>
    public string Headline => State switch
    {
        LicenseState.Valid => $"Licenciado para {License!.Empresa} até {License.Validade:dd/MM/yyyy}.",
        LicenseState.Expiring when License!.IsTrial => DaysLeft == 0
            ? "A avaliação gratuita termina hoje."
            : $"Avaliação gratuita: {DaysLeft} dia(s) restante(s).",
        LicenseState.Expiring => DaysLeft == 0
            ? "A licença vence hoje."
            : $"A licença vence em {DaysLeft} dia(s), em {License!.Validade:dd/MM/yyyy}.",
        LicenseState.Grace => $"A licença venceu em {License!.Validade:dd/MM/yyyy}: grava até {GraceEnd:dd/MM/yyyy}. Renove para não parar.",
        LicenseState.Expired when License!.IsTrial => "A avaliação gratuita terminou: o programa voltou ao modo demonstração.",
        LicenseState.Expired => $"A licença venceu em {License!.Validade:dd/MM/yyyy}: o programa voltou ao modo demonstração.",
        LicenseState.Invalid => Problem ?? "A licença foi recusada: o programa está no modo demonstração.",
        LicenseState.ClockBack => "A data deste computador voltou para trás: acerte o relógio do Windows para a licença valer.",
        LicenseState.NotYet => $"A licença começa em {License!.Inicio:dd/MM/yyyy}: até lá, modo demonstração.",
        _ => "Modo demonstração: 1 entrada, 30 minutos por gravação.",
    };
}
