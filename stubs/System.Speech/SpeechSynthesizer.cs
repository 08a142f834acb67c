// Stand-in for Windows' System.Speech, which Mono does not have: only the members PopupForm
// calls. It speaks nothing and prints the text it is asked to speak.
namespace System.Speech.Synthesis
{
    public class SpeechSynthesizer : IDisposable
    {
        public void SpeakAsync(string textToSpeak)
        {
            Console.WriteLine("[speech] " + textToSpeak);
        }

        public void SpeakAsyncCancelAll() { }

        public void Dispose() { }
    }
}
