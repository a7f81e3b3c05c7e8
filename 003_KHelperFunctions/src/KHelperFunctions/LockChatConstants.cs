/*
 * Defines the enumerations shared across the helper library for chat notifications, tasks, review
 * and audit workflows, devices, identities and session timeouts. Enums marked with
 * StringEnumConverter are written by Json.NET as member names, while the unmarked ones keep
 * Json.NET's default of plain integers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KHelperFunctions
{
    /// <summary>
    /// Has no converter, so JSON carries the numbers: SENT_AS_ALERT is implicitly 1 and FAILED 2,
    /// and adding a member before FAILED would change its number.
    /// </summary>
    public enum LockChatNotificationStatus
    {
        SENT_AS_SILENT = 0,
        SENT_AS_ALERT,
        FAILED
    }

    /// <summary>
    /// With StringEnumConverter, JSON holds names such as "REQUESTED", so renaming a member changes
    /// the serialized text even when its number stays the same.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum LockChatRequestForReviewStatus
    {
        /// <summary>
        /// Because INVALID is -1, an unset field (default 0) reads as NOT_STARTED, not INVALID.
        /// </summary>
        INVALID = -1,
        NOT_STARTED = 0,
        REQUESTED = 1,
        IN_PROGRESS = 2,
        COMPLETED = 3
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum LockChatTaskType
    {
        /// <summary>
        /// INVALID is 0 here, so an unset or zero task type reads as INVALID.
        /// </summary>
        INVALID = 0,
        CREATE_GROUP = 1,
        ADD_MEMBERS    = 2,
        REMOVE_MEMBERS = 3,
        APPOINT_ADMIN = 4,
        DISMISS_ADMIN = 5,
        EXIT_GROUP = 6,
        DELETE_GROUP = 7,
        CHANGE_GROUP_NAME = 8,
        CHANGE_GROUP_AVATAR = 9,
        CHANGE_GROUP_DESCRIPTION = 10,
        LICENSE_CHANGE = 11,
        GROUP_CONFIG_CHANGE = 12,
        IDENTITY_STATUS_CHANGED = 13,
        HYBRID_NOTIFICATION = 14,
        PACKET_ACKNOWLEDGED = 15,
        OLD_USER_PACKET = 16,
        USER_OFFLINE = 17,
        PACKET_ACKNOWLEDGED_REST = 18,
        PACKET_ACKNOWLEDGED_REST_DELETE = 19,
        SEND_MESSAGE_REST = 20,
        AUDIT_AUTHORISER_INVITATION = 21,
        AUDIT_AUTHORISER_REMOVAL = 22,
        AUDIT_REVIEW_REQUEST = 23,
        RECORD_MESSAGE = 24,
        MESSAGE = 25,
        SENT_STATUS = 26,
        NOTIFIED_STATUS = 27,
        DELIVERY_STATUS = 28,
        READ_STATUS = 29
    }

    public enum LockChatTaskStatus
    {
        INVALID = 0,
        NEW_TASK = 1,
        FAILED = 2,
        FAILED_AFTER_RETRIES = 3,
        COMPLETED = 4
    }

    public enum LockChatUserGroupRole
    {
        NOT_PRESENT = 0,
        MEMBER = 1,
        ADMINISTRATOR = 2,
        OWNER = 3
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum LockChatAuditAction
    {
        /// <summary>
        /// Values are implicit from 0 in declaration order (DeleteAuthoriser is 27), so inserting a
        /// member renumbers every member after it.
        /// </summary>
        Login = 0,
        Logout,
        Signup,
        AuthenticationFailure,
        CreateGroup,
        AddMembers,
        RemoveMembers,
        AppointAdmin,
        DismissAdmin,
        ExitGroup,
        DeleteGroup,
        ChangeGroupName,
        ChangeGroupAvatar,
        ChangeGroupDescription,
        DomainEmailIdentityUserCreated,
        DomainUserActivated,
        DomainUserDeactivated,
        AddAuthoriser,
        AcceptAuthoriserInvitation,
        DenyAuthoriserInvitation,
        ResendAuthoriserInvitation,
        AcceptAsAuthoriserFromAdmin,
        ReviewRequestCreated,
        ReviewRequestAccepted,
        ReviewRequestDenied,
        ReviewRequestStarted,
        ReviewRequestEnded,
        DeleteAuthoriser
    }

    public enum LockChatAuthoriserForReviewStatus
    {
        INVALID = -1,
        /// <summary>
        /// REQUESTED is 0, so an unset value of this type reads as REQUESTED.
        /// </summary>
        REQUESTED = 0,
        ACCEPTED = 1,
        REJECTED = 2
    }
    public enum LockChatDevice
    {
        INVALID = -1,
        /// <summary>
        /// IOS is 0, so an unset device value reads as IOS rather than INVALID.
        /// </summary>
        IOS = 0,
        ANDROID = 1,
        WINDOWS = 2,
        MAC = 3
    }
    public enum LockChatExecuteObject
    {
        INVALID = 0,
        CHAT = 1,
        GROUP = 2,
        HANDSHAKE = 3,
        INVITATION = 4,
        MISCELLANEOUS = 5,
        REST = 6,
        CORPORATE = 7
    }

    public enum LockChatAuthMode
    {
        NORMAL = 0,
        YOTI = 1
    }

    public enum LockChatReviewerType
    {
        INVALID = -1,
        /// <summary>
        /// No member is 0, so default(LockChatReviewerType) matches no named member and
        /// Enum.IsDefined returns false for it.
        /// </summary>
        PRIMARY = 1,
        SECONDARY = 2
    }

    public enum LockChatReviewerStatus
    {
        INVALID = -1,
        INVITED = 0,
        ACCEPTED = 1,
        REJECTED = 2,
        AWAITING_ACCEPTANCE_FROM_ADMIN = 3
    }
    public enum LockChatIdentityType
    {
        INVALID = 0,
        JID = 1,
        EMAIL = 2,
        PHONE = 3
    }
    public enum LockChatSessionTimeout
    {
        NOT_DEFINED = 0,
        /// <summary>
        /// Implicit numbering gives THIS_SESSION 1, DAY 2, WEEK 3 and MONTH 4; the trailing comma
        /// after MONTH is legal C#.
        /// </summary>
        THIS_SESSION,
        DAY,
        WEEK,
        MONTH,
    }
}
