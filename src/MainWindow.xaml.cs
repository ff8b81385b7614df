/*
 * Hosts a server executable as a child process with redirected console streams, showing its output
 * in a text box, appending it to time-stamped log files and forwarding typed commands to its
 * standard input. Start opens a log file, launches the process and enables Stop and Reload.
 * HandleConsoleLine marshals each output line to the UI thread, writes it to the current log and
 * adds it to the live list. A non-empty filter switches to search mode, where matches from every
 * saved log file replace the displayed lines until the filter is cleared. A twelve-hour timer
 * rotates the log file and a one-second timer refreshes system and server CPU and RAM readings.
 */
using Microsoft.VisualBasic.Devices;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Bedrock_Log_Viewer
{
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Lines currently displayed, which are either the live lines or, in search mode, the matches
    /// from saved log files; UpdateLogTextBox renders this list.
    /// </summary>
    private readonly ObservableCollection<string> _allLogLines = new();
    /// <summary>
    /// Every line received or echoed since the last Start, kept even during a search so that
    /// clearing the filter can restore the live view.
    /// </summary>
    private readonly ObservableCollection<string> _liveLines = new();
    private readonly CollectionViewSource _viewSource = new();

    private Process? _serverProcess;
    private StreamWriter? _logWriter;
    private System.Timers.Timer? _rotateTimer;
    /// <summary>
    /// True while a non-empty filter is active; HandleConsoleLine then stops adding new lines to
    /// the displayed list.
    /// </summary>
    private bool _searchMode = false;

    // Performance monitoring fields:
    private System.Windows.Threading.DispatcherTimer? _perfTimer;
    private PerformanceCounter? _cpuCounter;
    private PerformanceCounter? _ramCounter;
    private PerformanceCounter? _procCpuCounter;
    private PerformanceCounter? _procRamCounter;
    /// <summary>
    /// Used to scale per-process CPU, whose counter can exceed 100 on multi-core machines.
    /// </summary>
    private int _processorCount;

    public MainWindow()
    {
      InitializeComponent();
      _viewSource.Source = _allLogLines;
      this.Closing += MainWindow_Closing;
    }

    /// <summary>
    /// Cancels closing while the child process is still running, so Stop must be used first; before
    /// any Start or after Stop the window closes normally.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
      if (_serverProcess != null && !_serverProcess.HasExited)
      {
        MessageBox.Show(
            "You must stop the server before closing the app.\n\nCorruption can occur if you force close this window without stopping your server.",
            "Server Still Running!",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        e.Cancel = true;
      }
    }

    //  ---------------------------------------------------------------
    //  Window/Form Events
    //  ---------------------------------------------------------------
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      var settings = Properties.Settings.Default;

      // Form open: Check for ServerFolder and prompt if blank
      if (string.IsNullOrWhiteSpace(settings.ServerFolder) || !Directory.Exists(settings.ServerFolder))
      {
        // Prompts only when the stored folder is blank or no longer exists; if the dialog is
        // cancelled the old value stays and is shown as is.
        AskForServerFolder();
        settings.Save();
      }

      // Show it in header
      ServerFolderText.Text = settings.ServerFolder;

      // Setup 12-hour log rotate, set to 12 hours
      _rotateTimer = new System.Timers.Timer(TimeSpan.FromHours(12).TotalMilliseconds)
      {
        AutoReset = true
      };
      // Elapsed fires on a thread-pool thread, so rotation is marshalled to the UI thread, where
      // HandleConsoleLine also uses the writer; this timer only runs after Start.
      _rotateTimer.Elapsed += (s, ea) => Dispatcher.Invoke(OpenNewLogFile);

      // Performance monitoring setup
      _processorCount = Environment.ProcessorCount;
      // Calculated counters return 0 on their first NextValue call, so the first tick shows 0%
      // CPU.
      _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
      // Reports free memory in megabytes; PerfTimer_Tick subtracts it from total memory to get
      // used RAM.
      _ramCounter = new PerformanceCounter("Memory", "Available MBytes");
      // A DispatcherTimer ticks on the UI thread, so PerfTimer_Tick can set the text blocks
      // directly.
      _perfTimer = new System.Windows.Threading.DispatcherTimer
      {
        Interval = TimeSpan.FromSeconds(1)
      };
      _perfTimer.Tick += PerfTimer_Tick;
      _perfTimer.Start();
    }
    private void AskForServerFolder()
    {
      using var folderDialog = new System.Windows.Forms.FolderBrowserDialog
      {
        Description = "Select folder containing bedrock_server.exe"
      };
      // Opens the dialog at the stored folder when it still exists, otherwise at the drive root.
      var existingFolder = Properties.Settings.Default.ServerFolder;
      if (!string.IsNullOrWhiteSpace(existingFolder) && Directory.Exists(existingFolder))
        folderDialog.SelectedPath = existingFolder;
      else
        folderDialog.SelectedPath = "C:\\";

      if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        Properties.Settings.Default.ServerFolder = folderDialog.SelectedPath;
        Properties.Settings.Default.Save();
      }
    }

    private void BrowseServerFolder_Click(object sender, RoutedEventArgs e)
    {
      AskForServerFolder();
      // Refreshes the header even when the dialog was cancelled, in which case it shows the
      // unchanged value.
      ServerFolderText.Text = Properties.Settings.Default.ServerFolder;
    }

    private void Discord_Click(object sender, RoutedEventArgs e)
      => Process.Start(new ProcessStartInfo("https://discord.gg/INVITE_CODE") { UseShellExecute = true });

    private void Website_Click(object sender, RoutedEventArgs e)
      => Process.Start(new ProcessStartInfo("https://www.community-server.example/") { UseShellExecute = true });
    //  ---------------------------------------------------------------
    //  Server Button Click Events
    //  ---------------------------------------------------------------
    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
      // Clears both lists and leaves search mode, so a new run starts with an empty view whatever
      // text the filter box holds.
      _liveLines.Clear();
      _allLogLines.Clear();
      _viewSource.View.Refresh();
      _searchMode = false;

      StartButton.IsEnabled = false;
      ReloadButton.IsEnabled = true;
      StopButton.IsEnabled = true;
      _rotateTimer?.Start();
      // The log file is opened before the process starts so that its first output lines are
      // written to it.
      OpenNewLogFile();
      LaunchBedrockServer();
      UpdateLogTextBox();
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
      StartButton.IsEnabled = true;
      ReloadButton.IsEnabled = false;
      StopButton.IsEnabled = false;

      if (_serverProcess != null && !_serverProcess.HasExited)
      {
        // Asks the server to shut down through its console, then waits up to 30 seconds off the UI
        // thread so the window stays responsive.
        _serverProcess.StandardInput.WriteLine("stop");

        bool exited = await Task.Run(() => _serverProcess.WaitForExit(30000));

        if (!exited)
        {
          // The process is killed only when it did not exit within the timeout.
          _serverProcess.Kill();
        }
        else if (!_serverProcess.HasExited)
        {
          try
          {
            _serverProcess.StandardInput.WriteLine();
          }
          catch
          {
            // Ignore any error from writing to stdin after exit
          }
        }
      }

      _rotateTimer?.Stop();
      _logWriter?.Flush();
      _logWriter?.Dispose();
      // Nulled so that output still arriving from the stopped server is not written to a disposed writer.
      _logWriter = null;
      // Dispose and null out performance counters
      _procCpuCounter?.Dispose();
      // Process counters belong to this process instance; nulling them makes PerfTimer_Tick show
      // placeholder readings until the next Start.
      _procRamCounter?.Dispose();
      _procCpuCounter = null;
      _procRamCounter = null;
    }

    private void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
      if (_serverProcess != null && !_serverProcess.HasExited)
      {
        // Sends the server its reload command; nothing is sent when no server is running.
        _serverProcess.StandardInput.WriteLine("reload");
        _serverProcess.StandardInput.Flush();
      }
    }

    //  ---------------------------------------------------------------
    //  Log File Handling
    //  ---------------------------------------------------------------
    private void OpenNewLogFile()
    {
      try
      {
        // Closes the previous file first; errors while flushing are swallowed so that rotation
        // still goes ahead.
        _logWriter?.Flush();
        _logWriter?.Dispose();
        _logWriter = null;
      }
      catch {}

      var serverFolder = Properties.Settings.Default.ServerFolder;
      // With no valid server folder the writer stays null, and lines are only shown, not saved.
      if (string.IsNullOrWhiteSpace(serverFolder) || !Directory.Exists(serverFolder))
        return;

      string logsRoot = Path.Combine(serverFolder, "Logs");
      DateTime now = DateTime.Now;
      // Builds Logs, then the year, the full month name and the two-digit day under the server
      // folder, so the seventh day of a month goes into a folder named 07.
      string dayFolder = Path.Combine(
        logsRoot,
        now.Year.ToString(),
        now.ToString("MMMM"),
        now.ToString("dd")
      );

      // CreateDirectory does nothing when the folders already exist.
      Directory.CreateDirectory(dayFolder);

      // The hour is on a 12-hour clock with AM/PM, e.g. 2:05 PM gives "02_05 PM.txt".
      // FileMode.Append adds to a file that already has this name.
      string fileName = $"{now:hh_mm tt}.txt";
      string fullPath = Path.Combine(dayFolder, fileName);

      // FileShare.ReadWrite lets the filter search read this file while it is still open for
      // writing.
      var fs = new FileStream(fullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
      // AutoFlush writes each line through at once, so a search sees lines as soon as they are
      // logged.
      _logWriter = new StreamWriter(fs) { AutoFlush = true };
    }

    private void LaunchBedrockServer()
    {
      var serverFolder = Properties.Settings.Default.ServerFolder;
      var serverExe = Path.Combine(serverFolder, "bedrock_server.exe");

      // When the executable is missing, the buttons return to the stopped state and no process is
      // started.
      if (!File.Exists(serverExe))
      {
        MessageBox.Show(
          $"Cannot find bedrock_server.exe in:\n{serverFolder}\n\nPlease ensure the file is present in the selected folder.",
          "bedrock_server.exe Not Found",
          MessageBoxButton.OK,
          MessageBoxImage.Error
        );
        StartButton.IsEnabled = true;
        ReloadButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        return;
      }

      // Redirecting the three streams requires UseShellExecute to be false, and the working
      // directory is set to the server folder.
      var startInfo = new ProcessStartInfo(serverExe)
      {
        WorkingDirectory = serverFolder,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        RedirectStandardInput = true,
        UseShellExecute = false,
        CreateNoWindow = true
      };

      // Releases the handle from a previous run before replacing it.
      _serverProcess?.Dispose();
      _serverProcess = new Process
      {
        StartInfo = startInfo,
        EnableRaisingEvents = true
      };

      // Null Data marks the end of a stream and is skipped; stdout and stderr both feed the same
      // handler.
      _serverProcess.OutputDataReceived += (s, ea) => { if (ea.Data != null) HandleConsoleLine(ea.Data); };
      _serverProcess.ErrorDataReceived += (s, ea) => { if (ea.Data != null) HandleConsoleLine(ea.Data); };
      _serverProcess.Start();
      // These calls are only valid after Start, and they begin raising the data events wired
      // above.
      _serverProcess.BeginOutputReadLine();
      _serverProcess.BeginErrorReadLine();

      // Setup performance counters for this process
      if (_serverProcess != null)
      {
        try
        {
          // The counter instance name can differ from the process name when several processes
          // share that name, so it is looked up by process ID.
          var instanceName = GetProcessInstanceName(_serverProcess);
          _procCpuCounter = new PerformanceCounter("Process", "% Processor Time", instanceName);
          _procRamCounter = new PerformanceCounter("Process", "Working Set - Private", instanceName);
        }
        catch
        {
          // On failure the counters stay null and the server readings show placeholders.
          _procCpuCounter = null;
          _procRamCounter = null;
        }
      }
    }

    private void HandleConsoleLine(string line)
    {
      // Output events arrive on background threads, while the log writer, the collections and the
      // text box belong to the UI thread. Lines that arrive during a search are kept in _liveLines
      // for the live view.
      Dispatcher.Invoke(() =>
      {
        // Every line is saved and kept in _liveLines; during a search the displayed list and the
        // text box are left untouched.
        _logWriter?.WriteLine(line);
        _liveLines.Add(line);
        if (!_searchMode)
        {
          _allLogLines.Add(line);
          _viewSource.View.Refresh();
          UpdateLogTextBox();
        }
      });
    }
    //  ---------------------------------------------------------------
    //  Log Filtering and Search
    //  ---------------------------------------------------------------

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      // The keyword is trimmed and lower-cased, and each file line is lower-cased as well, which
      // makes the match case-insensitive.
      string keyword = FilterBox.Text.Trim().ToLowerInvariant();

      _allLogLines.Clear();

      // Every .txt file in all subfolders of Logs is scanned, including the one being written, and
      // each match gets its file name as a prefix, such as [09_30 AM.txt].
      var logsRoot = Path.Combine(Properties.Settings.Default.ServerFolder, "Logs");
      if (Directory.Exists(logsRoot) && !string.IsNullOrEmpty(keyword))
      {
        _searchMode = true;
        foreach (var file in Directory.EnumerateFiles(logsRoot, "*.txt", SearchOption.AllDirectories))
        {
          using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
          using var reader = new StreamReader(fs);
          string? lineText;
          while ((lineText = reader.ReadLine()) != null)
          {
            if (lineText.ToLowerInvariant().Contains(keyword))
            {
              _allLogLines.Add($"[{Path.GetFileName(file)}] {lineText}");
            }
          }
        }
      }
      else
      {
        // An empty or whitespace filter, or a missing Logs folder, restores the live lines
        // received since Start.
        _searchMode = false;
        foreach (var line in _liveLines)
          _allLogLines.Add(line);
      }

      _viewSource.View.Refresh();
      UpdateLogTextBox();
    }

    //  ---------------------------------------------------------------
    //  Server Commands
    //  ---------------------------------------------------------------
    private void CommandTextBox_KeyDown(object sender, KeyEventArgs e)
    {
      // Only Enter is handled here; other keys reach the text box normally.
      if (e.Key == Key.Return)
      {
        if (_serverProcess != null && !_serverProcess.HasExited)
        {
          var cmd = CommandTextBox.Text.Trim();
          if (!string.IsNullOrEmpty(cmd))
          {
            _serverProcess.StandardInput.WriteLine(cmd);
            _serverProcess.StandardInput.Flush();
            // Echoes the command with a "> " prefix into the log file and the view, just like a
            // line of server output.
            HandleConsoleLine($"> {cmd}");
            CommandTextBox.Clear();
          }
          // The key press is marked handled only while a server is running.
          e.Handled = true;
        }
      }
    }

    private void UpdateLogTextBox()
    {
      // LogTextBox should never be null here since it's initialized in InitializeComponent
      if (LogTextBox != null)
      {
        // Rebuilds the whole text from the displayed list on every call, then scrolls to the
        // newest line.
        LogTextBox.Text = String.Join(Environment.NewLine, _allLogLines);
        LogTextBox.ScrollToEnd();
      }
    }

    // ---------------------------------------------------------------
    // Performance Monitoring
    // ---------------------------------------------------------------
    private void PerfTimer_Tick(object? sender, EventArgs e)
    {
      // A failing counter leaves its value at 0 instead of stopping the tick.
      float sysCpu = 0, sysUsedRam = 0, sysTotalRam = 0;
      try
      {
        sysCpu = _cpuCounter?.NextValue() ?? 0;
      }
      catch { }
      try
      {
        // Get system available RAM and total RAM in MB, convert to GB for display
        float sysAvailRam = _ramCounter?.NextValue() ?? 0;
        // TotalPhysicalMemory is in bytes, and dividing by 1048576 gives megabytes to match the
        // available-memory counter; with 16384 MB total and 6144 MB free, used is 10240 MB, shown
        // as 10.0 / 16.0 GB.
        sysTotalRam = new ComputerInfo().TotalPhysicalMemory / (1024 * 1024); // Convert bytes to MB
        sysUsedRam = sysTotalRam - sysAvailRam;
      }
      catch { }
      SysCpuUsage.Text = $"CPU: {sysCpu:0}%";
      SysRamUsage.Text = $"RAM: {sysUsedRam / 1024.0f:0.0} / {sysTotalRam / 1024.0f:0.0} GB";

      if (_serverProcess != null && !_serverProcess.HasExited && _procCpuCounter != null && _procRamCounter != null)
      {
        float cpu = 0, ramMB = 0;
        try
        {
          // The process counter sums usage across cores, so a reading of 200 on an 8-core machine
          // becomes 25%.
          cpu = _procCpuCounter.NextValue() / _processorCount;
        }
        catch { cpu = 0; }
        try
        {
          // Private working set is reported in bytes; 524288000 bytes shows as 500 MB.
          ramMB = _procRamCounter.NextValue() / (1024f * 1024f); // Convert bytes to MB
        }
        catch { ramMB = 0; }
        SrvCpuUsage.Text = $"CPU: {cpu:0}%";
        SrvRamUsage.Text = $"RAM: {ramMB:0} MB";
      }
      else
      {
        SrvCpuUsage.Text = "CPU: --%";
        SrvRamUsage.Text = "RAM: ----MB";
      }
    }

    // Helper to find the performance counter instance name for a process
    private static string GetProcessInstanceName(Process process)
    {
      var processCategory = new PerformanceCounterCategory("Process");
      var instanceNames = processCategory.GetInstanceNames();
      string processName = Path.GetFileNameWithoutExtension(process.ProcessName);
      // Candidate instances start with the process name, such as the name followed by #1, and each
      // candidate's ID Process counter is compared with the process ID.
      foreach (var instanceName in instanceNames.Where(i => i.StartsWith(processName)))
      {
        using var counter = new PerformanceCounter("Process", "ID Process", instanceName, true);
        if (counter.RawValue == process.Id)
          return instanceName;
      }
      // Falls back to the plain process name when no instance's ID matches.
      return processName;
    }
  }
}
