/*
 * Models a countdown, a stopwatch with round splits and a single-task time monitor, each reading
 * time from an injected seconds-valued clock so that fake time can be supplied, plus JSON
 * preferences persisted to disk. None of the timer models runs a timer of its own: Remaining,
 * Elapsed and Seconds change only when the caller invokes Update or a state call that runs it, so
 * a UI must poll Update regularly. Preferences loading falls back to defaults on any error and
 * repairs invalid fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SyviZo {
public enum CountdownState { Ready, Running, Paused, Finished, Stopped }
public enum StopwatchState { Ready, Running, Paused, Stopped }

/// <summary>Countdown model with an injectable monotonic clock.</summary>
public sealed class Countdown {
  /// <summary>
  /// Returns seconds from an arbitrary origin; only differences between readings are used, which is
  /// why the default divides Stopwatch ticks by Stopwatch.Frequency.
  /// </summary>
  private readonly Func<double> clock;
  /// <summary>
  /// Clock reading at which Remaining reaches zero; set on every Start, so a resume counts down
  /// from the Remaining kept at the pause.
  /// </summary>
  private double deadline;
  public double Duration { get; private set; }
  public double Remaining { get; private set; }
  public CountdownState State { get; private set; }
  public Countdown() : this(() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency) {}
  public Countdown(Func<double> time) { clock = time; Reset(); }
  public void Configure(int seconds) {
    // The bound 359999 is 99*3600 + 59*60 + 59, the largest value Display can show with two-digit
    // hours. Zero is accepted here although Start rejects it.
    if (seconds < 0 || seconds > 359999) throw new ArgumentOutOfRangeException("seconds");
    Duration = Remaining = seconds; State = CountdownState.Ready;
  }
  /// <summary>Starts a new duration or resumes a paused deadline.</summary>
  public bool Start(int seconds) {
    if (State == CountdownState.Running) return false;
    // Ready, Finished and Stopped all take the seconds argument as a fresh duration; only Paused
    // ignores it and resumes with the kept Remaining.
    if (State != CountdownState.Paused) {
      if (seconds <= 0 || seconds > 359999) throw new ArgumentOutOfRangeException("seconds");
      Duration = Remaining = seconds;
    }
    // Example: paused with Remaining 42.5 and a clock reading of 1000 gives a deadline of 1042.5.
    deadline = clock() + Remaining; State = CountdownState.Running; return true;
  }
  /// <returns>True exactly once when the countdown reaches zero.</returns>
  public bool Update() {
    if (State != CountdownState.Running) return false;
    // Clamped at zero so an Update that arrives after the deadline never produces a negative
    // Remaining.
    Remaining = Math.Max(0, deadline - clock());
    if (Remaining > 0) return false;
    // Once the state is Finished, the first check returns false, so the true result is seen only
    // once.
    State = CountdownState.Finished; return true;
  }
  public bool Pause() {
    if (State != CountdownState.Running) return false;
    // A pause issued after the deadline has passed finishes instead and returns true, so the
    // caller still sees the finish; the state is then Finished, not Paused.
    if (Update()) return true;
    State = CountdownState.Paused; return false;
  }
  /// <summary>
  /// Accepts any state and restores Remaining to the full duration for display; the next Start
  /// requires a new seconds value.
  /// </summary>
  public void Stop() { Remaining = Duration; State = CountdownState.Stopped; }
  public void Reset() { Duration = Remaining = deadline = 0; State = CountdownState.Ready; }
  public string Display {
    // Rounds up so a partial second still shows: Remaining 59.2 becomes 60 and displays
    // "00:01:00", and "00:00:00" appears only at exactly zero.
    get { int r = (int)Math.Ceiling(Remaining); return String.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", r / 3600, r / 60 % 60, r % 60); }
  }
}

/// <summary>One immutable round split.</summary>
public sealed class RoundRecord {
  public int Number { get; private set; }
  public double Lap { get; private set; }
  public double Total { get; private set; }
  public RoundRecord(int number, double lap, double total) { Number = number; Lap = lap; Total = total; }
}

/// <summary>Stopwatch model with 0.01-second formatting.</summary>
public sealed class StopwatchModel {
  private readonly Func<double> clock;
  /// <summary>
  /// started is the clock reading at the last start or resume, accumulated is the elapsed total up
  /// to the last pause or stop, and lastRound is the Elapsed value at the previous split.
  /// </summary>
  private double started, accumulated, lastRound;
  private readonly List<RoundRecord> rounds = new List<RoundRecord>();
  public double Elapsed { get; private set; }
  public StopwatchState State { get; private set; }
  /// <summary>
  /// Wraps the live list, so the view reflects later rounds and the clearing done by a fresh Start.
  /// </summary>
  public ReadOnlyCollection<RoundRecord> Rounds { get { return rounds.AsReadOnly(); } }
  public StopwatchModel() : this(() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency) {}
  public StopwatchModel(Func<double> time) { clock = time; State = StopwatchState.Ready; }
  /// <summary>Reset then start, or continue from a pause.</summary>
  public void Start() {
    if (State == StopwatchState.Running) return;
    // From Ready or Stopped this clears all totals and rounds; from Paused it keeps accumulated so
    // timing continues.
    if (State != StopwatchState.Paused) { accumulated = Elapsed = lastRound = 0; rounds.Clear(); }
    started = clock(); State = StopwatchState.Running;
  }
  /// <summary>
  /// Negative clock differences count as zero, so Elapsed never drops below accumulated.
  /// </summary>
  public void Update() { if (State == StopwatchState.Running) Elapsed = accumulated + Math.Max(0, clock() - started); }
  public void Pause() {
    if (State != StopwatchState.Running) return;
    // Folding Elapsed into accumulated lets the next Start add only the time of the new run.
    Update(); accumulated = Elapsed; State = StopwatchState.Paused;
  }
  /// <summary>Finalises the elapsed time.</summary>
  public void Stop() {
    if (State == StopwatchState.Ready || State == StopwatchState.Stopped) return;
    Update(); accumulated = Elapsed; State = StopwatchState.Stopped;
  }
  /// <returns>The round split, or null while not running.</returns>
  public RoundRecord Round() {
    if (State != StopwatchState.Running) return null;
    // Lap is the time since the previous split or the start: splits at 10.0 and 25.5 give laps
    // 10.0 and 15.5 with totals 10.0 and 25.5. Numbering starts at 1.
    Update(); var r = new RoundRecord(rounds.Count + 1, Elapsed - lastRound, Elapsed);
    rounds.Add(r); lastRound = Elapsed; return r;
  }
  public static string Format(double seconds) {
    // Works in whole hundredths, truncated: 3725.678 becomes 372567, giving 67 hundredths, 5
    // seconds, 2 minutes and 1 hour, so "01:02:05.67". Hours are not wrapped.
    long h = (long)Math.Floor(seconds * 100), c = h % 100, s = h / 100 % 60, m = h / 6000 % 60;
    return String.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}.{3:00}", h / 360000, m, s, c);
  }
  public string Display { get { return Format(Elapsed); } }
}

/// <summary>One monitored task and its recorded duration.</summary>
public sealed class TaskEntry {
  public string Topic { get; private set; }
  public DateTime StartedAt { get; private set; }
  public DateTime? EndedAt { get; private set; }
  public long Seconds { get; private set; }
  internal TaskEntry(string topic, DateTime start) { Topic = topic; StartedAt = start; }
  /// <summary>
  /// Stored as whole seconds, truncating fractions and clamping negative differences to zero.
  /// </summary>
  internal void Update(double elapsed) { Seconds = (long)Math.Floor(Math.Max(0, elapsed)); }
  internal void Finish(DateTime end) { EndedAt = end; }
}

/// <summary>Single active-task monitor with injected clocks and export support.</summary>
public sealed class TaskMonitorModel {
  private readonly Func<double> clock;
  private readonly Func<DateTime> localTime;
  private readonly List<TaskEntry> entries = new List<TaskEntry>();
  private double started;
  /// <summary>
  /// Keeps the most recent entry after Stop clears Active, so Display still shows the finished
  /// task's time.
  /// </summary>
  private TaskEntry latest;
  public TaskEntry Active { get; private set; }
  public bool Running { get { return Active != null; } }
  public ReadOnlyCollection<TaskEntry> Entries { get { return entries.AsReadOnly(); } }
  public TaskMonitorModel() : this(() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, () => DateTime.Now) {}
  public TaskMonitorModel(Func<double> time, Func<DateTime> wallTime) { clock = time; localTime = wallTime; }
  public bool Start(string topic) {
    if (Running) return false;
    // Tabs and line breaks become spaces so a topic cannot break the columns or rows of ExportTsv;
    // a null topic counts as empty.
    topic = (topic ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
    if (topic.Length == 0) throw new ArgumentException("Enter a topic before starting.", "topic");
    // Wall time is recorded for the export columns, while the monotonic clock measures the
    // duration.
    var now = localTime(); started = clock(); Active = new TaskEntry(topic, now); latest = Active; entries.Add(Active); return true;
  }
  public void Update() { if (Running) Active.Update(clock() - started); }
  /// <summary>
  /// Takes a final duration reading before stamping the end time and releasing Active.
  /// </summary>
  public bool Stop() { if (!Running) return false; Update(); Active.Finish(localTime()); Active = null; return true; }
  /// <summary>
  /// Sums the stored Seconds of every entry, so an active entry counts only as of its last Update.
  /// </summary>
  public long TotalSeconds { get { long t = 0; foreach (var e in entries) t += e.Seconds; return t; } }
  /// <summary>
  /// Hours are not wrapped at 24: 90061 seconds formats as "25:01:01".
  /// </summary>
  public static string Format(long seconds) { return String.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60); }
  public string Display { get { return Format(latest == null ? 0 : latest.Seconds); } }
  public string ExportTsv() {
    // Refreshes the active entry first so that its row and the total include time up to now.
    Update(); var t = new StringBuilder("Topic\tStart time\tEnd time\tTime spent\r\n");
    foreach (var e in entries) {
      t.Append(e.Topic).Append('\t').Append(e.StartedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append('\t');
      // An entry that is still running has no end time and shows the word Running instead.
      t.Append(e.EndedAt.HasValue ? e.EndedAt.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "Running");
      t.Append('\t').Append(Format(e.Seconds)).Append("\r\n");
    }
    // The three empty cells place the total under the Time spent column.
    t.Append("TOTAL\t\t\t").Append(Format(TotalSeconds)).Append("\r\n"); return t.ToString();
  }
}

/// <summary>Loads and atomically saves the local preferences.</summary>
[DataContract] public sealed class Preferences {
  [DataMember(Name = "theme")] public string Theme;
  [DataMember(Name = "sound")] public string Sound;
  [DataMember(Name = "custom_sound")] public string CustomSound;
  public Preferences() { Theme = "night"; Sound = "Digital beep"; CustomSound = ""; }
  public static Preferences Load(string path) {
    try { using (var f = File.OpenRead(path)) { Preferences p = (Preferences)new DataContractJsonSerializer(typeof(Preferences)).ReadObject(f);
        // Fields absent from the JSON come back null and are repaired here; any Theme other than
        // day or night becomes night.
        if (p.Theme != "day" && p.Theme != "night") p.Theme = "night";
        if (String.IsNullOrEmpty(p.Sound)) p.Sound = "Digital beep";
        if (p.CustomSound == null) p.CustomSound = ""; return p; } }
    catch (Exception) { return new Preferences(); }
  }
  /// <summary>
  /// Errors are ignored, so a failed save leaves the existing file, if any, unchanged, and the
  /// finally step removes a leftover temporary file.
  /// </summary>
  public void Save(string path) {
    // The unique temporary name beside the target keeps each save's partial output separate from
    // the real file.
    string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      using (var f = File.Create(tmp)) new DataContractJsonSerializer(typeof(Preferences)).WriteObject(f, this);
      // The complete file is written before it takes the target's place; File.Replace needs an
      // existing target, hence the Move on a first save.
      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    } catch (Exception) {}
    finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) {} }
  }
}
}
