/*
 * Maps each Windows privilege constant identifier to the privilege name string the system expects.
 * Such a string is what LookupPrivilegeValue takes to find the LUID that AdjustTokenPrivileges
 * then enables or disables in a token. The class holds values only: each string is set when the
 * type initializes, and nothing here reads or changes it afterwards.
 */
namespace JetBrains.Interop.WinApi
{
  public static class SeName
  {
    /// <summary>
    /// The fields are static readonly rather than const, so code in other assemblies reads each
    /// string at run time instead of having a copy compiled into its own output.
    /// </summary>
    public static readonly string SE_CREATE_TOKEN_NAME = "SeCreateTokenPrivilege";
    public static readonly string SE_ASSIGNPRIMARYTOKEN_NAME = "SeAssignPrimaryTokenPrivilege";
    public static readonly string SE_LOCK_MEMORY_NAME = "SeLockMemoryPrivilege";
    public static readonly string SE_INCREASE_QUOTA_NAME = "SeIncreaseQuotaPrivilege";
    public static readonly string SE_UNSOLICITED_INPUT_NAME = "SeUnsolicitedInputPrivilege";
    public static readonly string SE_MACHINE_ACCOUNT_NAME = "SeMachineAccountPrivilege";
    /// <summary>
    /// Each string ends in "Privilege". The identifier drops that suffix and sometimes shortens the
    /// rest, as SE_TCB_NAME does here.
    /// </summary>
    public static readonly string SE_TCB_NAME = "SeTcbPrivilege";
    public static readonly string SE_SECURITY_NAME = "SeSecurityPrivilege";
    public static readonly string SE_TAKE_OWNERSHIP_NAME = "SeTakeOwnershipPrivilege";
    public static readonly string SE_LOAD_DRIVER_NAME = "SeLoadDriverPrivilege";
    public static readonly string SE_SYSTEM_PROFILE_NAME = "SeSystemProfilePrivilege";
    public static readonly string SE_SYSTEMTIME_NAME = "SeSystemtimePrivilege";
    public static readonly string SE_PROF_SINGLE_PROCESS_NAME = "SeProfileSingleProcessPrivilege";
    public static readonly string SE_INC_BASE_PRIORITY_NAME = "SeIncreaseBasePriorityPrivilege";
    public static readonly string SE_CREATE_PAGEFILE_NAME = "SeCreatePagefilePrivilege";
    public static readonly string SE_CREATE_PERMANENT_NAME = "SeCreatePermanentPrivilege";
    public static readonly string SE_BACKUP_NAME = "SeBackupPrivilege";
    public static readonly string SE_RESTORE_NAME = "SeRestorePrivilege";
    public static readonly string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
    /// <summary>
    /// A token may list a privilege without having it enabled, so holding this name alone grants
    /// nothing until the matching LUID is enabled in the token.
    /// </summary>
    public static readonly string SE_DEBUG_NAME = "SeDebugPrivilege";
    public static readonly string SE_AUDIT_NAME = "SeAuditPrivilege";
    public static readonly string SE_SYSTEM_ENVIRONMENT_NAME = "SeSystemEnvironmentPrivilege";
    public static readonly string SE_CHANGE_NOTIFY_NAME = "SeChangeNotifyPrivilege";
    public static readonly string SE_REMOTE_SHUTDOWN_NAME = "SeRemoteShutdownPrivilege";
    public static readonly string SE_UNDOCK_NAME = "SeUndockPrivilege";
    public static readonly string SE_SYNC_AGENT_NAME = "SeSyncAgentPrivilege";
    public static readonly string SE_ENABLE_DELEGATION_NAME = "SeEnableDelegationPrivilege";
    public static readonly string SE_MANAGE_VOLUME_NAME = "SeManageVolumePrivilege";
    public static readonly string SE_IMPERSONATE_NAME = "SeImpersonatePrivilege";
    public static readonly string SE_CREATE_GLOBAL_NAME = "SeCreateGlobalPrivilege";
    public static readonly string SE_TRUSTED_CREDMAN_ACCESS_NAME = "SeTrustedCredManAccessPrivilege";
    public static readonly string SE_RELABEL_NAME = "SeRelabelPrivilege";
    public static readonly string SE_INC_WORKING_SET_NAME = "SeIncreaseWorkingSetPrivilege";
    public static readonly string SE_TIME_ZONE_NAME = "SeTimeZonePrivilege";
    /// <summary>
    /// Privileges not listed in this class can still be used by passing their name as a plain
    /// string to the same lookup function.
    /// </summary>
    public static readonly string SE_CREATE_SYMBOLIC_LINK_NAME = "SeCreateSymbolicLinkPrivilege";
  }
}
