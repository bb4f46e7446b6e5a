/// <summary>
/// ExactAttemptOutcome is paired with the attempt named by ExactAttemptId.
/// </summary>
internal sealed class GenerationRecoveryResult
{
    public bool Success;
    public string Code;
    public int RecoveredAttempts;
    public string ExactAttemptId;
    public GenerationExactAttemptOutcome ExactAttemptOutcome;
}
