/// <summary>
/// Outcome of an exact generation attempt: unknown, committed, or rolled back.
/// </summary>
internal enum GenerationExactAttemptOutcome
{
    Unknown = 0,
    CommittedExact,
    RolledBackExact
}
