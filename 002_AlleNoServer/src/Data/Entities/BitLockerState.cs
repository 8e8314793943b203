/*
 * Enumerates BitLocker protection and conversion states, with Unknown as the default value.
 */
namespace AlleNo.Server.Data.Entities;

public enum BitLockerState
{
    Unknown,
    NotAvailable,
    Off,
    Encrypting,
    Decrypting,
    Suspended,
    Protected,
    Paused,
    Error
}
