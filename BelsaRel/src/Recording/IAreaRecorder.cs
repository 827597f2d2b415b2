namespace BelsaRel.Recording;

/// <summary>
/// One take of a recording into one file. Start begins capturing; Started comes once the first
/// picture is in, Failed when capture or encoding breaks off. A take ends in exactly one of
/// FinishAsync (the finished file's path) or DiscardAsync (the file removed).
/// </summary>
internal interface IAreaRecorder
{
    event Action Started;
    event Action<string> Failed;

    void Start();
    void Pause();
    void Resume();

    /// <summary>Stops capturing and completes the file; progress, where given, runs from 0 to 1.</summary>
    Task<string> FinishAsync(IProgress<double>? progress);

    /// <summary>Stops capturing and deletes whatever was written.</summary>
    Task DiscardAsync();
}
