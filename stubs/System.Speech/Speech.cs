// STAND-IN for System.Speech (Windows speech synthesis), which Mono does not have. It lists one
// Chinese voice and "speaks" by writing the text to standard output (or to the file named by
// SPEECH_STUB_LOG), then raises SpeakCompleted after a time that grows with the text's length.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;

namespace System.Speech.Synthesis
{
    /// <summary>
    /// SpeakAsync, SpeakAsyncCancelAll, Dispose and the timer callback share one lock over the
    /// current prompt and timer; Finish clears both and raises SpeakCompleted inside it.
    /// </summary>
    public class Prompt { internal Prompt(string text) { Text = text; } internal string Text { get; } }

    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture) { Name = name; Culture = culture; }
        public string Name { get; }
        public CultureInfo Culture { get; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; }
        public VoiceInfo VoiceInfo { get; }
        public bool Enabled { get; set; } = true;
    }

    public class SpeakCompletedEventArgs : EventArgs
    {
        internal SpeakCompletedEventArgs(Prompt prompt, Exception error, bool cancelled) { Prompt = prompt; Error = error; Cancelled = cancelled; }
        public Prompt Prompt { get; }
        public Exception Error { get; }
        public bool Cancelled { get; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        static readonly VoiceInfo Chinese = new VoiceInfo("Stand-in Chinese", new CultureInfo("zh-CN"));
        readonly object gate = new object();
        Prompt speaking;
        Timer timer;

        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() { return new ReadOnlyCollection<InstalledVoice>(new[] { new InstalledVoice(Chinese) }); }

        public void SelectVoice(string name) { if (name != Chinese.Name) throw new ArgumentException("No such voice: " + name); }

        public void SetOutputToDefaultAudioDevice() { }

        public Prompt SpeakAsync(string textToSpeak)
        {
            var prompt = new Prompt(textToSpeak);
            string log = Environment.GetEnvironmentVariable("SPEECH_STUB_LOG");
            if (string.IsNullOrEmpty(log)) Console.WriteLine("[speech] " + textToSpeak); else File.AppendAllText(log, textToSpeak + "\n");
            lock (gate)
            {
                // Unlike System.Speech, which queues asynchronous prompts in turn, this ends any
                // prompt still speaking and reports it cancelled.
                Finish(true);
                speaking = prompt;
                timer = new Timer(_ => { lock (gate) if (speaking == prompt) Finish(false); }, null, 200 + 60 * textToSpeak.Length, Timeout.Infinite);
            }
            return prompt;
        }

        public void SpeakAsyncCancelAll() { lock (gate) Finish(true); }

        void Finish(bool cancelled)
        {
            var prompt = speaking;
            speaking = null;
            if (timer != null) timer.Dispose();
            timer = null;
            if (prompt != null) SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(prompt, null, cancelled));
        }

        public void Dispose() { lock (gate) { speaking = null; if (timer != null) timer.Dispose(); timer = null; } }
    }
}
