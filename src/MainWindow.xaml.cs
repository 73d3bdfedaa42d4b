/*
 * Drives a hexagonal router simulation window: a 16 ms timer feeds code lines into the simulation
 * engine, steps it with the elapsed wall-clock time, and redraws the canvas, side panel and
 * statistics on each tick. Lines come from per-channel files chosen by the user, from a synthetic
 * random generator when fewer than two channels have a source, or from the output of child
 * processes started for each channel. When process feeding is on, every batch the router flushes
 * is written back line by line to the standard input of that channel's process. Per-channel text
 * placement and rotation are kept in a small text file beside the executable and reloaded at
 * startup.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using HexSimApp.Simulation;
using Microsoft.Win32;

namespace HexSimApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created by the field initializer before the constructor body runs, so the router exists
        /// when the constructor subscribes to its flush event.
        /// </summary>
        private readonly SimulationEngine _engine = new();
        /// <summary>
        /// Assigned in the constructor; it stays stopped until Start_Click and is stopped again by
        /// Stop_Click and Reset_Click.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly Random _rnd = new();
        /// <summary>
        /// Time of the previous tick; TimerOnTick measures the step length from it, and Start_Click
        /// resets it so a pause does not become one huge step.
        /// </summary>
        private DateTime _last = DateTime.Now;

        // Dynamic text blocks for 6 channels
        private readonly TextBlock[] _channelFaceBlocks = new TextBlock[6];
        /// <summary>
        /// Side-panel views, one per router channel, refreshed from the engine by
        /// UpdateChannelViews.
        /// </summary>
        private readonly TextBlockChannelView[] _channelViewsSidePanel;

        // Per-channel transform & rotation
        private readonly double[] _faceTangentialShift = new double[6];
        /// <summary>
        /// Extra distance of each face text from its edge, added to BaseRadialOffset; set by the Y
        /// slider.
        /// </summary>
        private readonly double[] _faceRadialShift = new double[6];
        /// <summary>
        /// Extra rotation in degrees for each face text, stepped by 60 in RotateChannel_Click and
        /// kept in 0 to 300.
        /// </summary>
        private readonly double[] _faceRotOffset = new double[6];
        /// <summary>
        /// Layout file with one "tangential;radial;rotation" line per channel, read and written
        /// with the invariant culture.
        /// </summary>
        private readonly string _layoutFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "channel_layout.txt");
        /// <summary>
        /// Nothing in this class sets this to true, so Redraw only draws the pending-lines grid
        /// when it is changed here.
        /// </summary>
        private bool _showPattern = false;

        // Geometry
        private double _cx, _cy;
        /// <summary>
        /// Vertex distance of the fixed outer hexagon; face texts are placed relative to its edges.
        /// </summary>
        private const double OuterRadius = 200.0;
        /// <summary>
        /// Vertex distance of the rotating inner hexagon; facet numbers are placed relative to it.
        /// </summary>
        private const double InnerRadius = 140.0;
        private const double BaseRadialOffset = 30.0;
        /// <summary>
        /// Maximum number of recent channel lines shown on each hex face.
        /// </summary>
        private const int FaceLinesToShow = 20;

        /// <summary>
        /// Set whenever a transform or rotation changes; the Closing handler saves the layout only
        /// while it is still set.
        /// </summary>
        private bool _layoutDirty;
        /// <summary>
        /// Guards the event handlers that XAML can fire during InitializeComponent, before the
        /// arrays and canvas centre are ready.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// True once at least two channels have a source, see ReevaluateInputsLoaded; it switches
        /// the tick between file feeding and the synthetic generator.
        /// </summary>
        private bool _inputsLoaded;
        private bool _consolesInitialized; // spuštěné konzole
        private bool _feedFromProcesses = false; // doručovat flush dávky procesům na stdin

        // Incremental feed support per channel
        private readonly List<string>[] _channelSourceLines = new List<string>[6];
        /// <summary>
        /// Next line to feed from each channel's source list; it wraps to zero only when the cycle
        /// box is checked.
        /// </summary>
        private readonly int[] _channelLineIndices = new int[6];
        private readonly bool[] _channelUsed = new bool[6]; // true pokud má kanál validní zdroj
        /// <summary>
        /// Keeps counting up so the synthetic lines go to channels 0 to 5 in turn.
        /// </summary>
        private int _syntheticCounter = 0; // used when no external inputs (synthetic generator path)
        // Running external console processes
        private readonly Process?[] _channelProcesses = new Process?[6];
        /// <summary>
        /// Collects each process's output and status lines; appended from process event threads, so
        /// every access takes _procLock.
        /// </summary>
        private readonly StringBuilder[] _channelProcessBuffers = new StringBuilder[6];
        private readonly object _procLock = new();
        /// <summary>
        /// Full path of the file chosen for each channel, used to start its process.
        /// </summary>
        private readonly string[] _channelSourceFullPaths = new string[6];
        private bool _suppressTransformEvents; // potlačení ValueChanged v handlerech

        /// <summary>
        /// Order matters: _initialized is set only after the centre, face blocks and layout exist,
        /// so earlier XAML events return early, and the selector handler is then called directly to
        /// load the sliders for channel 0.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _timer.Tick += TimerOnTick;

            _channelViewsSidePanel = Enumerable.Range(0, 6).Select(i => new TextBlockChannelView(i)).ToArray();
            foreach (var v in _channelViewsSidePanel) ChannelsPanel.Children.Add(v.Block);

            // When the canvas is resized the centre is recomputed, and the picture is redrawn once
            // setup is finished, so the hexagon stays in the middle.
            HexCanvas.SizeChanged += (_, __) =>
            {
                UpdateCenter();
                if (_initialized) Redraw();
            };
            UpdateCenter();
            InitFaceBlocks();
            LoadLayout();
            _initialized = true;

            ChannelSelector.SelectedIndex = 0;
            ChannelSelector_SelectionChanged(null, null);
            Redraw();

            // On close, unsaved layout changes are written and every child process is killed so
            // none outlives the window.
            this.Closing += (_, __) =>
            {
                if (_layoutDirty) SaveLayout();
                StopAllProcesses();
            };

            // Inicializace pomocných polí
            for (int i = 0; i < 6; i++)
            {
                _channelSourceLines[i] = new List<string>();
                _channelProcessBuffers[i] = new StringBuilder();
            }

            // Napojení na doručené dávky z routeru
            _engine.Router.FlushCompleted += OnFlushDelivered;
        }

        /// <summary>
        /// Runs for each batch the router flushes; the lines reach a process only after
        /// InitConsoles_Click has turned feeding on and before Reset_Click turns it off again.
        /// Because process output is also enqueued on its channel, a process can receive its own
        /// output lines back.
        /// </summary>
        private void OnFlushDelivered(MechanicalHexRouter.RouterStats stats, CodeLine[] batch)
        {
            if (!_feedFromProcesses) return;
            // Doruč každý řádek do příslušného procesu jako stdin
            for (int i = 0; i < batch.Length; i++)
            {
                var line = batch[i];
                // Lines with a channel outside 0 to 5 have no process slot and are dropped.
                if (line.ChannelIndex < 0 || line.ChannelIndex >= _channelProcesses.Length) continue;
                var proc = _channelProcesses[line.ChannelIndex];
                if (proc == null || proc.HasExited) continue;
                // .cmd and .bat processes run without redirected input, so their lines are skipped
                // here.
                if (proc.StartInfo.RedirectStandardInput)
                {
                    // A write to a process that is closing can throw; the error is swallowed so
                    // the rest of the batch is still delivered.
                    try { proc.StandardInput.WriteLine(line.Content); } catch { }
                }
            }
        }

        private void InitFaceBlocks()
        {
            for (int i = 0; i < 6; i++)
            {
                _channelFaceBlocks[i] = new TextBlock
                {
                    Foreground = Brushes.Goldenrod,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Width = 120,
                    Text = $"Ch {i}"
                };
            }
        }

        /// <summary>
        /// Reads at most the first six lines. A line such as "10;-5;60" sets channel shifts 10 and
        /// -5 and rotation 60; a line with fewer than three fields or a number that does not parse
        /// leaves that channel's values unchanged.
        /// </summary>
        private void LoadLayout()
        {
            try
            {
                if (!File.Exists(_layoutFile)) return;
                var lines = File.ReadAllLines(_layoutFile);
                for (int i = 0; i < 6 && i < lines.Length; i++)
                {
                    var parts = lines[i].Split(';');
                    if (parts.Length >= 3 &&
                        double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var t) &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) &&
                        double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var rot))
                    {
                        _faceTangentialShift[i] = t;
                        _faceRadialShift[i] = r;
                        _faceRotOffset[i] = rot;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error only goes to the debug output; the layout then keeps whatever
                // values were set before the error.
                Debug.WriteLine($"LoadLayout error: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes all six channels, one "t;r;rot" line each, in the format LoadLayout reads; the
        /// dirty flag is cleared only if the write succeeds.
        /// </summary>
        private void SaveLayout()
        {
            try
            {
                var lines = Enumerable.Range(0, 6).Select(i =>
                    string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}",
                        _faceTangentialShift[i], _faceRadialShift[i], _faceRotOffset[i])).ToArray();
                File.WriteAllLines(_layoutFile, lines);
                _layoutDirty = false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"SaveLayout error: {ex.Message}");
            }
        }

        /// <summary>
        /// Before the canvas has been measured its actual size is 0, so the centre falls back to
        /// (250, 250).
        /// </summary>
        private void UpdateCenter()
        {
            _cx = HexCanvas.ActualWidth > 0 ? HexCanvas.ActualWidth / 2.0 : 250;
            _cy = HexCanvas.ActualHeight > 0 ? HexCanvas.ActualHeight / 2.0 : 250;
        }

        /// <summary>
        /// Needs at least two channels with sources. Old processes are killed and their buffers
        /// emptied before new ones start, and feeding is switched on first so no flush is lost
        /// between starting processes.
        /// </summary>
        private void InitConsoles_Click(object sender, RoutedEventArgs e)
        {
            if (!_inputsLoaded)
            {
                MessageBox.Show("Nejdrive vyberte alespon 2 soubory (2 kanaly).", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Zastav předchozí procesy
            StopAllProcesses();
            lock (_procLock) for (int i = 0; i < 6; i++) _channelProcessBuffers[i].Clear();
            _feedFromProcesses = true; // od startu procesů doručovat flush dávky na jejich stdin
            for (int ch = 0; ch < 6; ch++)
            {
                // Only channels that have a chosen file get a process.
                if (!_channelUsed[ch]) continue;
                StartProcessForChannel(ch);
            }
            _consolesInitialized = true;
            MessageBox.Show("Procesy spusteny – cekaji na vstup z flush cyklu.", "Init", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Picks the program to run from the file extension; .py, .ps1 and .js need an interpreter
        /// found on the path. Any failure is reported as a status line on that channel instead of
        /// throwing.
        /// </summary>
        private void StartProcessForChannel(int ch)
        {
            string? fileNameText = GetChannelFileNameText(ch);
            // The channel must still show a file name and its full path must exist on disk;
            // otherwise nothing starts.
            if (string.IsNullOrEmpty(fileNameText)) return;
            string? fullPath = _channelSourceFullPaths[ch];
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return;
            string ext = System.IO.Path.GetExtension(fullPath).ToLowerInvariant();
            string? exe;
            string args;
            bool usesRedirectedInput = false;
            if (ext == ".py")
            {
                exe = ResolvePython();
                if (exe == null)
                {
                    AppendProcessLine(ch, "Python interpreter nenalezen (PATH).");
                    return;
                }
                // The path is quoted so spaces in it stay one argument.
                args = $"\"{fullPath}\"";
                usesRedirectedInput = true;
            }
            else if (ext == ".cmd" || ext == ".bat")
            {
                exe = "cmd.exe";
                args = $"/c \"{fullPath}\"";
                usesRedirectedInput = false; // cmd by obvykle nečetl stdin v interaktivní podobě – drž se výstupních řádků
            }
            else if (ext == ".exe")
            {
                exe = fullPath;
                args = string.Empty;
                usesRedirectedInput = true; // předpokládáme, že program umí číst ze stdin
            }
            else if (ext == ".ps1")
            {
                exe = ResolvePowerShell();
                if (exe == null)
                {
                    AppendProcessLine(ch, "PowerShell nenalezen (powershell/pwsh).");
                    return;
                }
                args = $"-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"{fullPath}\"";
                usesRedirectedInput = true;
            }
            else if (ext == ".js")
            {
                exe = ResolveNode();
                if (exe == null)
                {
                    AppendProcessLine(ch, "Node.js (node) nenalezen.");
                    return;
                }
                args = $"\"{fullPath}\"";
                usesRedirectedInput = true;
            }
            else
            {
                AppendProcessLine(ch, $"Nepodporovana pripona: {ext}");
                return;
            }
            try
            {
                // Output and error are always redirected so they can be captured; input is
                // redirected only for types that get flush batches.
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = usesRedirectedInput,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                // EnableRaisingEvents is needed for the Exited event to fire.
                var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // These handlers run on threads other than the UI thread; AppendProcessLine moves
                // the work to the dispatcher. A null Data marks the end of the stream and is
                // ignored.
                proc.OutputDataReceived += (s, ev) => { if (ev.Data is not null) AppendProcessLine(ch, ev.Data); };
                proc.ErrorDataReceived += (s, ev) => { if (ev.Data is not null) AppendProcessLine(ch, "ERR: " + ev.Data); };
                proc.Exited += (s, ev) => AppendProcessLine(ch, $"<proces ukoncen> (ExitCode={proc.ExitCode})");
                if (proc.Start())
                {
                    // Asynchronous reading must begin after Start, or the output events never
                    // fire.
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                    _channelProcesses[ch] = proc;
                    AppendProcessLine(ch, $"[START] {exe} {args}");
                    // Procesy bez přesměrovaného stdin flush event přeskočí.
                }
                else
                {
                    AppendProcessLine(ch, "Proces neodstartoval.");
                }
            }
            catch (Exception ex)
            {
                AppendProcessLine(ch, "Start error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first of python, python3 or py that answers a version query, or null.
        /// </summary>
        private string? ResolvePython()
        {
            // Zkus nejprve "python", pak "python3", pak 'py'
            string[] candidates = { "python", "python3", "py" };
            return ResolveSimpleExecutable(candidates, "--version");
        }

        private string? ResolvePowerShell()
        {
            string[] candidates = { "pwsh", "powershell" };
            // A PowerShell command that prints a text is used as the probe because it ends at
            // once.
            return ResolveSimpleExecutable(candidates, "-NoLogo -NoProfile -Command \"Write-Output PSVersion\"");
        }

        private string? ResolveNode()
        {
            string[] candidates = { "node" };
            return ResolveSimpleExecutable(candidates, "--version");
        }

        /// <summary>
        /// Tries each name in order by starting it with the probe arguments and waiting up to 1.5
        /// s. A name counts as available if the probe exits with 0 or 1 or is still running after
        /// the wait; a name that cannot be started throws and the next one is tried.
        /// </summary>
        private string? ResolveSimpleExecutable(string[] names, string args)
        {
            foreach (var n in names)
            {
                try
                {
                    var pi = new ProcessStartInfo(n, args)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                    using var p = new Process { StartInfo = pi };
                    if (p.Start())
                    {
                        p.WaitForExit(1500);
                        // A probe still running after 1.5 s counts as present and is killed before
                        // the name is returned.
                        if (!p.HasExited || p.ExitCode == 0 || p.ExitCode == 1) // 1: některé vypisují help a exit 1
                        {
                            if (!p.HasExited) p.Kill(); // ukončit běžící sondu
                            return n; // dostupný
                        }
                    }
                }
                catch { /* ignore */ }
            }
            return null;
        }

        /// <summary>
        /// Called from process event threads and from the UI thread. The buffer append happens
        /// under the lock; the engine enqueue and view refresh are posted to the UI dispatcher so
        /// the engine is only touched from the UI thread.
        /// </summary>
        private void AppendProcessLine(int ch, string line)
        {
            lock (_procLock)
            {
                _channelProcessBuffers[ch].AppendLine(line);
                // Předat řádek enginu na UI vlákně
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _engine.Enqueue(new CodeLine(line, ch));
                    UpdateChannelViews();
                }));
            }
        }

        /// <summary>
        /// Returns the shown file name for channel 0 to 5 and null for any other index.
        /// </summary>
        private string? GetChannelFileNameText(int ch) => ch switch
        {
            0 => FileNameCh0.Text,
            1 => FileNameCh1.Text,
            2 => FileNameCh2.Text,
            3 => FileNameCh3.Text,
            4 => FileNameCh4.Text,
            5 => FileNameCh5.Text,
            _ => null
        };

        /// <summary>
        /// Only blocks starting when files are loaded but no processes were started; with no files
        /// loaded the simulation runs on synthetic lines.
        /// </summary>
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            if (!_consolesInitialized && _inputsLoaded)
            {
                MessageBox.Show("Nejprve klikni na 'Init konzole'.", "Upozorneni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Slider values are copied into the engine only here, so moving them while running
            // takes effect at the next start.
            _engine.Physics.BaseTorque = TorqueSlider.Value;
            _engine.Physics.Inertia = InertiaSlider.Value;
            _engine.SpeedMultiplier = SpeedSlider.Value;
            _last = DateTime.Now;
            _timer.Start();
        }

        private void Stop_Click(object sender, RoutedEventArgs e) => _timer.Stop();

        /// <summary>
        /// Feeding is turned off before the processes are killed, then the engine and all channel
        /// sources, indices, paths and buffers are cleared so the window returns to the synthetic
        /// mode.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            _feedFromProcesses = false;
            _timer.Stop();
            StopAllProcesses();
            _engine.Reset();
            for (int i = 0; i < 6; i++)
            {
                _channelSourceLines[i].Clear();
                _channelLineIndices[i] = 0;
                _channelUsed[i] = false;
                _channelSourceFullPaths[i] = null;
                lock (_procLock) _channelProcessBuffers[i].Clear();
            }
            FileNameCh0.Text = FileNameCh1.Text = FileNameCh2.Text = FileNameCh3.Text = FileNameCh4.Text = FileNameCh5.Text = string.Empty;
            _inputsLoaded = false;
            _consolesInitialized = false;
            Redraw();
            UpdateStats();
        }

        /// <summary>
        /// Kills each running process and disposes it; an error on one slot is swallowed so the
        /// remaining slots are still stopped and cleared.
        /// </summary>
        private void StopAllProcesses()
        {
            for (int i = 0; i < 6; i++)
            {
                try
                {
                    var p = _channelProcesses[i];
                    if (p is { HasExited: false }) p.Kill();
                    p?.Dispose();
                }
                catch { }
                _channelProcesses[i] = null;
            }
        }

        /// <summary>
        /// dt is real elapsed time; with a 16 ms interval it is about 0.016, but a stalled UI
        /// thread yields one longer step.
        /// </summary>
        private void TimerOnTick(object? sender, EventArgs e)
        {
            UpdateCenter();
            var now = DateTime.Now;
            var dt = (now - _last).TotalSeconds;
            _last = now;
            if (_inputsLoaded)
            {
                FeedFromUserSources();
            }
            else
            {
                // Pokud nejsou načtené vstupy, generujeme syntetický zdroj
                if (_rnd.NextDouble() < 0.7)
                {
                    int len = _rnd.Next(5, 40);
                    var content = new string(Enumerable.Range(0, len).Select(_ => (char)('a' + _rnd.Next(0, 26))).ToArray());
                    // Round-robin kanály pro syntetiku
                    int ch = _syntheticCounter % 6;
                    _syntheticCounter++;
                    _engine.Enqueue(new CodeLine(content, ch));
                }
            }

            // Lines are queued before the step so this tick's input takes part in it.
            _engine.Step(dt);
            UpdateChannelViews();
            Redraw();
            UpdateStats();
        }

        /// <summary>
        /// Feeds at most one line per used channel each tick. Channels whose file was not read as
        /// text (.exe, .cmd, .bat) have an empty list and get lines only from their process output.
        /// </summary>
        private void FeedFromUserSources()
        {
            // With the warm-up box checked, nothing is fed until the router has counted two
            // rotations.
            if (WarmupSkipCheck?.IsChecked == true && _engine.Router.RotationCount < 2)
                return; // přeskočit první dvě rotace
            for (int ch = 0; ch < 6; ch++)
            {
                if (!_channelUsed[ch]) continue;
                var src = _channelSourceLines[ch];
                if (src.Count == 0) continue;
                int idx = _channelLineIndices[ch];
                // A channel at the end of its list restarts from the first line when cycling is
                // on; otherwise it stays silent.
                if (idx >= src.Count)
                {
                    if (CycleCheck?.IsChecked == true)
                    {
                        _channelLineIndices[ch] = 0;
                        idx = 0;
                    }
                    else continue;
                }
                var content = src[idx];
                // The index is advanced before the enqueue, so each line is fed once per pass.
                _channelLineIndices[ch]++;
                _engine.Enqueue(new CodeLine(content, ch));
            }
        }

        /// <summary>
        /// Takes one snapshot so all the figures shown belong to the same moment; facets marked
        /// staged get a [STAGED] tag.
        /// </summary>
        private void UpdateStats()
        {
            var s = _engine.Router.Snapshot();
            if (StatsText is not null)
            {
                StatsText.Text = $"Pending: {s.PendingLines}\n"
                               + $"Work: {s.Work:F1} (peak {s.PeakWork:F1})\n"
                               + $"Flushes: {s.FlushCount}  Delivered: {s.DeliveredLines}  AvgLatency: {s.AvgLatencySeconds:F3}s\n"
                               + string.Join("\n", s.Facets.Select(f => $"F{f.Index}: C={f.Captures} Sl={f.Slips} Mi={f.Misses} {(f.Staged ? "[STAGED]" : "")}"));
            }
        }

        private void UpdateChannelViews()
        {
            for (int i = 0; i < 6; i++)
                _channelViewsSidePanel[i].Update(_engine.Router.Channels[i]);
        }

        /// <summary>
        /// Rebuilds the whole canvas on each call: fixed outer hexagon, inner hexagon and arm
        /// turned by the router angle (radians converted to degrees for the transform), facet
        /// numbers, the optional grid, then the face texts on top.
        /// </summary>
        private void Redraw()
        {
            HexCanvas.Children.Clear();
            var outer = CreateHexagon(_cx, _cy, OuterRadius, Brushes.DimGray, Brushes.Gray, 3);
            HexCanvas.Children.Add(outer);
            double rotDeg = _engine.Router.Angle * 180.0 / Math.PI;
            var inner = CreateHexagon(_cx, _cy, InnerRadius, Brushes.Transparent, Brushes.Goldenrod, 2, rotDeg);
            HexCanvas.Children.Add(inner);

            // A 120 px circle is centred by shifting its top-left corner by half its size.
            var core = new Ellipse { Width = 120, Height = 120, Stroke = Brushes.White, StrokeThickness = 2 };
            Canvas.SetLeft(core, _cx - 60);
            Canvas.SetTop(core, _cy - 60);
            HexCanvas.Children.Add(core);
            var arm = new Line
            {
                X1 = _cx,
                Y1 = _cy,
                X2 = _cx + 60 * Math.Cos(_engine.Router.Angle),
                Y2 = _cy + 60 * Math.Sin(_engine.Router.Angle),
                Stroke = Brushes.Orange,
                StrokeThickness = 3
            };
            HexCanvas.Children.Add(arm);

            DrawFacetLabels();
            if (_showPattern)
            {
                DrawPrimaryPatternInSquare(160); // menší plocha pro lepší viditelnost mezer
            }
            DrawChannelTexts();
        }

        // Vykreslení pouze primárního patternu uvnitř jednoho čtverce s mezerami a přechody barev.
        private void DrawPrimaryPatternInSquare(double squareSize)
        {
            // With a 160 px square and 14 px cells this gives 11 columns and 11 rows, so 121
            // cells; only the first min(pending, 121) cells get the filled inner square.
            var stats = _engine.Router.Snapshot();
            int pending = stats.PendingLines;
            double startX = _cx - squareSize / 2;
            double startY = _cy - squareSize / 2;
            double cell = 14; // ostré mezery mezi bloky
            int columns = (int)(squareSize / cell);
            if (columns < 1) columns = 1;
            int rows = (int)(squareSize / cell);
            int maxCells = rows * columns;
            for (int i = 0; i < maxCells; i++)
            {
                int r = i / columns;
                int c = i % columns;
                double x = startX + c * cell;
                double y = startY + r * cell;
                // Cell colours repeat through the six channel colours by cell index, not by the
                // channel of the pending line.
                int chIdx = i % 6; // dynamické přechody kanálů
                var baseRect = new Rectangle
                {
                    Width = cell - 2,
                    Height = cell - 2,
                    Fill = ChannelColor(chIdx),
                    Stroke = Brushes.Black,
                    StrokeThickness = .25,
                    Opacity = 0.25
                };
                // The 1 px inset and the 2 px smaller size leave the gaps between cells; the
                // filled square sits 1 px further in.
                Canvas.SetLeft(baseRect, x + 1);
                Canvas.SetTop(baseRect, y + 1);
                HexCanvas.Children.Add(baseRect);
                if (i < pending)
                {
                    var fillRect = new Rectangle
                    {
                        Width = cell - 4,
                        Height = cell - 4,
                        Fill = ChannelColor(chIdx),
                        Stroke = Brushes.Black,
                        StrokeThickness = 0.5,
                        Opacity = 0.9
                    };
                    Canvas.SetLeft(fillRect, x + 2);
                    Canvas.SetTop(fillRect, y + 2);
                    HexCanvas.Children.Add(fillRect);
                }
            }
        }

        /// <summary>
        /// Builds a closed six-point path with the first vertex straight above the centre; a
        /// non-zero rotation turns it about the same centre.
        /// </summary>
        private Shape CreateHexagon(double cx, double cy, double radius, Brush fill, Brush stroke, double thickness,
            double rotateDeg = 0)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                for (int i = 0; i < 6; i++)
                {
                    double angle = (Math.PI / 3) * i - Math.PI / 2; // pointy top
                    double x = cx + radius * Math.Cos(angle);
                    double y = cy + radius * Math.Sin(angle);
                    if (i == 0) ctx.BeginFigure(new Point(x, y), true, true);
                    else ctx.LineTo(new Point(x, y), true, false);
                }
            }

            // The geometry is frozen because it is never changed after building.
            geo.Freeze();
            var path = new System.Windows.Shapes.Path { Data = geo, Stroke = stroke, StrokeThickness = thickness, Fill = fill };
            if (rotateDeg != 0)
                path.RenderTransform = new RotateTransform(rotateDeg, cx, cy);
            return path;
        }

        /// <summary>
        /// Labels sit at 0, 60, 120 degrees and so on, which are the edge-midpoint directions of
        /// the unrotated hexagons: a blue number 212 px out, beyond the outer hexagon, and a gold
        /// one 130 px out, just inside the inner one; the small offsets roughly centre the text.
        /// </summary>
        private void DrawFacetLabels()
        {
            for (int i = 0; i < 6; i++)
            {
                double ang = (Math.PI / 3) * i;
                double r = InnerRadius + 72;
                double x = _cx + r * Math.Cos(ang);
                double y = _cy + r * Math.Sin(ang);
                var tb = new TextBlock
                {
                    Text = i.ToString(),
                    Foreground = Brushes.LightSkyBlue,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold
                };
                Canvas.SetLeft(tb, x - 8);
                Canvas.SetTop(tb, y - 8);
                HexCanvas.Children.Add(tb);

                double r2 = InnerRadius - 10;
                double xx = _cx + r2 * Math.Cos(ang);
                double yy = _cy + r2 * Math.Sin(ang);
                var tb2 = new TextBlock { Text = i.ToString(), Foreground = Brushes.Goldenrod, FontSize = 12 };
                Canvas.SetLeft(tb2, xx - 6);
                Canvas.SetTop(tb2, yy - 6);
                HexCanvas.Children.Add(tb2);
            }
        }

        /// <summary>
        /// Fixed colour per channel 0 to 5, white for any other index.
        /// </summary>
        private Brush ChannelColor(int idx) => idx switch
        {
            0 => Brushes.LightCoral,
            1 => Brushes.LightGreen,
            2 => Brushes.LightBlue,
            3 => Brushes.Khaki,
            4 => Brushes.Plum,
            5 => Brushes.Orange,
            _ => Brushes.White
        };

        /// <summary>
        /// Channel ch is drawn on the outer edge between vertices ch and ch+1; its midpoint lies
        /// about 173 px from the centre, and the text is moved out by 30 px plus the radial shift
        /// and along the edge by the tangential shift.
        /// </summary>
        private void DrawChannelTexts()
        {
            Point[] vertices = new Point[6];
            for (int i = 0; i < 6; i++)
            {
                double ang = (Math.PI / 3) * i - Math.PI / 2;
                vertices[i] = new Point(_cx + OuterRadius * Math.Cos(ang), _cy + OuterRadius * Math.Sin(ang));
            }

            for (int ch = 0; ch < 6; ch++)
            {
                var v0 = vertices[(ch + 1) % 6];
                var v1 = vertices[ch];
                var mid = new Point((v0.X + v1.X) / 2, (v0.Y + v1.Y) / 2);
                var outward = mid - new Point(_cx, _cy);
                outward.Normalize();
                var tangential = new Vector(-outward.Y, outward.X);

                double radialOffset = BaseRadialOffset + _faceRadialShift[ch];
                double tanOffset = _faceTangentialShift[ch];
                var basePos = mid + outward * radialOffset + tangential * tanOffset;

                var tb = _channelFaceBlocks[ch];
                var channelObj = _engine.Router.Channels[ch];
                // Takes the last 20 lines and reverses them so the newest line is at the top.
                tb.Text = string.Join("\n", channelObj.Lines.Skip(Math.Max(0, channelObj.Lines.Count - FaceLinesToShow)).Take(FaceLinesToShow).Reverse().Select(l => l.Content));

                // Turns the text to run along its edge, then folds the angle into -90 to 90 so it
                // never reads upside down. Channel 0 faces -60 degrees, giving 30; channel 2 faces
                // 60 degrees, giving 150, which folds to -30.
                double rad = Math.Atan2(outward.Y, outward.X);
                double deg = rad * 180.0 / Math.PI;
                double keepSideways = deg + 90.0;
                double normalized = (keepSideways + 540.0) % 360.0 - 180.0;
                if (normalized > 90) normalized -= 180; else if (normalized < -90) normalized += 180;
                normalized += _faceRotOffset[ch];
                // The rotation is about the block's top-left corner, not its centre.
                tb.RenderTransform = new RotateTransform(normalized, 0, 0);

                // The 120 px wide block is centred horizontally on the anchor and placed 60 px
                // above it.
                Canvas.SetLeft(tb, basePos.X - tb.Width / 2);
                Canvas.SetTop(tb, basePos.Y - 60);
                HexCanvas.Children.Add(tb);
            }
        }

        /// <summary>
        /// Copies the selected channel's shifts into the sliders with events suppressed, so
        /// ChannelTransformChanged does not write them back and save the layout.
        /// </summary>
        private void ChannelSelector_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!_initialized) return;
            if (ChannelSelector.SelectedIndex < 0) return;
            int idx = ChannelSelector.SelectedIndex;
            _suppressTransformEvents = true;
            ChannelXSlider.Value = _faceTangentialShift[idx];
            ChannelYSlider.Value = _faceRadialShift[idx];
            _suppressTransformEvents = false;
        }

        /// <summary>
        /// Every slider movement writes both slider values to the selected channel and saves the
        /// layout file at once.
        /// </summary>
        private void ChannelTransformChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_initialized) return;      // předčasné vyvolání během InitializeComponent
            if (_suppressTransformEvents) return; // nastavujeme programově
            if (ChannelSelector.SelectedIndex < 0) return;
            int idx = ChannelSelector.SelectedIndex;
            _faceTangentialShift[idx] = ChannelXSlider.Value;
            _faceRadialShift[idx] = ChannelYSlider.Value;
            _layoutDirty = true;
            SaveLayout();
            Redraw();
        }

        private void RotateChannel_Click(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            if (ChannelSelector.SelectedIndex < 0) return;
            int idx = ChannelSelector.SelectedIndex;
            // Steps by 60 degrees and wraps, so 300 becomes 0.
            _faceRotOffset[idx] = (_faceRotOffset[idx] + 60) % 360;
            _layoutDirty = true;
            SaveLayout();
            Redraw();
        }

        /// <summary>
        /// The button's Tag gives the channel number as a string or int, for example "3" becomes 3.
        /// Any chosen file marks the channel as used; text-like files are also read into its feed
        /// list, while other files only keep their path for starting a process.
        /// </summary>
        private void ChannelFileSelect_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
			if (btn.Tag is not string && btn.Tag is not int) return;
            int channel = Convert.ToInt32(btn.Tag);
            var dlg = new OpenFileDialog
            {
                Title = $"Vyber soubor pro kanal {channel}",
                Multiselect = false,
                Filter = "Skripty|*.py;*.cmd;*.bat;*.exe;*.ps1;*.js|Vsechny soubory|*.*"
            };
            if (dlg.ShowDialog(this) == true)
            {
                try
                {
                    var ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
                    // Při přepnutí souboru nejprve vymazat stará data
                    _channelSourceLines[channel].Clear();
                    if (ext == ".py" || ext == ".txt" || ext == ".cs" || ext == ".log" || ext == ".ps1" || ext == ".js")
                    {
                        // Textový soubor čteme rovnou
                        try
                        {
                            var lines = File.ReadAllLines(dlg.FileName);
                            // Blank lines are dropped and the rest trimmed, so every fed line has
                            // visible content.
                            foreach (var l in lines) if (!string.IsNullOrWhiteSpace(l)) _channelSourceLines[channel].Add(l.Trim());
                        }
                        catch { }
                    }
                    // Feeding restarts from the first line of the new file.
                    _channelLineIndices[channel] = 0;
                    _channelUsed[channel] = true; // i pokud je to .exe, budeme ho spouštět a sbírat výstupy
                    _channelSourceFullPaths[channel] = dlg.FileName;
                    SetChannelFileName(channel, System.IO.Path.GetFileName(dlg.FileName));
                    ReevaluateInputsLoaded();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Read file error: " + ex.Message);
                }
            }
        }

        private void SetChannelFileName(int ch, string name)
        {
            switch (ch)
            {
                case 0: FileNameCh0.Text = name; break;
                case 1: FileNameCh1.Text = name; break;
                case 2: FileNameCh2.Text = name; break;
                case 3: FileNameCh3.Text = name; break;
                case 4: FileNameCh4.Text = name; break;
                case 5: FileNameCh5.Text = name; break;
            }
        }

        /// <summary>
        /// Two or more channels with a file switch the tick from synthetic lines to file feeding.
        /// </summary>
        private void ReevaluateInputsLoaded()
        {
            int count = _channelUsed.Count(u => u);
            _inputsLoaded = count >= 2;
        }
    }
}
