/*
 * Bit flags of the userAccountControl value, combined with | and tested with & or HasFlag. With
 * [Flags], ToString lists the set names, so 0x202 prints "ACCOUNTDISABLE, NORMAL_ACCOUNT".
 */
using System;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// The flags of AD's userAccountControl attribute.
    /// </summary>
    [Flags]
    public enum UserAccountControl
    {
        /// <summary>
        /// Each member is a single bit, but some bits such as 0x4 and 0x400 have no member; a value
        /// that holds one of them makes ToString print the whole number.
        /// </summary>
        SCRIPT = 0x1,
        ACCOUNTDISABLE = 0x2,
        HOMEDIR_REQUIRED = 0x8,
        LOCKOUT = 0x10,
        PASSWD_NOTREQD = 0x20,
        PASSWD_CANT_CHANGE = 0x40,
        ENCRYPTED_TEXT_PWD_ALLOWED = 0x80,
        TEMP_DUPLICATE_ACCOUNT = 0x100,
        NORMAL_ACCOUNT = 0x200,
        INTERDOMAIN_TRUST_ACCOUNT = 0x800,
        WORKSTATION_TRUST_ACCOUNT = 0x1000,
        SERVER_TRUST_ACCOUNT = 0x2000,
        DONT_EXPIRE_PASSWORD = 0x10000,
        MNS_LOGON_ACCOUNT = 0x20000,
        SMARTCARD_REQUIRED = 0x40000,
        TRUSTED_FOR_DELEGATION = 0x80000,
        NOT_DELEGATED = 0x100000,
        USE_DES_KEY_ONLY = 0x200000,
        DONT_REQ_PREAUTH = 0x400000,
        PASSWORD_EXPIRED = 0x800000,
        TRUSTED_TO_AUTH_FOR_DELEGATION = 0x1000000,
        PARTIAL_SECRETS_ACCOUNT = 0x4000000
    }
}
