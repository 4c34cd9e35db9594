/*
 * Synthesises short notification tones in memory and plays them, throttling each cue on its own.
 * Play checks the settings switch. Then, under Gate, it refuses a cue heard within its Gap,
 * records the time, appends the cue to Heard and, unless Silent, plays the cue's WAV bytes from a
 * read-only stream. Wav builds each cue once: Render turns the NotesFor list into 16-bit samples,
 * ToWav wraps them as a WAV file image, and the bytes are cached in Made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Media;

namespace Teltalor {
    // Small sounds the tray makes, all made in the program.
    static class Sounds {
        public enum Cue { Done, Problem, Pop, Updated }

        /// <summary>
        /// Guards Made, LastPlayed and the two playback fields. Play calls Wav while already
        /// holding it, which works because .NET monitor locks are re-entrant on the same thread.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Hold the most recent player and its stream so they stay reachable after Play returns,
        /// since SoundPlayer.Play does not wait for the sound to end; each successful Play replaces
        /// both.
        /// </summary>
        static SoundPlayer _player;
        static MemoryStream _playing;
        static readonly Dictionary<Cue, byte[]> Made = new Dictionary<Cue, byte[]>();
        static readonly Dictionary<Cue, DateTime> LastPlayed = new Dictionary<Cue, DateTime>();

        // The cues most recently played, so the test can see it happened.
        public static readonly List<Cue> Heard = new List<Cue>();
        // The test makes the sounds without them being played out loud.
        public static bool Silent = false;

        /// <summary>
        /// Samples per second, used by Render for timing and by ToWav in the header, so the two
        /// stay in step.
        /// </summary>
        public const int Rate = 22050;

        /// <summary>
        /// At and Length are seconds, Freq is hertz, Glide is the hertz added by the end of the
        /// note, and Level is only relative loudness, since Render rescales the mix.
        /// </summary>
        public struct Note {
            public double At, Freq, Length, Level, Glide;
            public Note(double at, double freq, double length, double level, double glide) {
                At = at; Freq = freq; Length = length; Level = level; Glide = glide;
            }
        }

        // A sound must not be played twice in quick succession.
        public static TimeSpan Gap(Cue c) {
            // Example: a Done cue asked for 90 seconds after the last one is inside its 2 minute
            // gap, so Play returns false and nothing is recorded.
            switch (c) {
                case Cue.Done: return TimeSpan.FromMinutes(2);
                case Cue.Problem: return TimeSpan.FromMinutes(10);
                case Cue.Pop: return TimeSpan.FromSeconds(1);
                default: return TimeSpan.FromSeconds(30);
            }
        }

        // Any sound can be silenced; a failure to play is never an error.
        public static bool Play(Cue c) {
            try {
                if (!Settings.SoundsEnabled) return false;
                lock (Gate) {
                    DateTime last;
                    if (LastPlayed.TryGetValue(c, out last) && DateTime.UtcNow - last < Gap(c)) return false;
                    // The time is stored before any playing, so a Silent run or a play that throws
                    // still starts the gap.
                    LastPlayed[c] = DateTime.UtcNow;
                    Heard.Add(c);
                    if (Silent) return true;
                    byte[] wav = Wav(c);
                    // A non-writable stream over the cached array, so playback cannot alter the
                    // bytes Wav hands out again.
                    MemoryStream mem = new MemoryStream(wav, false);
                    SoundPlayer player = new SoundPlayer(mem);
                    player.Play();
                    _player = player;
                    _playing = mem;
                }
                return true;
            } catch (Exception) { return false; }
        }

        public static void ForgetGaps() {
            lock (Gate) LastPlayed.Clear();
        }

        public static byte[] Wav(Cue c) {
            byte[] wav;
            lock (Gate) {
                // After the first call for a cue, every call returns the same array instance.
                if (Made.TryGetValue(c, out wav)) return wav;
                wav = ToWav(Render(NotesFor(c)));
                Made[c] = wav;
                return wav;
            }
        }

        static Note[] NotesFor(Cue c) {
            switch (c) {
                case Cue.Done:
                    return new Note[] { new Note(0.00, 783.99, 0.55, 0.55, 0), new Note(0.11, 1046.50, 0.70, 0.6, 0) };
                case Cue.Problem:
                    return new Note[] { new Note(0.00, 440.00, 0.32, 0.60, 0), new Note(0.17, 349.23, 0.45, 0.65, 0) };
                case Cue.Pop:
                    return new Note[] { new Note(0.00, 1400, 0.07, 0.55, -900) };
                default:
                    return new Note[] { new Note(0.00, 523.25, 0.50, 0.45, 0), new Note(0.08, 659.25, 0.50, 0.45, 0),
                        new Note(0.16, 783.99, 0.55, 0.45, 0), new Note(0.24, 1046.50, 0.80, 0.55, 0) };
            }
        }

        // Every note holds its shape, then fades away rather than cutting off.
        public static short[] Render(Note[] notes) {
            double total = 0;
            foreach (Note note in notes) total = Math.Max(total, note.At + note.Length);
            // Length is the latest note end plus Rate/50, a 20 ms silent tail; for Done the second
            // note ends at 0.81 s, giving 17861 + 441 = 18302 samples, and an empty note list
            // gives 441 zero samples.
            int samples = (int)Math.Ceiling(total * Rate) + Rate / 50;
            double[] buf = new double[samples];
            foreach (Note note in notes) {
                int from = (int)(note.At * Rate);
                int count = (int)(note.Length * Rate);
                double phase = 0;
                for (int i = 0; i < count && from + i < samples; i++) {
                    double t = i / (double)Rate;
                    // Frequency moves linearly from Freq to Freq + Glide, so the Pop note slides
                    // from 1400 Hz down to 500 Hz over 70 ms.
                    double freq = note.Freq + note.Glide * (t / note.Length);
                    phase += 2 * Math.PI * freq / Rate;    // the pitch can glide without clicking
                    // Envelope: a 5 ms rise, an exponential fall to about e^-5.5 of full by the
                    // note's end, and a last 20 ms ramp to zero, clamped at 0 by Math.Max below.
                    double attack = Math.Min(1, t / 0.005);
                    double decay = Math.Exp(-5.5 * t / note.Length);
                    double release = Math.Min(1, (note.Length - t) / 0.020);
                    double wave = Math.Sin(phase) + 0.18 * Math.Sin(2 * phase) + 0.05 * Math.Sin(3 * phase);
                    // Notes add into one buffer, so overlapping notes mix.
                    buf[from + i] += wave * note.Level * attack * decay * Math.Max(0, release);
                }
            }
            double peak = 0;
            foreach (double v in buf) peak = Math.Max(peak, Math.Abs(v));
            // Rescales so the loudest sample sits at 0.32 of full scale, about 10485 of 32767; an
            // all-zero buffer keeps scale 0 instead of dividing by zero.
            double scale = peak > 0 ? 0.32 / peak : 0;
            short[] pcm = new short[samples];
            for (int i = 0; i < samples; i++) pcm[i] = (short)Math.Round(buf[i] * scale * 32767.0);
            return pcm;
        }

        public static byte[] ToWav(short[] pcm) {
            using (MemoryStream mem = new MemoryStream()) {
                using (BinaryWriter w = new BinaryWriter(mem)) {
                    int data = pcm.Length * 2;
                    w.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // RIFF size is the 36 remaining header bytes plus the sample data, for example
                    // 36 + 36604 for the 18302-sample Done cue.
                    w.Write(36 + data);
                    w.Write(Encoding.ASCII.GetBytes("WAVE"));
                    w.Write(Encoding.ASCII.GetBytes("fmt "));
                    w.Write(16);
                    // Format tag 1 (integer PCM) and one channel; byte rate Rate*2 and block align
                    // 2 follow from mono 16-bit samples, and BinaryWriter writes little-endian as
                    // WAV requires.
                    w.Write((short)1);
                    w.Write((short)1);
                    w.Write(Rate);
                    w.Write(Rate * 2);
                    w.Write((short)2);
                    w.Write((short)16);
                    w.Write(Encoding.ASCII.GetBytes("data"));
                    w.Write(data);
                    foreach (short s in pcm) w.Write(s);
                    w.Flush();
                    return mem.ToArray();
                }
            }
        }
    }
}
