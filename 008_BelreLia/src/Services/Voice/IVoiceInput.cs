namespace BelreLia.Services.Voice;

/// <summary>
/// Speech-to-text for the assistant's hold-to-talk button. Optional: resolved with TryGetService;
/// without one the button stays hidden.
/// </summary>
public interface IVoiceInput
{
    bool IsSupported { get; }

    bool IsListening { get; }

    /// <summary>
    /// Starts listening in the given language (for example "zh-CN"); false when it cannot start.
    /// </summary>
    bool Start(string language);

    void Stop();

    /// <summary>
    /// The text recognized so far, or null when there is none.
    /// </summary>
    string? TakeRecognizedText();
}

/// <summary>
/// Optional extra of an <see cref="IVoiceInput"/>: why the last session failed.
/// </summary>
public interface IVoiceInputDiagnostics
{
    /// <summary>
    /// The recognizer's error code ("no-speech", "not-allowed", "network", ...), or null.
    /// </summary>
    string? LastError { get; }

    string? PlatformTag { get; }
}
