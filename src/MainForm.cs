/*
 * Builds and runs the main window of a desktop time tool with four tabs: a countdown timer with an
 * alarm, a stopwatch with rounds, a task monitor that logs timed topics, and an about page. The
 * form owns three models, Countdown, StopwatchModel and TaskMonitorModel, plus a 30 ms timer that
 * advances the countdown and stopwatch and then calls UpdateView. UpdateView copies each model's
 * display into labels, list views, the window title and the floating row. Button handlers change a
 * model first and then call UpdateView or a Sync method that mirrors the model's collection into a
 * list view. Minimizing hides this window and shows a FloatingForm for the last selected clock,
 * and RestoreMain brings the window back with its saved bounds. Theme and alarm choices live in a
 * Preferences object that is loaded in the constructor and saved when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Media;
using System.Windows.Forms;
using System.IO;

namespace SyviZo {
public sealed class MainForm : Form {
    public const string Version="0.9";
    /// <summary>
    /// Height of each clock card, shared by the timer, stopwatch and task tabs through
    /// ConfigureClockCard.
    /// </summary>
    const int ClockPanelHeight=122;
    /// <summary>
    /// Vertical distance in pixels from the top of the full window to where the floating row is
    /// first placed.
    /// </summary>
    const int FloatingRowOffset=40;
    readonly AlarmEngine alarm=new AlarmEngine();
    readonly System.Windows.Forms.Timer tick=new System.Windows.Forms.Timer();
    readonly System.Windows.Forms.Timer previewTimer=new System.Windows.Forms.Timer();
    /// <summary>
    /// The header holds the logo, heading and theme switch. The card, fields and controls panels
    /// make up the timer tab.
    /// </summary>
    readonly Panel header=new Panel(), card=new Panel(), fields=new Panel(), controls=new Panel();
    readonly ThemedTabControl tabs=new ThemedTabControl();
    readonly TabPage timerPage=new TabPage("Timer"), stopwatchPage=new TabPage("Stopwatch"), taskPage=new TabPage("Task monitor"), aboutPage=new TabPage("About");
    readonly string preferenceFile;
    Preferences preferences;
    readonly Artwork artwork;
    FloatingForm floating;
    /// <summary>
    /// updating stops InputChanged from reacting to values set in code. closing makes the
    /// window-switching methods do nothing once shutdown starts. positioned records that the
    /// floating row has been placed once. changingWindow blocks re-entry while the window is being
    /// hidden or restored. minimizeQueued lets only one deferred ShowFloating be posted at a time.
    /// </summary>
    bool updating, closing, positioned, changingWindow, minimizeQueued;
    /// <summary>
    /// Bounds and state of the full window, captured in ShowFloating and reapplied in RestoreMain.
    /// </summary>
    Rectangle fullBounds; FormWindowState fullState;
    readonly Panel stopwatchCard=new Panel(), stopwatchControls=new Panel();
    readonly Label stopwatchDigits=new Label(), stopwatchStatus=new Label();
    readonly ThemedListView roundsView=new ThemedListView();
    readonly ThemedListView taskList=new ThemedListView();
    readonly Panel taskCard=new Panel(), taskControls=new Panel();
    readonly Label taskDigits=new Label(), taskStatus=new Label(), taskTotal=new Label(), taskHint=new Label();
    readonly TextBox taskTopic=new TextBox();
    readonly SymbolButton taskStart=new SymbolButton("play"), taskStop=new SymbolButton("stop");
    readonly Button copyTasks=new Button();
    readonly ThemedRichTextBox aboutDetails=new ThemedRichTextBox();
    readonly PictureBox logo=new PictureBox();
    readonly Label heading=new Label();
    readonly Label digits=new Label(), status=new Label();
    readonly ThemeSwitch themeSwitch=new ThemeSwitch();
    /// <summary>
    /// Index 0 holds hours, 1 minutes and 2 seconds. EnteredSeconds and SetDuration both depend on
    /// this order.
    /// </summary>
    readonly TwoDigitUpDown[] numbers={new TwoDigitUpDown(), new TwoDigitUpDown(), new TwoDigitUpDown()};
    readonly ThemedComboBox sounds=new ThemedComboBox();
    readonly Button preview=new Button();
    /// <summary>
    /// Collects the SymbolButtons created in the constructor and the tab builders.
    /// </summary>
    readonly List<SymbolButton> symbols=new List<SymbolButton>();
    public readonly ToolTip Hints=new ToolTip();

    public Palette Colors {get;private set;}
    public Countdown Model {get;private set;}
    public StopwatchModel StopwatchClock {get;private set;}
    public TaskMonitorModel TaskClock {get;private set;}
    /// <summary>
    /// These three flags read live control state, so they stay correct after the user switches tabs
    /// or restores the window.
    /// </summary>
    public bool TaskMonitorSelected {get {return tabs.SelectedTab==taskPage;}}
    public bool StopwatchSelected {get {return tabs.SelectedTab==stopwatchPage;}}
    public bool IsFloating {get {return floating.Visible;}}

    /// <summary>
    /// Uses the application's base directory for artwork and passes a null settings path, so the
    /// constructor falls back to the per-user application-data settings file.
    /// </summary>
    public MainForm():this(AppDomain.CurrentDomain.BaseDirectory,null){}

    public MainForm(string baseDirectory,string settings) {
        Model=new Countdown();
        StopwatchClock=new StopwatchModel(); TaskClock=new TaskMonitorModel();
        // An explicit settings path, if given, replaces the default file location.
        preferenceFile=settings??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"DigitalTimer","settings.json");
        preferences=Preferences.Load(preferenceFile);
        artwork=new Artwork(baseDirectory);
        foreach (string period in new string[]{"day","night"}) {
            // Preloads one floating-row icon per theme. UpdateView later looks up this dictionary
            // using preferences.Theme as the key.
            floatingImages[period]=Artwork.FitIcon(artwork.Load("a5_icon_"+period+".png"));
        }
        // Tries the icon file next to the executable first, then the icon associated with the
        // executable. If either step throws, the generic system application icon is used.
        try{string ico=Path.Combine(baseDirectory,"A5_app_icon.ico");Icon=File.Exists(ico)?new Icon(ico):Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{Icon=SystemIcons.Application;}
        // The minimum size is derived from the same 540 by 590 client area, so the window can
        // never shrink below the designed layout.
        Text="SYMELOR Time Tools v"+Version;ClientSize=new Size(540,590);AutoScaleDimensions=new SizeF(96F,96F);AutoScaleMode=AutoScaleMode.Dpi;MinimumSize=SizeFromClientSize(new Size(540,590));Font=SystemFonts.MessageBoxFont;StartPosition=FormStartPosition.CenterScreen;
        Hints.IsBalloon=true;Hints.InitialDelay=450;
        header.SetBounds(24,18,492,36);header.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;logo.SetBounds(0,1,72,31);logo.SizeMode=PictureBoxSizeMode.Zoom;logo.Cursor=Cursors.Hand;logo.Click+=delegate {OpenWebsite();};Hints.SetToolTip(logo,"Open timetools.example");
        heading.SetBounds(84,0,300,34);heading.Text="TIME TOOLS  v"+Version;heading.TextAlign=ContentAlignment.MiddleLeft;heading.Font=new Font(Font.FontFamily,10f,FontStyle.Bold);
        // Flips the stored theme between "night" and "day" and repaints at once. The new value is
        // only written to disk when the form closes.
        themeSwitch.SetBounds(388,2,104,30);themeSwitch.Anchor=AnchorStyles.Top|AnchorStyles.Right;themeSwitch.Click+=delegate {preferences.Theme=preferences.Theme=="night"?"day":"night";ApplyTheme();};Hints.SetToolTip(themeSwitch,"Switch between day and night mode");
        header.Controls.AddRange(new Control[]{logo,heading,themeSwitch});

        ConfigureClockCard(card,digits,status);
        fields.SetBounds(104,142,300,60);
        string[] names={"HOURS","MINUTES","SECONDS"};
        for (int i=0;i<3;i++) {
            Label label=new Label(){Text=names[i],TextAlign=ContentAlignment.MiddleCenter,Font=new Font(Font.FontFamily,9f,FontStyle.Bold)};
            label.SetBounds(i*104,0,88,20);fields.Controls.Add(label);
            // Hours go up to 99 and minutes and seconds up to 59, so the largest duration is
            // 99*3600+59*60+59 = 358799 seconds.
            TwoDigitUpDown number=numbers[i];number.SetBounds(i*104+12,24,64,22);number.Maximum=i==0?99:59;number.Minimum=0;number.DecimalPlaces=0;number.TextAlign=HorizontalAlignment.Center;number.Font=SystemFonts.MessageBoxFont;
            // Pressing Enter in any field starts the countdown. SuppressKeyPress stops the key
            // from also being handled as normal input.
            number.ValueChanged+=delegate {InputChanged();};number.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Return){StartCountdown();e.SuppressKeyPress=true;}};fields.Controls.Add(number);
        }
        controls.SetBounds(132,212,244,50);
        // commands, actions and hints are parallel arrays. Button i gets the symbol, click handler
        // and tooltip at index i.
        string[] commands={"play","pause","stop","reset"};EventHandler[] actions={delegate {StartCountdown();},delegate {PauseCountdown();},delegate {StopCountdown();},delegate {ResetCountdown();}};
        string[] hints={"Start / resume countdown","Pause / resume countdown","Stop alarm / return to entered duration","Reset all time fields to zero"};
        for (int i=0;i<4;i++) {
            SymbolButton button=new SymbolButton(commands[i]);button.SetBounds(i*58+5,0,48,48);button.Click+=actions[i];controls.Controls.Add(button);symbols.Add(button);Hints.SetToolTip(button,hints[i]);
        }
        Label soundLabel=new Label(){Text="ALARM",TextAlign=ContentAlignment.MiddleLeft};soundLabel.SetBounds(12,282,52,28);
        sounds.SetBounds(68,282,340,28);sounds.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;sounds.DropDownStyle=ComboBoxStyle.DropDownList;sounds.FlatStyle=FlatStyle.Flat;sounds.Items.AddRange(AlarmEngine.Names);
        // A stored sound name that is not in AlarmEngine.Names falls back to the first name. The
        // handler is attached only after this selection is made, so setting the initial item does
        // not run SoundChanged.
        previousSound=Array.IndexOf(AlarmEngine.Names,preferences.Sound)>=0?preferences.Sound:AlarmEngine.Names[0];sounds.SelectedItem=previousSound;sounds.SelectedIndexChanged+=SoundChanged;
        preview.SetBounds(418,282,78,28);preview.Anchor=AnchorStyles.Top|AnchorStyles.Right;preview.Text="Preview";preview.Click+=delegate {PreviewAlarm();};Hints.SetToolTip(preview,"Preview the selected alarm for 2.5 seconds");
        Label footer=new Label(){Text="Minimize to float the selected tab",TextAlign=ContentAlignment.MiddleLeft};footer.SetBounds(24,542,440,28);
        SymbolButton floatButton=new SymbolButton("mini");floatButton.SetBounds(486,540,30,30);floatButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;floatButton.Click+=delegate {ShowFloating();};symbols.Add(floatButton);Hints.SetToolTip(floatButton,"Float the selected timer, stopwatch or task monitor");

        tabs.SetBounds(24,66,492,460);tabs.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;tabs.TabPages.AddRange(new TabPage[]{timerPage,stopwatchPage,taskPage,aboutPage});
        timerPage.Controls.AddRange(new Control[]{card,fields,controls,soundLabel,sounds,preview});
        BuildStopwatchTab();
        BuildTaskMonitorTab();
        BuildAboutTab();
        // Tab indexes 0 to 2 are the three clocks. Selecting About (index 3) leaves
        // floatingClockIndex pointing at the last clock that was shown.
        tabs.SelectedIndexChanged+=delegate {
            if(tabs.SelectedIndex>=0&&tabs.SelectedIndex<3)floatingClockIndex=tabs.SelectedIndex;
            footer.Text=tabs.SelectedTab==aboutPage?"Minimize to float the last selected clock":"Minimize to float the selected tab";LayoutPages();UpdateView();
        };
        footer.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;floatButton.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
        Controls.AddRange(new Control[]{header,tabs,footer,floatButton});
        // Created after all controls exist. UpdateView and WindowResized check floating for null,
        // because both can run before this line.
        floating=new FloatingForm(this);
        Resize+=WindowResized;
        // Each clock page relays out whenever it is resized, so anchored and computed widths stay
        // in step.
        timerPage.Resize+=delegate {LayoutPages();};stopwatchPage.Resize+=delegate {LayoutPages();};taskPage.Resize+=delegate {LayoutPages();};
        LayoutPages();
        // On every tick the countdown is advanced first, so Finish can start the alarm before the
        // display is refreshed. The task clock is advanced inside UpdateView instead.
        tick.Interval=30;tick.Tick+=delegate {if (Model.Update()) Finish();StopwatchClock.Update();UpdateView();};tick.Start();
        // Any preview is cut off after 2.5 seconds by stopping all alarm playback.
        previewTimer.Interval=2500;previewTimer.Tick+=delegate {StopAlarm();};
        status.Text="Ready — set a duration";
        // ApplyTheme has to run after every control is added, because PaintTheme walks the whole
        // control tree from the form downward.
        ApplyTheme();UpdateView();
    }

    /// <summary>
    /// Lays out one clock card: a large centered value label above a smaller caption, both
    /// stretching with the panel.
    /// </summary>
    void ConfigureClockCard(Panel panel,Label value,Label caption) {
        panel.SetBounds(12,8,484,ClockPanelHeight);panel.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        value.SetBounds(8,0,468,92);value.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;value.Font=new Font(Font.FontFamily,50f,FontStyle.Regular);value.TextAlign=ContentAlignment.MiddleCenter;
        caption.SetBounds(8,92,468,26);caption.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;caption.TextAlign=ContentAlignment.MiddleCenter;
        panel.Controls.AddRange(new Control[]{value,caption});
    }

    /// <summary>
    /// Recomputes every width and position that anchoring cannot express, based on the current
    /// client sizes of the tab pages. It is called on page resize, on tab change and once in the
    /// constructor.
    /// </summary>
    void LayoutPages() {
        int contentWidth=tabs.DisplayRectangle.Width;
        // Cards keep the same margin on both sides. With card.Left = 12 and a display width of
        // 484, each card is 484 - 24 = 460 wide. The value is clamped to at least 1 so a collapsed
        // window never gives a negative width.
        card.Width=stopwatchCard.Width=taskCard.Width=Math.Max(1,contentWidth-2*card.Left);
        fields.Left=(timerPage.ClientSize.Width-fields.Width)/2;controls.Left=(timerPage.ClientSize.Width-controls.Width)/2;
        preview.Left=timerPage.ClientSize.Width-card.Left-preview.Width;
        // The sound box fills the space between its own left edge and the Preview button, which is
        // pinned to the right margin one line earlier.
        sounds.Width=Math.Max(1,preview.Left-card.Left-sounds.Left);
        stopwatchControls.Left=(stopwatchPage.ClientSize.Width-stopwatchControls.Width)/2;
        roundsView.Width=Math.Max(1,stopwatchPage.ClientSize.Width-2*roundsView.Left);
        // The rounds list is never shorter than three text lines, even when the page is shorter
        // than its top offset plus margin.
        roundsView.Height=Math.Max(roundsView.Font.Height*3,stopwatchPage.ClientSize.Height-roundsView.Top-stopwatchCard.Left);
        // After the fixed Round column and room for a vertical scrollbar, the remaining width is
        // split evenly between the lap and total columns.
        int roundColumnWidth=Math.Max(1,(roundsView.ClientSize.Width-roundsView.Columns[0].Width-SystemInformation.VerticalScrollBarWidth)/2);
        roundsView.Columns[1].Width=roundColumnWidth;roundsView.Columns[2].Width=roundColumnWidth;
        // The task page uses the card's left offset as its margin and lays out right to left: the
        // controls go first, then the topic box fills the space left over.
        int inset=taskCard.Left;taskControls.Left=taskPage.ClientSize.Width-inset-taskControls.Width;
        taskTopic.Width=Math.Max(1,taskControls.Left-inset-taskTopic.Left);
        taskHint.Width=taskList.Width=Math.Max(1,taskPage.ClientSize.Width-2*inset);
        // The hint sits at the bottom of the page. The total and Copy list row is stacked above
        // it, and the list height is whatever space is left above that row.
        taskHint.Top=taskPage.ClientSize.Height-taskHint.Height-inset/2;
        taskTotal.Top=copyTasks.Top=taskHint.Top-taskTotal.Height-inset/2;
        copyTasks.Left=taskPage.ClientSize.Width-inset-copyTasks.Width;
        taskTotal.Width=Math.Max(1,copyTasks.Left-inset-taskTotal.Left);
        taskList.Height=Math.Max(taskList.Font.Height*3,taskTotal.Top-inset-taskList.Top);
        // Keep all chronology columns as narrow as the longest clock time, using
        // the remaining width for the topic instead of fixed oversized columns.
        Size clockText=TextRenderer.MeasureText("00:00:00",taskList.Font);
        // Each fixed column gets the wider of the clock text and the "Time spent" header, plus one
        // margin of padding.
        int fixedColumns=Math.Max(clockText.Width,TextRenderer.MeasureText("Time spent",taskList.Font).Width)+inset;
        for(int i=1;i<4;i++)taskList.Columns[i].Width=fixedColumns;
        // The topic column takes the width left after three fixed columns and a scrollbar, but
        // never less than ten margins (120 pixels with the 12-pixel inset).
        taskList.Columns[0].Width=Math.Max(inset*10,taskList.ClientSize.Width-3*fixedColumns-SystemInformation.VerticalScrollBarWidth);
    }

    /// <summary>
    /// Builds the stopwatch tab with the same card layout as the timer, a row of four commands, and
    /// a three-column rounds list that SyncRounds fills.
    /// </summary>
    void BuildStopwatchTab() {
        ConfigureClockCard(stopwatchCard,stopwatchDigits,stopwatchStatus);
        stopwatchControls.SetBounds(132,142,244,50);
        string[] commands={"play","pause","stop","round"};
        string[] hints={"Start / resume stopwatch (after Stop, start a new session)","Pause / resume stopwatch","Stop and keep the final time and rounds","Record a round (lap and total time) while running"};
        // Parallel to commands and hints, in the same way as the timer buttons.
        EventHandler[] actions={delegate {StartStopwatch();},delegate {PauseStopwatch();},delegate {StopStopwatch();},delegate {RecordRound();}};
        for (int i=0;i<4;i++) {
            SymbolButton button=new SymbolButton(commands[i]);button.SetBounds(i*58+5,0,48,48);button.Click+=actions[i];stopwatchControls.Controls.Add(button);symbols.Add(button);Hints.SetToolTip(button,hints[i]);
        }
        roundsView.SetBounds(12,206,484,130);roundsView.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;roundsView.View=View.Details;roundsView.FullRowSelect=true;roundsView.HideSelection=false;roundsView.HeaderStyle=ColumnHeaderStyle.Nonclickable;
        roundsView.Columns.Add("Round",72);roundsView.Columns.Add("Lap time",184);roundsView.Columns.Add("Total time",184);
        stopwatchPage.Controls.AddRange(new Control[]{stopwatchCard,stopwatchControls,roundsView});
    }

    /// <summary>
    /// Builds the task monitor tab: a topic box with start and stop buttons, a four-column entry
    /// list that SyncTasks fills, and a total line with a copy button.
    /// </summary>
    void BuildTaskMonitorTab() {
        ConfigureClockCard(taskCard,taskDigits,taskStatus);taskStatus.AutoEllipsis=true;taskStatus.Text="Enter a topic and press Start";
        Label topicLabel=new Label(){Text="TOPIC",TextAlign=ContentAlignment.MiddleLeft};topicLabel.SetBounds(12,152,52,26);
        // Caps the topic at 500 characters, so list rows and tooltips stay bounded.
        taskTopic.SetBounds(68,152,280,26);taskTopic.BorderStyle=BorderStyle.FixedSingle;taskTopic.AccessibleName="Consulting topic";taskTopic.MaxLength=500;
        taskTopic.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Return){StartTask();e.SuppressKeyPress=true;}};Hints.SetToolTip(taskTopic,"Enter a consulting topic, then press Enter or Start. Stop before starting a new topic.");
        taskControls.SetBounds(360,142,112,50);taskStart.SetBounds(2,0,48,48);taskStop.SetBounds(60,0,48,48);
        taskStart.Click+=delegate {StartTask();};taskStop.Click+=delegate {StopTask();};taskStart.AccessibleName="Start task";taskStop.AccessibleName="Stop task";
        taskControls.Controls.AddRange(new Control[]{taskStart,taskStop});symbols.Add(taskStart);symbols.Add(taskStop);Hints.SetToolTip(taskStart,"Start timing this topic");Hints.SetToolTip(taskStop,"Stop this topic and record its end time");
        taskList.SetBounds(12,206,460,124);taskList.View=View.Details;taskList.FullRowSelect=true;taskList.HideSelection=false;taskList.HeaderStyle=ColumnHeaderStyle.Nonclickable;taskList.ShowItemToolTips=true;taskList.AccessibleName="Consulting time entries";
        // Columns 1 to 3 are resized by LayoutPages to fit the clock text. Column 0 gets the
        // remaining width.
        taskList.Columns.Add("Topic",220);taskList.Columns.Add("Start time",80);taskList.Columns.Add("End time",80);taskList.Columns.Add("Time spent",80);
        taskTotal.SetBounds(12,336,330,28);taskTotal.TextAlign=ContentAlignment.MiddleLeft;taskTotal.Font=new Font(Font,FontStyle.Bold);
        copyTasks.SetBounds(362,336,110,28);copyTasks.Text="Copy list";copyTasks.Click+=delegate {CopyTaskList();};Hints.SetToolTip(copyTasks,"Copy every topic, start/end time, duration and total as tab-separated text for Excel");
        taskHint.SetBounds(12,370,460,18);taskHint.Text="Session list — copy before closing.";taskHint.Font=new Font(Font.FontFamily,8f);
        taskPage.Controls.AddRange(new Control[]{taskCard,topicLabel,taskTopic,taskControls,taskList,taskTotal,copyTasks,taskHint});
    }

    void BuildAboutTab() {
        aboutPage.Padding=new Padding(14);
        aboutDetails.Dock=DockStyle.Fill;aboutDetails.ReadOnly=true;aboutDetails.BorderStyle=BorderStyle.None;aboutDetails.Font=new Font(Font.FontFamily,10f,FontStyle.Regular);aboutDetails.ScrollBars=RichTextBoxScrollBars.Vertical;aboutDetails.DetectUrls=true;aboutDetails.AccessibleName="About SYMELOR Time Tools";
        aboutDetails.Text="SYMELOR TIME TOOLS\nVersion "+Version+"\nA5 Consultoria\n\n"+
            "TIMER\nSet hours, minutes and seconds, then press Start. Pause holds the remaining time; press Pause again or Start to resume. Stop returns to the entered duration and dismisses the alarm. Reset clears all fields to zero. Choose a built-in alarm, Silent, or a custom WAV; Preview plays a short sample.\n\n"+
            "STOPWATCH\nStart measures elapsed time. Pause holds the time and resumes on a second click or Start. Stop keeps the final time and rounds; the next Start begins a new session. Round records the lap since the previous round and the total elapsed time. This tab shows hundredths of a second.\n\n"+
            "TASK MONITOR\nEnter a consulting topic and press Start. Press Stop when finished, then enter the next topic. Each session stays in the list with the topic, local 24-hour start/end times, and time spent as hh:mm:ss. The total excludes gaps between tasks. Copy list copies all rows and the total for pasting into Excel or a document. A running entry is copied as a snapshot marked Running.\n\n"+
            "FLOATING VIEW\nMinimize to show the selected clock in a draggable, always-on-top row. Click Restore or double-click the time to return to the full window. Close exits the application. From this About tab, minimizing shows the last selected clock.\n\n"+
            "THEMES AND TIMING\nThe day/night switch changes all tabs and the floating row. All three clocks run independently when changing tabs. Changing the computer's wall clock does not alter the measured elapsed time. The app does not prevent computer sleep or play alarms while the computer is asleep.\n\n"+
            "YOUR DATA\nStopwatch rounds and task entries are held only for the current app session. Copy the task list before closing. Theme and alarm preferences are remembered between launches.\n\n"+
            "https://timetools.example";
        // Links in the about text go through OpenWebsite, so they share its repeat-click guard.
        aboutDetails.LinkClicked+=delegate {OpenWebsite();};aboutPage.Controls.Add(aboutDetails);
    }

    public void SelectTaskMonitor(){tabs.SelectedTab=taskPage;}
    /// <summary>
    /// Ignored while a task is running, so the topic shown always matches the active entry.
    /// </summary>
    public void SetTaskTopic(string topic){if(!TaskClock.Running)taskTopic.Text=topic;}
    public void StartTask(){
        // A second Start during a running task does nothing. An ArgumentException from
        // TaskClock.Start is reported as a missing topic and puts focus back in the topic box.
        if(TaskClock.Running)return;try{TaskClock.Start(taskTopic.Text);taskStatus.Text="Working: "+TaskClock.Active.Topic;UpdateView();taskStop.Focus();}catch(ArgumentException){taskStatus.Text="Enter a topic before starting.";taskTopic.Focus();}
    }
    public void StopTask(){
        // Returns early when the model reports that nothing was stopped. Otherwise SyncTasks runs
        // while the stopped entry is still the last row, so its end time and duration are written
        // before any new entry is added.
        if(!TaskClock.Stop())return;
        taskTopic.Clear();taskStatus.Text="Stopped — enter the next topic";SyncTasks();UpdateView();taskTopic.Focus();
    }
    /// <summary>
    /// Mirrors TaskClock.Entries into the list by index. Entries are expected to grow only at the
    /// end. Missing rows are appended, and only the last row is refreshed, because it is the one
    /// that may still be running.
    /// </summary>
    void SyncTasks(){
        bool changed=false;
        // New rows start as "Running" with zero duration. The refresh step below fills in the real
        // values straight away.
        while(taskList.Items.Count<TaskClock.Entries.Count){TaskEntry entry=TaskClock.Entries[taskList.Items.Count];var item=new ListViewItem(new[]{entry.Topic,entry.StartedAt.ToString("HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture),"Running","00:00:00"});item.ToolTipText=entry.Topic+" — "+entry.StartedAt.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);taskList.Items.Add(item);changed=true;}
        if(taskList.Items.Count>0){int index=taskList.Items.Count-1;TaskEntry current=TaskClock.Entries[index];ListViewItem item=taskList.Items[index];
            string end=current.EndedAt.HasValue?current.EndedAt.Value.ToString("HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture):"Running";string duration=TaskMonitorModel.Format(current.Seconds);
            // Text is assigned only when it changes, because this runs on every 30 ms tick and an
            // unchanged assignment would still repaint the cell.
            if(item.SubItems[2].Text!=end)item.SubItems[2].Text=end;if(item.SubItems[3].Text!=duration)item.SubItems[3].Text=duration;
            if(current.EndedAt.HasValue)item.ToolTipText=current.Topic+" — "+current.StartedAt.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture)+" to "+current.EndedAt.Value.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);
            // Scrolls to the last row only when a row was just added, so the user's scroll
            // position is kept during normal ticks.
            if(changed)item.EnsureVisible();
        }
    }
    public string TaskListText(){return TaskClock.ExportTsv();}
    /// <summary>
    /// Clipboard.SetText throws ExternalException when another process holds the clipboard. The
    /// user is asked to try again instead of the app retrying.
    /// </summary>
    void CopyTaskList(){try{Clipboard.SetText(TaskListText(),TextDataFormat.UnicodeText);taskStatus.Text="List copied — paste into Excel or a document";}catch(System.Runtime.InteropServices.ExternalException){taskStatus.Text="Clipboard is busy — please click Copy list again.";}}
    /// <summary>
    /// Switches between the stopwatch and timer tabs only. The task and about tabs are not reached
    /// through this method.
    /// </summary>
    public void SelectStopwatch(bool selected){tabs.SelectedTab=selected?stopwatchPage:timerPage;}
    public void StartStopwatch(){StopwatchClock.Start();SyncRounds();UpdateView();}
    /// <summary>
    /// The pause button toggles: when already paused it resumes through Start, and otherwise it
    /// asks the model to pause.
    /// </summary>
    public void PauseStopwatch(){if(StopwatchClock.State==StopwatchState.Paused)StopwatchClock.Start(); else StopwatchClock.Pause();UpdateView();}
    public void StopStopwatch(){StopwatchClock.Stop();UpdateView();}
    /// <summary>
    /// Round returns null when no round was recorded, so the list is rebuilt only when a round was
    /// added.
    /// </summary>
    public void RecordRound(){if(StopwatchClock.Round()!=null)SyncRounds();UpdateView();}
    /// <summary>
    /// Clears and rebuilds the whole rounds list from the model, inside BeginUpdate and EndUpdate
    /// so the list redraws once. EndUpdate sits in the finally block so a failure cannot leave
    /// redrawing switched off.
    /// </summary>
    void SyncRounds(){roundsView.BeginUpdate();try{roundsView.Items.Clear();foreach(RoundRecord round in StopwatchClock.Rounds)roundsView.Items.Add(new ListViewItem(new[]{round.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),StopwatchModel.Format(round.Lap),StopwatchModel.Format(round.Total)}));if(roundsView.Items.Count>0)roundsView.EnsureVisible(roundsView.Items.Count-1);}finally{roundsView.EndUpdate();}}

    /// <summary>
    /// Converts the three fields to seconds. For example, 1 h 2 min 3 s gives 3600 + 120 + 3 =
    /// 3723.
    /// </summary>
    int EnteredSeconds{get{return (int)numbers[0].Value*3600+(int)numbers[1].Value*60+(int)numbers[2].Value;}}
    public void SetDuration(int hours,int minutes,int seconds) {
        // Setting all three values under the updating flag suppresses three separate InputChanged
        // calls. A single call then applies the final duration.
        updating=true;try{numbers[0].Value=hours;numbers[1].Value=minutes;numbers[2].Value=seconds;}finally{updating=false;}InputChanged();
    }
    void InputChanged() {
        // Field edits are ignored while the countdown is running or paused, which matches
        // UpdateView disabling the fields in those states.
        if (updating || Model.State==CountdownState.Running||Model.State==CountdownState.Paused) return;
        // Editing after the countdown has finished silences the alarm before the new duration is
        // configured.
        if(Model.State==CountdownState.Finished)StopAlarm();
        Model.Configure(EnteredSeconds);status.Text="Ready — press play";UpdateView();
    }
    public void StartCountdown() {
        if (Model.State==CountdownState.Running) return;
        // A zero duration is rejected only when not paused. A paused countdown can resume whatever
        // the fields hold.
        if (Model.State!=CountdownState.Paused&&EnteredSeconds==0) {status.Text="Set a duration greater than zero.";return;}
        StopAlarm();Model.Start(EnteredSeconds);status.Text="Counting down";UpdateView();
    }
    public void PauseCountdown() {
        if(Model.State==CountdownState.Paused){StartCountdown();return;}
        if(Model.State!=CountdownState.Running)return;
        // When Model.Pause returns true, the countdown is handled as finished and the alarm plays
        // instead of showing "Paused".
        if(Model.Pause())Finish();else status.Text="Paused";UpdateView();
    }
    public void StopCountdown() {StopAlarm();Model.Stop();status.Text="Stopped — press play to restart";UpdateView();}
    public void ResetCountdown() {StopAlarm();Model.Reset();updating=true;foreach(TwoDigitUpDown number in numbers)number.Value=0;updating=false;status.Text="Ready — set a duration";UpdateView();}
    void Finish() {
        status.Text="Time is up — press stop to dismiss";PlayAlarm(false);
    }
    /// <summary>
    /// Stops both the preview cutoff timer and the sound, so a later preview timeout cannot cut off
    /// a real alarm.
    /// </summary>
    void StopAlarm() {previewTimer.Stop();alarm.Stop();}
    void PlayAlarm(bool preview) {
        StopAlarm();
        // Any playback failure, such as an unreadable custom file, is shown as a status message
        // and is not thrown.
        try{alarm.Play((string)sounds.SelectedItem,preferences.CustomSound);if(preview)previewTimer.Start();}catch(Exception){status.Text="Could not play the alarm. Check the WAV file and sound output.";}
    }
    void PreviewAlarm() {
        // Preview is refused while the finished alarm is sounding, because PlayAlarm would
        // otherwise replace it with a short clip.
        if(Model.State!=CountdownState.Finished)PlayAlarm(true);
    }
    /// <summary>
    /// The last confirmed sound choice. A cancelled or invalid custom pick falls back to it.
    /// </summary>
    string previousSound;
    void SoundChanged(object sender,EventArgs e) {
        StopAlarm();string selected=(string)sounds.SelectedItem;
        // Picking the custom entry opens a file dialog. The file is accepted only if SoundPlayer
        // can load it.
        if(selected=="Custom WAV…") {
            using(OpenFileDialog dialog=new OpenFileDialog(){Title="Select an alarm sound",Filter="WAV audio (*.wav)|*.wav",CheckFileExists=true}) {
                // The handler is detached while the old selection is restored, so putting the item
                // back does not re-enter this method and open the dialog again.
                if(dialog.ShowDialog(this)!=DialogResult.OK){sounds.SelectedIndexChanged-=SoundChanged;sounds.SelectedItem=previousSound;sounds.SelectedIndexChanged+=SoundChanged;return;}
                try{using(SoundPlayer player=new SoundPlayer(dialog.FileName))player.Load();preferences.CustomSound=dialog.FileName;}catch(Exception){MessageBox.Show(this,"Choose a valid, uncompressed PCM WAV file.","Invalid WAV");sounds.SelectedIndexChanged-=SoundChanged;sounds.SelectedItem=previousSound;sounds.SelectedIndexChanged+=SoundChanged;return;}
            }
        }
        // Reached only when the choice was kept, so the preference and the fallback change
        // together.
        previousSound=selected;preferences.Sound=selected;
    }

    /// <summary>
    /// Recolors a control and then all its descendants. Cards and their direct children use the
    /// panel color and everything else the background. Input-like controls are then overridden with
    /// the field color, so this order matters.
    /// </summary>
    void PaintTheme(Control control) {
        control.BackColor=(control==card || control==stopwatchCard || control==taskCard || control.Parent==card || control.Parent==stopwatchCard || control.Parent==taskCard)?Colors.Panel:Colors.Background;control.ForeColor=Colors.Text;
        if(control is NumericUpDown||control is ComboBox||control is Button||control is ListView||control is TextBox)control.BackColor=Colors.Field;
        Button button=control as Button;if(button!=null){button.UseVisualStyleBackColor=false;button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderColor=Colors.Line;button.FlatAppearance.MouseOverBackColor=Colors.Header;button.FlatAppearance.MouseDownBackColor=Colors.Panel;}
        // Custom themed controls receive the palette directly, because they draw themselves and do
        // not rely only on BackColor and ForeColor.
        ThemedComboBox themedCombo=control as ThemedComboBox;if(themedCombo!=null)themedCombo.SetTheme(Colors,preferences.Theme=="night");
        ThemedRichTextBox richText=control as ThemedRichTextBox;if(richText!=null)richText.SetTheme(Colors,preferences.Theme=="night");
        ThemedListView list=control as ThemedListView;if(list!=null)list.Colors=Colors;
        TwoDigitUpDown number=control as TwoDigitUpDown;if(number!=null)number.Colors=Colors;
        ThemedTabControl themedTabs=control as ThemedTabControl;if(themedTabs!=null)themedTabs.Colors=Colors;
        SymbolButton symbol=control as SymbolButton;if(symbol!=null){symbol.Colors=Colors;symbol.Invalidate();}
        foreach(Control child in control.Controls)PaintTheme(child);
    }
    public void SetNight(bool night) {preferences.Theme=night?"night":"day";ApplyTheme();}
    void ApplyTheme() {
        // Picks the palette from the stored theme and repaints the whole tree, then reloads the
        // logo for that theme.
        Colors=Palette.Get(preferences.Theme=="night");PaintTheme(this);
        logo.Image=artwork.Load("a5_logo_"+preferences.Theme+".png");
        themeSwitch.Night=preferences.Theme=="night";themeSwitch.Colors=Colors;themeSwitch.Invalidate();status.ForeColor=stopwatchStatus.ForeColor=taskStatus.ForeColor=taskHint.ForeColor=Colors.Muted;tabs.Invalidate();UpdateView();
    }
    /// <summary>
    /// Runs on every tick and after each command. It pushes every model's state into the controls
    /// and writes a label only when its text differs, to avoid flicker.
    /// </summary>
    void UpdateView() {
        bool editing=Model.State==CountdownState.Running||Model.State==CountdownState.Paused;
        // The duration fields are locked while the countdown runs or is paused.
        foreach(TwoDigitUpDown number in numbers)number.Enabled=!editing;
        string display=Model.Display;if(digits.Text!=display)digits.Text=display;
        // Alternates every half second. For example, with Frequency 10,000,000 the divisor is
        // 5,000,000, so timestamps 0 to 4,999,999 give an even quotient (muted color) and the next
        // half second gives an odd one (alert color).
        bool flash=Model.State==CountdownState.Finished&&(Stopwatch.GetTimestamp()/(Stopwatch.Frequency/2))%2==0;
        Color displayColor=Model.State==CountdownState.Finished?(flash?Colors.Muted:Colors.Alert):Colors.Accent;digits.ForeColor=displayColor;
        string stopwatchDisplay=StopwatchClock.Display;if(stopwatchDigits.Text!=stopwatchDisplay)stopwatchDigits.Text=stopwatchDisplay;stopwatchDigits.ForeColor=Colors.Accent;stopwatchStatus.Text=StopwatchClock.State==StopwatchState.Ready?"Ready — press play":StopwatchClock.State==StopwatchState.Running?"Running — flag records a round":StopwatchClock.State==StopwatchState.Paused?"Paused — press play to resume":"Stopped — play starts a new session";
        // Advances the task clock, then updates its display, the button enabling, the total and
        // the list. Start and Stop are mutually exclusive through TaskClock.Running.
        TaskClock.Update();string taskDisplay=TaskClock.Display;if(taskDigits.Text!=taskDisplay)taskDigits.Text=taskDisplay;taskDigits.ForeColor=Colors.Accent;taskTopic.Enabled=taskStart.Enabled=!TaskClock.Running;taskStop.Enabled=TaskClock.Running;copyTasks.Enabled=TaskClock.Entries.Count>0;string totalText="Total: "+TaskMonitorModel.Format(TaskClock.TotalSeconds);if(taskTotal.Text!=totalText)taskTotal.Text=totalText;SyncTasks();
        // 0 is the timer, 1 the stopwatch and 2 the task monitor. The floating row follows the
        // last clock tab, not the About tab.
        string floatingDisplay=floatingClockIndex==2?taskDisplay:floatingClockIndex==1?stopwatchDisplay:display;
        string windowTitle=tabs.SelectedTab==aboutPage?"About · SYMELOR Time Tools v"+Version:floatingDisplay+" · "+(TaskMonitorSelected?"Task monitor":StopwatchSelected?"Stopwatch":"Timer")+" · SYMELOR v"+Version;
        if(Text!=windowTitle)Text=windowTitle;
        // Only the timer's color flashes in the floating row. The other clocks always use the
        // accent color.
        if (floating!=null) floating.UpdateView(floatingDisplay,Colors,floatingImages[preferences.Theme],floatingClockIndex==0?displayColor:Colors.Accent);
    }

    /// <summary>
    /// Treats a minimize command as a request to float: ShowFloating runs and the default minimize
    /// is skipped. Clicks on the system-menu icon in the title bar are swallowed, and a
    /// double-click there opens the website instead of closing the window.
    /// </summary>
    protected override void WndProc(ref Message message) {
        // 0x0112 is WM_SYSCOMMAND. The low four bits of wParam are masked off before comparing
        // with SC_MINIMIZE (0xF020).
        if (message.Msg==0x0112 && (message.WParam.ToInt64()&0xFFF0)==0xF020 && floating!=null && !closing) {ShowFloating();message.Result=IntPtr.Zero;return;}
        if (message.WParam.ToInt64()==3 && (message.Msg==0x00A1 || message.Msg==0x00A2 || message.Msg==0x00A3)) {
            // Posted with BeginInvoke, so the browser launch runs after this message has been
            // handled.
            if (message.Msg==0x00A3) BeginInvoke(new Action(OpenWebsite));
            message.Result=IntPtr.Zero;return;
        }
        base.WndProc(ref message);
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
        // closing is set first so the resize and show/restore handlers ignore the window changes
        // that shutdown causes.
        closing=true;tick.Stop();previewTimer.Stop();floating.ClosingWithOwner=true;floating.Close();
        // The selected sound is copied into preferences just before they are saved.
        preferences.Sound=(string)sounds.SelectedItem;preferences.Save(preferenceFile);alarm.Dispose();
        base.OnFormClosing(e);
    }
    protected override void Dispose(bool disposing) {
        if(disposing){tick.Dispose();previewTimer.Dispose();Hints.Dispose();alarm.Dispose();foreach(Bitmap image in floatingImages.Values)image.Dispose();artwork.Dispose();}
        base.Dispose(disposing);
    }
    /// <summary>
    /// Catches minimizing that does not come through the handled system command. It records the
    /// last non-minimized state and defers ShowFloating until the current message has finished.
    /// </summary>
    void WindowResized(object sender,EventArgs e) {
        if (closing || changingWindow || floating==null || floating.Visible) return;
        if (WindowState!=FormWindowState.Minimized) {fullState=WindowState;return;}
        // One deferred call is enough. Without a handle, BeginInvoke cannot be used.
        if (minimizeQueued || !IsHandleCreated) return;
        minimizeQueued=true;
        BeginInvoke(new Action(delegate {
            minimizeQueued=false;
            // The state is checked again, because the window may have been restored or closed
            // before the posted call runs.
            if (!closing && !changingWindow && !floating.Visible && WindowState==FormWindowState.Minimized) ShowFloating();
        }));
    }
    /// <summary>
    /// Swaps the full window for the floating row. Hide and the WindowState change raise Resize,
    /// and changingWindow keeps WindowResized from acting on them.
    /// </summary>
    public void ShowFloating() {
        if (closing || changingWindow || floating.Visible) return;
        changingWindow=true;
        try {
            if (WindowState!=FormWindowState.Minimized) fullState=WindowState;
            // When maximized, RestoreBounds gives the normal-size rectangle, so a later restore
            // can bring back both the size and the maximized state.
            fullBounds=WindowState==FormWindowState.Normal?Bounds:RestoreBounds;
            if(!positioned){
                Rectangle workArea=Screen.FromRectangle(fullBounds).WorkingArea;
                // Puts the floating row at the right edge of the full window, FloatingRowOffset
                // pixels below its top, then clamps to the screen's working area. Left and top win
                // over right and bottom if the row is larger than the work area.
                floating.Location=new Point(Math.Max(workArea.Left,Math.Min(fullBounds.Right-floating.Width,workArea.Right-floating.Width)),Math.Max(workArea.Top,Math.Min(fullBounds.Top+FloatingRowOffset,workArea.Bottom-floating.Height)));
                positioned=true;
            }
            // The hidden window is set to Normal so that RestoreMain starts from a known state.
            Hide();WindowState=FormWindowState.Normal;UpdateView();floating.Show();floating.TopMost=true;
        } finally {changingWindow=false;}
    }
    /// <summary>
    /// Hides the floating row and reapplies the saved bounds while in Normal state. It maximizes
    /// again only if the window was maximized before floating.
    /// </summary>
    public void RestoreMain() {
        if (closing || changingWindow) return;
        changingWindow=true;
        try {
            floating.Hide();WindowState=FormWindowState.Normal;
            // Skipped if fullBounds was never captured, leaving the window at its current bounds.
            if (fullBounds.Width>0 && fullBounds.Height>0) Bounds=fullBounds;
            WindowState=fullState==FormWindowState.Maximized?FormWindowState.Maximized:FormWindowState.Normal;
            Show();BringToFront();Activate();
        } finally {changingWindow=false;}
    }
    /// <summary>
    /// Timestamp of the last accepted website open. Zero means none yet.
    /// </summary>
    long lastLink;
    public void OpenWebsite() {
        // Calls less than 0.7 seconds after the last accepted one are dropped, so a double-click
        // or a link plus a title-bar click opens only one browser tab.
        long now=Stopwatch.GetTimestamp();if(lastLink!=0 && (now-lastLink)/(double)Stopwatch.Frequency<0.7)return;lastLink=now;
        try{Process.Start(new ProcessStartInfo("https://timetools.example"){UseShellExecute=true});}catch(Exception){status.Text="Could not open the default browser.";}
    }

    /// <summary>
    /// Keyed by theme name, "day" or "night", as filled in the constructor. The bitmaps are
    /// disposed in Dispose.
    /// </summary>
    readonly Dictionary<string,Bitmap> floatingImages=new Dictionary<string,Bitmap>();
    /// <summary>
    /// Starts at 0, so the timer is the floating clock until another clock tab is selected.
    /// </summary>
    int floatingClockIndex;
}
}
