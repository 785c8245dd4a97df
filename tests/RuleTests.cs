/*
 * Tests the models and helpers without the form. Countdown, StopwatchModel and TaskMonitorModel
 * take a clock delegate that reads a local variable, so time moves only when a test assigns it.
 * The task monitor also takes a wall-clock delegate built from the same seconds, which fixes the
 * times it exports. Other tests check the alarm WAV headers, how preferences fall back on bad
 * files, and the icon fitted from a blank image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace SyviZo.Tests {
/// <summary>The rules the jobs rest on, with clocks the tests move.</summary>
public class RuleTests {
  [Fact]
  public void CountdownReportsTheEndOnceAndPauseAfterTheDeadlineFinishes() {
    double now = 0;
    var countdown = new Countdown(() => now);
    countdown.Start(5);
    now = 5;
    // At now = 5 a 5-second countdown reaches zero, so Update reports the end once and then
    // returns false.
    Assert.True(countdown.Update());
    Assert.False(countdown.Update());
    Assert.Equal(CountdownState.Finished, countdown.State);
    countdown.Start(5);
    // The restart at 5 sets the deadline at 10; at 11 Pause returns true and ends in Finished, not
    // Paused.
    now = 11;
    Assert.True(countdown.Pause());
    Assert.Equal(CountdownState.Finished, countdown.State);
  }

  [Fact]
  public void CountdownDisplayRoundsPartialSecondsUp() {
    double now = 0;
    var countdown = new Countdown(() => now);
    countdown.Start(10);
    // Half a second gone leaves 9.5 s, which the display rounds up to 10.
    now = 0.5; countdown.Update();
    Assert.Equal("00:00:10", countdown.Display);
  }

  [Fact]
  public void CountdownRefusesDurationsOutOfRange() {
    var countdown = new Countdown(() => 0);
    // Configure accepts 0 but Start does not. 359999 s is 99:59:59, and 360000 (100 hours) is
    // rejected.
    countdown.Configure(0);
    Assert.Throws<ArgumentOutOfRangeException>(() => countdown.Configure(-1));
    Assert.Throws<ArgumentOutOfRangeException>(() => countdown.Configure(360000));
    Assert.Throws<ArgumentOutOfRangeException>(() => countdown.Start(0));
    Assert.Throws<ArgumentOutOfRangeException>(() => countdown.Start(360000));
    Assert.True(countdown.Start(359999));
  }

  [Fact]
  public void AlarmWavesAreWellFormedAndDistinct() {
    string[] names = { "Digital beep", "Soft chime", "Classic bell" };
    var waves = new byte[3][];
    for (int i = 0; i < 3; i++) {
      byte[] wav = waves[i] = AlarmEngine.CreateWave(names[i]);
      // Each wave carries the 44-byte PCM header: RIFF size = length − 8, format 1, mono, 22050
      // Hz, byte rate 44100 (22050 × 2 bytes), 16 bits, data size = length − 44.
      Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
      Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
      Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
      Assert.Equal(1, BitConverter.ToInt16(wav, 20));
      Assert.Equal(1, BitConverter.ToInt16(wav, 22));
      Assert.Equal(22050, BitConverter.ToInt32(wav, 24));
      Assert.Equal(44100, BitConverter.ToInt32(wav, 28));
      Assert.Equal(16, BitConverter.ToInt16(wav, 34));
      Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
      Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
    }
    Assert.NotEqual(waves[0], waves[1]);
    Assert.NotEqual(waves[1], waves[2]);
    Assert.NotEqual(waves[0], waves[2]);
    // Playing "Silent" with a null second argument must not throw before the engine is disposed.
    using (var alarm = new AlarmEngine()) alarm.Play("Silent", null);
  }

  [Fact]
  public void StopwatchFormatsHundredthsAndRoundsOnlyWhileRunning() {
    double now = 0;
    var stopwatch = new StopwatchModel(() => now);
    // Round returns null before Start and while paused; it only records while running.
    Assert.Null(stopwatch.Round());
    stopwatch.Start(); now = 2.5;
    Assert.Equal(2.5, stopwatch.Round().Lap);
    stopwatch.Pause();
    Assert.Null(stopwatch.Round());
    // 3723.456 s is 1 h 2 min 3.456 s, and the hundredths are cut to 45, not rounded to 46.
    Assert.Equal("01:02:03.45", StopwatchModel.Format(3723.456));
  }

  [Fact]
  public void TaskMonitorExportsTimesAndTotal() {
    double now = 0; var wall = new DateTime(2026, 1, 2, 9, 0, 0);
    // Wall time is a fixed base plus now seconds, so exported clock times follow now.
    var monitor = new TaskMonitorModel(() => now, () => wall.AddSeconds(now));
    // The tab, CR and LF each become a space, so "Plan\tA\r\nB" exports as "Plan A  B".
    Assert.True(monitor.Start("Plan\tA\r\nB"));
    // A second Start while a task runs is refused.
    Assert.False(monitor.Start("Other"));
    now = 90; monitor.Stop();
    now = 100; monitor.Start("Review");
    now = 3700; monitor.Stop();
    // The total adds the two spans: 90 + 3600 = 3690 s, which prints as 01:01:30.
    Assert.Equal(3690, monitor.TotalSeconds);
    Assert.Equal("Topic\tStart time\tEnd time\tTime spent\r\n" +
      "Plan A  B\t09:00:00\t09:01:30\t00:01:30\r\n" +
      "Review\t09:01:40\t10:01:40\t01:00:00\r\n" +
      "TOTAL\t\t\t01:01:30\r\n", monitor.ExportTsv());
  }

  [Fact]
  public void PreferencesFallBackToDefaults() {
    string folder = Path.Combine(Path.GetTempPath(), "syvizo-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    string corrupt = Path.Combine(folder, "corrupt.json"), unknown = Path.Combine(folder, "unknown.json");
    File.WriteAllText(corrupt, "{not json");
    File.WriteAllText(unknown, "{\"theme\":\"dusk\",\"sound\":\"Soft chime\"}");
    // A corrupt file and a missing file both give the defaults: night theme and Digital beep.
    foreach (string path in new[] { corrupt, Path.Combine(folder, "missing.json") }) {
      Preferences defaults = Preferences.Load(path);
      Assert.Equal("night", defaults.Theme);
      Assert.Equal("Digital beep", defaults.Sound);
    }
    // The unknown theme "dusk" falls back to night, while the valid sound is kept, so each field
    // falls back on its own.
    Preferences fallback = Preferences.Load(unknown);
    Assert.Equal("night", fallback.Theme);
    Assert.Equal("Soft chime", fallback.Sound);
  }

  [Fact]
  public void FitIconOfABlankImageIsAnEmptyRow() {
    using (var blank = new Bitmap(10, 10))
    using (Bitmap icon = Artwork.FitIcon(blank)) {
      // A 10×10 source still yields a 48×24 icon, and the all-transparent source leaves its centre
      // at alpha 0.
      Assert.Equal(new Size(48, 24), icon.Size);
      Assert.Equal(0, icon.GetPixel(24, 12).A);
    }
  }
}
}
