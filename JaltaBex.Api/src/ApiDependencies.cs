using JaltaBex.Data;
using JaltaBex.Matching;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Api;

/// <summary>Serviços injetados pelo app do Windows ao subir a API — pilha única de dados.</summary>
public sealed record ApiDependencies(
    IntegrationService Integration,
    InputService Inputs,
    SpotService Spots,
    ScheduleService Schedule,
    OpenScheduleService Opens,
    ImportService Importer,
    Func<bool> Licensed,
    string Version,
    ILoggerFactory Logs);
