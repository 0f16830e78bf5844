/*
 * Declares an audio source contract: install check, acquisition, watchdog check and release.
 */
namespace MixSwitchBridge.Capture;

public interface IAudioProvider
{
    bool IsInstalled { get; }
    bool TryAcquireAudio();
    bool AudioWatchdog();
    void ReleaseAudio();
}
