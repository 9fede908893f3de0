using Android.Media;
using Microsoft.Maui.Devices;

namespace DorlaZo.Mobile.Services;

/// <summary>
/// Fill confirmation: a short tone from ToneGenerator on the NOTIFICATION
/// stream, followed by a haptic. Everything is best-effort and never throws
/// to the caller.
/// </summary>
public static class SoundService
{
    public static void PlayOrderFilled()
    {
        // When the preference is off, neither the tone nor the vibration happens.
        if (!TradingPrefs.SoundOnFill) return;

        try { PlayPlatformCue(); }
        catch { }

        // Kept in its own try, so a failed tone still vibrates.
        try { HapticFeedback.Default.Perform(HapticFeedbackType.LongPress); }
        catch { }
    }

    /// <summary>
    /// The platform's short beep (ToneGenerator TONE_PROP_BEEP). ToneGenerator
    /// must be released after playback or it leaks a native handle per call.
    /// </summary>
    private static void PlayPlatformCue()
    {
        // Volume 90 on ToneGenerator's 0–100 scale, and the beep lasts 150 ms.
        var tone = new ToneGenerator(Android.Media.Stream.Notification, 90);
        tone.StartTone(Tone.PropBeep, 150);
        // Released once the beep has had time to finish, so playback is not cut short.
        Task.Delay(300).ContinueWith(_ => { tone.Release(); tone.Dispose(); });
    }
}
