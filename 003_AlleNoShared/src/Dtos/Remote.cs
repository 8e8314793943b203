using System;
using System.Collections.Generic;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;

namespace AlleNo.Shared.Dtos
{
    /// <summary>
    /// Only SessionId must be set. An unset State reads as Unknown and an unset IsConsole as false,
    /// so a false IsConsole does not prove this is not the console session.
    /// </summary>
    public sealed record UserSessionDto
    {
        /// <summary>
        /// Gets the unique identifier associated with the session.
        /// </summary>
        public required int SessionId { get; init; }

        /// <summary>
        /// Gets the username associated with the session.
        /// </summary>
        public string UserName { get; init; }
        /// <summary>
        /// The domain name of the user associated with the session (if applicable).
        /// </summary>
        public string DomainName { get; init; }
        /// <summary>
        /// The current state of the session (e.g., Active, Disconnected, etc.).
        /// </summary>
        public WtsSessionState State { get; init; } = WtsSessionState.Unknown;
        /// <summary>
        /// Indicates whether the session is a console session.
        /// </summary>
        public bool IsConsole { get; init; } = false;
        /// <summary>
        /// The WinStation name associated with the session (e.g., "Console").
        /// </summary>
        public string WinStationName { get; init; }
    }

    // ---------------------------------------------------------------------
    // RemoteReadinessDto
    //
    // Consolidated snapshot of the target's remote-ability state.
    // ---------------------------------------------------------------------
    public sealed record RemoteReadinessDto
    {
        /// <summary>
        /// Shadow's persisted Policies\Microsoft\Windows NT\Terminal Services\Shadow value.
        /// </summary>
        public RemoteShadowPolicy ShadowPolicy { get; init; } = RemoteShadowPolicy.Unknown;
        /// <summary>
        /// Whether the local RDP server is enabled.
        /// </summary>
        public bool? RdpEnabled { get; init; } = null;
        /// <summary>
        /// Whether the built-in Windows Firewall rule that allows Remote Desktop Shadow traffic is enabled.
        /// </summary>
        public bool? ShadowFirewallRuleEnabled { get; init; } = null;
        /// <summary>
        /// Whether the File and Printer Sharing display group is enabled.
        /// </summary>
        public bool? FileAndPrinterSharingEnabled { get; init; } = null;
        /// <summary>
        /// Whether the Local Account Token Filter Policy (LocalAccountTokenFilterPolicy) allows full administrative tokens for local accounts on the target.
        /// </summary>
        public bool? LocalAccountTokenFilterPolicy { get; init; } = null;
        /// <summary>
        /// Current interactive sessions on the target.
        /// </summary>
        public IReadOnlyList<UserSessionDto> Sessions { get; init; } = Array.Empty<UserSessionDto>();

        /// <summary>
        /// Unlike the nullable flags above, where null means the value was not determined, this is
        /// a plain bool. False covers both a machine that is not joined and a value that was never
        /// set. Sessions defaults to an empty array, and record equality compares that list by
        /// reference.
        /// </summary>
        public bool IsDomainJoined { get; init; }
        /// <summary>
        /// Windows edition string (e.g. "Enterprise", "Professional", "Home", "Server"). Returned as a string rather than an enum so non-canonical editions still surface.
        /// </summary>
        public string WindowsEdition { get; init; }

        // Timestamp of when the snapshot was taken on the target. UTC.
        public DateTime CollectedAtUtc { get; init; } 
    }
}
