/*
 * Named value sets with no logic. None assigns explicit numbers, so each member's underlying value
 * is its position starting at zero, and reordering or inserting members changes those integers.
 */
namespace Garbeza.Core;

public enum FingerprintKind
{
    Native,
    Browser
}

public enum ReleaseStatus
{
    Draft,
    Published,
    Revoked
}

public enum OfflineExpiryBehavior
{
    Allow,
    Restricted,
    Deny
}

public enum BanTargetKind
{
    PlatformDevice,
    ApplicationDevice
}

public enum BanEffect
{
    Restricted,
    Deny
}

public enum FeedbackStatus
{
    Open,
    InProgress,
    Resolved,
    Closed
}

public enum AnnouncementDisplay
{
    Once,
    OncePerVersion,
    EveryLaunch
}

public enum AnnouncementSeverity
{
    Normal,
    Important,
    Critical
}
