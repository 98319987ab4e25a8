/*
 * Steps an alert goes through. Open is zero, the default value.
 */
namespace JaltaBex.Core.Alerts;

public enum AlertActionKind { Open = 0, Remind = 1, Recover = 2, Close = 3 }
