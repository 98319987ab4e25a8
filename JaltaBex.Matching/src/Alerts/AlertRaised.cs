/*
 * Immutable record with value equality carrying an input name, alert action kind and text.
 */
using JaltaBex.Core.Alerts;

namespace JaltaBex.Matching.Alerts;

public sealed record AlertRaised(string InputName, AlertActionKind Kind, string Text);
