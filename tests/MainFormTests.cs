/*
 * Drives MainForm end to end, one job per test. Each test opens a shown form with the test's base
 * directory and a fresh settings path. It calls the form's public methods for the countdown,
 * stopwatch, task monitor, theme or floating row. It then checks the models and colors the form
 * exposes. The assembly attribute turns off xUnit's parallel runs, so tests in different classes
 * do not open forms at the same time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyviZo.Tests {
/// <summary>One test a job, driving the program through MainForm as it joins itself.</summary>
public class MainFormTests {
  /// <summary>
  /// Each call gives a path inside a new GUID-named folder under the temp directory, so no test
  /// reads settings saved by another. The folder itself is not created here.
  /// </summary>
  static string NewSettingsFile() { return Path.Combine(Path.GetTempPath(), "syvizo-" + Guid.NewGuid().ToString("N"), "settings.json"); }
  /// <summary>
  /// The form is shown so that tests can check its Visible state and window caption.
  /// </summary>
  static MainForm Open(string settings) { var form = new MainForm(AppDomain.CurrentDomain.BaseDirectory, settings); form.Show(); return form; }

  [Fact]
  public void StartsOnTheTimerTabAndSavesSettingsOnClose() {
    string settings = NewSettingsFile();
    var form = Open(settings);
    // Only the caption's start is checked: the zero countdown display followed by the Timer tab
    // name.
    Assert.StartsWith("00:00:00 · Timer · ", form.Text);
    form.Close();
    // The test never created the GUID folder, so the file existing proves that closing wrote both
    // the folder and the file.
    Assert.True(File.Exists(settings));
  }

  [Fact]
  public void CountdownStartsPausesResumesStopsAndResets() {
    using (var form = Open(NewSettingsFile())) {
      // 0 hours, 1 minute and 5 seconds gives the display "00:01:05".
      form.SetDuration(0, 1, 5);
      Assert.Equal("00:01:05", form.Model.Display);
      form.StartCountdown();
      Assert.Equal(CountdownState.Running, form.Model.State);
      form.PauseCountdown();
      Assert.Equal(CountdownState.Paused, form.Model.State);
      // While paused, Update must leave Remaining exactly equal to the held value.
      double held = form.Model.Remaining;
      form.Model.Update();
      Assert.Equal(held, form.Model.Remaining);
      // Calling PauseCountdown again toggles the countdown back to Running.
      form.PauseCountdown();
      Assert.Equal(CountdownState.Running, form.Model.State);
      form.StopCountdown();
      Assert.Equal(CountdownState.Stopped, form.Model.State);
      // Stopping returns the display to the configured duration, not to zero.
      Assert.Equal("00:01:05", form.Model.Display);
      form.ResetCountdown();
      Assert.Equal("00:00:00", form.Model.Display);
      // After Reset the duration is zero, and a zero duration cannot start, which matches
      // Countdown.Start rejecting 0.
      form.StartCountdown();
      Assert.NotEqual(CountdownState.Running, form.Model.State);
    }
  }

  [Fact]
  public void StopwatchRecordsRoundsPausesStopsAndStartsANewSession() {
    using (var form = Open(NewSettingsFile())) {
      form.SelectStopwatch(true);
      form.StartStopwatch(); form.RecordRound(); form.RecordRound();
      var rounds = form.StopwatchClock.Rounds;
      // Rounds are numbered from 1 in the order they were recorded.
      Assert.Equal(new[] { 1, 2 }, rounds.Select(r => r.Number));
      // A lap is the difference between two consecutive round totals.
      Assert.Equal(rounds[1].Total - rounds[0].Total, rounds[1].Lap);
      form.PauseStopwatch();
      Assert.Equal(StopwatchState.Paused, form.StopwatchClock.State);
      double held = form.StopwatchClock.Elapsed;
      form.StopwatchClock.Update();
      Assert.Equal(held, form.StopwatchClock.Elapsed);
      form.PauseStopwatch();
      Assert.Equal(StopwatchState.Running, form.StopwatchClock.State);
      form.StopStopwatch();
      Assert.Equal(StopwatchState.Stopped, form.StopwatchClock.State);
      // Stopping keeps the recorded rounds.
      Assert.Equal(2, form.StopwatchClock.Rounds.Count);
      form.StartStopwatch();
      // Starting after a stop begins a new session with no rounds.
      Assert.Empty(form.StopwatchClock.Rounds);
    }
  }

  [Fact]
  public void TaskMonitorListsEachTopicAndRefusesABlankOne() {
    using (var form = Open(NewSettingsFile())) {
      form.SelectTaskMonitor();
      // A topic of only spaces is refused, so no entry is added.
      form.SetTaskTopic("   "); form.StartTask();
      Assert.Empty(form.TaskClock.Entries);
      form.SetTaskTopic("Alpha"); form.StartTask(); form.StopTask();
      form.SetTaskTopic("Beta"); form.StartTask();
      // Rows end in CRLF, and empty entries are dropped so the trailing newline adds no row.
      string[] rows = form.TaskListText().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
      // The four rows are the header, Alpha, the still-open Beta, and TOTAL.
      Assert.Equal(4, rows.Length);
      Assert.Equal("Topic\tStart time\tEnd time\tTime spent", rows[0]);
      Assert.StartsWith("Alpha\t", rows[1]);
      // An open entry shows "Running" in its End time column.
      Assert.Equal("Running", rows[2].Split('\t')[2]);
      Assert.StartsWith("TOTAL\t", rows[3]);
      form.StopTask();
      // Stopping closes Beta, which leaves two entries and no running task.
      Assert.Equal(2, form.TaskClock.Entries.Count);
      Assert.False(form.TaskClock.Running);
    }
  }

  [Fact]
  public void DayThemeIsKeptForTheNextStart() {
    string settings = NewSettingsFile();
    var form = Open(settings);
    // A new settings file starts on the night palette.
    Assert.Equal(Palette.Get(true).Background, form.Colors.Background);
    form.SetNight(false);
    Assert.Equal(Palette.Get(false).Background, form.Colors.Background);
    form.Close();
    // Reopening with the same settings file must keep the day palette.
    using (var next = Open(settings)) {
      Assert.Equal(Palette.Get(false).Background, next.Colors.Background);
      var tabs = next.Controls.OfType<ThemedTabControl>().Single();
      tabs.Colors = null;
      // The middle row of the second tab's header is sampled with a 2-pixel inset on each side.
      Rectangle header = tabs.GetTabRect(1);
      using (var image = new Bitmap(tabs.Width, tabs.Height)) {
        tabs.DrawToBitmap(image, new Rectangle(Point.Empty, tabs.Size));
        // Without a palette the tabs draw themselves, so the caption's strokes cross the header's middle row.
        Assert.True(Enumerable.Range(header.Left + 2, header.Width - 4).Select(x => image.GetPixel(x, header.Top + header.Height / 2).ToArgb()).Distinct().Count() > 1);
      }
    }
  }

  [Fact]
  public void FloatingRowReplacesTheWindowAndRestoresIt() {
    using (var form = Open(NewSettingsFile())) {
      form.SelectStopwatch(true);
      form.ShowFloating();
      // The floating row takes the window's place, so the main form is hidden.
      Assert.False(form.Visible);
      Assert.True(form.IsFloating);
      // While floating, the caption shows the stopwatch display with hundredths.
      Assert.StartsWith("00:00:00.00 · Stopwatch · ", form.Text);
      // Single fails unless exactly one FloatingForm is visible.
      var row = Application.OpenForms.OfType<FloatingForm>().Single(f => f.Visible);
      // The row's only PictureBox carries its tooltip through the main form's Hints.
      Assert.Equal("Open timetools.example", form.Hints.GetToolTip(row.Controls.OfType<PictureBox>().Single()));
      form.RestoreMain();
      Assert.True(form.Visible);
      Assert.False(form.IsFloating);
    }
  }
}
}
