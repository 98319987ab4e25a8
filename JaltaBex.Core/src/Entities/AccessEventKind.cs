/*
 * Kinds of access and account events, from logins to tamper detection. Each member has an explicit
 * value, so reordering the declarations does not change its number.
 */
namespace JaltaBex.Core.Entities;

public enum AccessEventKind
{
    LoginOk = 0,
    LoginFailed = 1,
    LoginLockedOut = 2,
    Logout = 3,
    Locked = 4,
    PasswordChanged = 5,
    PasswordReset = 6,
    RecoveryUsed = 7,
    RecoveryCodeRenewed = 8,
    UserCreated = 9,
    UserChanged = 10,
    UserDeleted = 11,
    RoleCreated = 12,
    RoleChanged = 13,
    RoleDeleted = 14,
    LoginEnabled = 15,
    LoginDisabled = 16,
    SettingsChanged = 17,
    TamperDetected = 18,
}
