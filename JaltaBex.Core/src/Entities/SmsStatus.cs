/*
 * Delivery states of an SMS. Pending is zero, the default value.
 */
namespace JaltaBex.Core.Entities;

public enum SmsStatus
{
    Pending = 0,
    Queued = 1,
    Approval = 2,
    Sent = 3,
    Delivered = 4,
    Error = 5,
    Canceled = 6,
    BlackList = 7,
    Failed = 8,
    Blocked = 9,
}
