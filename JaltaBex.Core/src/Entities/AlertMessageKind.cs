/*
 * Kind of message sent for an alert. Test is its own kind.
 */
namespace JaltaBex.Core.Entities;

public enum AlertMessageKind { Alert = 0, Reminder = 1, Recovery = 2, Test = 3 }
