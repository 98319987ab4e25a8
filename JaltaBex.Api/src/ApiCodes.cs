using JaltaBex.Core.Entities;

namespace JaltaBex.Api;

// Códigos estáveis expostos pela API; estes helpers reduzem duplicação nos endpoints de leitura.
public static class ApiCodes
{
    // `pendente` quando não há registo de auditoria; qualquer outro estado desconhecido vira `erro`.
    public static (string Code, string Label) Status(ScheduleItem item) => item.Result?.Status switch
    {
        AuditStatus.Aired => ("veiculado", "Veiculado"),
        AuditStatus.OffSchedule => ("fora_do_horario", "Fora do horário"),
        AuditStatus.Partial => ("parcial", "Parcial"),
        AuditStatus.BelowMinimum => ("abaixo_do_minimo", "Abaixo do mínimo"),
        AuditStatus.NotAired => ("nao_veiculado", "Não veiculado"),
        AuditStatus.NoRecording => ("sem_gravacao", "Sem gravação"),
        AuditStatus.Error => ("erro", "Erro"),
        null => ("pendente", "Aguardando auditoria"),
        _ => ("erro", "Erro"),
    };
    // origem da previsão em rótulo curto
    public static string Origin(ScheduleSource source) => source switch
    {
        ScheduleSource.Recurrence => "recorrencia",
        ScheduleSource.Import => "importacao",
        ScheduleSource.Open => "indeterminado",
        _ => "avulso",
    };

    // os timestamp em UTC da base viram horário local na saída da API
    public static DateTimeOffset Local(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToLocalTime();
}
