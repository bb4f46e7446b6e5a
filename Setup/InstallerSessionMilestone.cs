/// <summary>Milestone codes that InstallerSessionJournal writes by name.</summary>
internal enum InstallerSessionMilestone
{
    STARTUP,
    INSTALL_CLICK_ACCEPTED,
    PREFLIGHT_BEGIN,
    PREFLIGHT_COMPLETE,
    WORKER_BEGIN,
    PUBLISH_BEGIN,
    PUBLISH_COMPLETE,
    SYSTEM_INTEGRATION_BEGIN,
    SYSTEM_INTEGRATION_COMPLETE,
    JOURNAL_LIMIT_REACHED
}
