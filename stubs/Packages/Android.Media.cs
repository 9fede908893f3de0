// Stand-in for Android's ToneGenerator (Android.Media): this machine has no speaker, so a tone plays nothing.
namespace Android.Media
{
    public enum Stream { Notification = 5 }

    public enum Tone { PropBeep = 27 }

    public sealed class ToneGenerator : IDisposable
    {
        public ToneGenerator(Stream streamType, int volume) { }

        public bool StartTone(Tone toneType, int durationMs) => true;

        public void Release() { }

        public void Dispose() { }
    }
}
