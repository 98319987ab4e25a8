namespace JaltaBex.Data;

/// <summary>
/// O que o arquivo de proteção guarda: se o login está ligado e o hash do código de
/// recuperação, para que desligar o login só no banco não abra o programa.
/// </summary>
public sealed record AccessGuardData(
    bool LoginEnabled,
    string RecoveryCodeHash,
    string RecoveryCodeSalt,
    int RecoveryCodeIterations,
    DateTime WrittenUtc);

/// <summary>Leitura do arquivo de proteção: o estado e, quando legível, os dados.</summary>
public sealed record AccessGuardRead(AccessGuardReadStatus Status, AccessGuardData? Data)
{
    /// <summary>O arquivo pede login: ligado nele, ou ilegível (tratado como adulterado).</summary>
    public bool RequiresLogin => Status == AccessGuardReadStatus.Unreadable || Data?.LoginEnabled == true;
}
