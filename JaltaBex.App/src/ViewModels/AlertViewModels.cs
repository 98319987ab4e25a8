/*
 * Turns stored alert events and their SMS messages into display text for an alert history list.
 * Each AlertEventRowViewModel wraps one event and builds one AlertMessageChip per message, ordered
 * by Id. Chips map SMS status and message kind to Portuguese labels and a style key. Stored times
 * are UTC and are converted to local time only when formatted. Test events get fixed labels, no
 * duration and are never open.
 */
using System.Globalization;
using JaltaBex.Core;
using JaltaBex.Core.Alerts;
using JaltaBex.Core.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>Chip de uma mensagem (SMS) de um alerta.</summary>
public sealed class AlertMessageChip
{
    private readonly AlertMessage _m;

    public AlertMessageChip(AlertMessage m) => _m = m;

    /// <summary>Destinatário (nome ou número formatado) · situação, com a hora quando recebido.</summary>
    public string Text => $"{(_m.RecipientName.Length > 0 ? _m.RecipientName : SmsText.FormatPhone(_m.Phone))} · {Status}{(_m.Status == SmsStatus.Delivered && _m.StatusUtc is { } s ? $" {s.ToLocalTime():HH:mm}" : "")}";

    /// <summary>
    /// Any status without its own arm, BlackList included, reads as not sent.
    /// </summary>
    public string Status => _m.Status switch
    {
        SmsStatus.Pending => "Pendente",
        SmsStatus.Queued => "Na fila",
        SmsStatus.Approval => "Em aprovação",
        SmsStatus.Sent => "Enviado",
        SmsStatus.Delivered => "Recebido",
        SmsStatus.Failed => "Erro",
        SmsStatus.Canceled => "Cancelado",
        SmsStatus.Blocked => "Bloqueado na operadora",
        SmsStatus.Error => "Falhou",
        _ => "Não enviado",
    };

    /// <summary>ok / info / idle / error — conforme a situação do SMS.</summary>
    public string Kind => _m.Status switch
    {
        SmsStatus.Delivered => "ok",
        SmsStatus.Pending or SmsStatus.Queued or SmsStatus.Approval or SmsStatus.Sent => "info",
        SmsStatus.Canceled => "idle",
        _ => "error",
    };

    /// <summary>Alerta / Lembrete / Retorno / Teste — o tipo da mensagem.</summary>
    public string KindLabel => _m.Kind switch
    {
        AlertMessageKind.Reminder => "Lembrete",
        AlertMessageKind.Recovery => "Retorno",
        AlertMessageKind.Test => "Teste",
        _ => "Alerta",
    };

    /// <summary>
    /// Multi-line detail text in which sent time, status time, carrier and last error each appear
    /// only when present and non-empty, ending with the quoted message body.
    /// </summary>
    public string Detail => $"{KindLabel} para {SmsText.FormatPhone(_m.Phone)}\nCriado: {_m.CreatedUtc.ToLocalTime():dd/MM HH:mm:ss}"
        + $"{(_m.SentUtc is { } se ? $" · enviado: {se.ToLocalTime():HH:mm:ss}" : "")}"
        + $"{(_m.StatusUtc is { } sr ? $" · situação: {sr.ToLocalTime():HH:mm:ss}" : "")}"
        + $"{(_m.Carrier is { Length: > 0 } c ? $"\nOperadora: {c}" : "")}"
        + $"{(_m.LastError is { Length: > 0 } e ? $"\n{e}" : "")}"
        + $"\n\n\"{_m.Text}\"";
}

/// <summary>
/// The current time is passed in once, so an open event's duration is measured up to construction
/// and does not advance until the row is rebuilt.
/// </summary>
public sealed class AlertEventRowViewModel
{
    /// <summary>
    /// Started and Ended format with pt-BR, so their separators do not depend on the machine's
    /// culture.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly AlertEvent _e;
    private readonly DateTime _nowUtc;

    public AlertEventRowViewModel(AlertEvent e, DateTime nowUtc)
    {
        _e = e;
        _nowUtc = nowUtc;
        // Chips are built once here, so later changes to the event's messages do not show until a
        // new row is made.
        Messages = e.Messages.OrderBy(m => m.Id).Select(m => new AlertMessageChip(m)).ToList();
    }

    /// <summary>
    /// A non-test event whose AudioInput is null shows a placeholder name instead.
    /// </summary>
    public string InputName => _e.Kind == AlertKind.Test ? "Teste de SMS" : _e.AudioInput?.Name ?? "(entrada excluída)";
    /// <summary>
    /// Any reason without its own arm, Silence included, reads as silence.
    /// </summary>
    public string Reason => _e.Kind == AlertKind.Test ? "Envio de teste" : _e.Reason switch
    {
        AlertReason.Stream => "Sem sinal: stream fora do ar",
        AlertReason.Source => "Sem sinal: falha na fonte de áudio",
        AlertReason.NoImage => "Vídeo: sem imagem",
        AlertReason.Black => "Vídeo: tela preta",
        AlertReason.Frozen => "Vídeo: imagem congelada",
        _ => "Sem sinal: silêncio",
    };
    public string Started => _e.StartedUtc.ToLocalTime().ToString("dd/MM HH:mm:ss", PtBr);
    /// <summary>
    /// Test events never count as open, even though their EndedUtc may be null.
    /// </summary>
    public bool IsOpen => _e.EndedUtc is null && _e.Kind != AlertKind.Test;
    public string Ended => _e.Kind == AlertKind.Test ? "—" : _e.EndedUtc?.ToLocalTime().ToString("dd/MM HH:mm:ss", PtBr) ?? "Em andamento";
    /// <summary>
    /// An open event runs up to the captured time: started 10:00 UTC with nowUtc 10:25 passes 25
    /// minutes to SmsText.Duration.
    /// </summary>
    public string Duration => _e.Kind == AlertKind.Test ? "" : SmsText.Duration((_e.EndedUtc ?? _nowUtc) - _e.StartedUtc);
    public string EndNote => _e.EndNote ?? "";
    public IReadOnlyList<AlertMessageChip> Messages { get; }
    /// <summary>
    /// Only non-test events with an empty message list are flagged.
    /// </summary>
    public bool HasNoMessages => Messages.Count == 0 && _e.Kind != AlertKind.Test;
}
