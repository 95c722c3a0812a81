using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dravitix;

/// <summary>
/// Records the device in parts of PartSeconds each. Each part is filled in TempFolder and moved to
/// the chosen folder only once the engine has finished writing it.
/// </summary>
public sealed class ScreenRecorder
{
    /// <summary>Length of each recording file, in seconds.</summary>
    private const int PartSeconds = 170;

    private readonly string _serial, _folder;
    private readonly string _stem;                // "Aircade 2026-…": the part name is built from this
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private string? _current;                     // file currently being filled, in the TEMP folder
    private int _part;

    public ScreenRecorder(string serial, string folder)
    {
        _serial = serial;
        _folder = folder;
        _stem = $"Aircade {DateTime.Now:yyyy-MM-dd HH.mm.ss}";
    }

    /// <summary>
    /// Where an unfinished recording is kept: the program's own folder under the
    /// common application data folder.
    /// </summary>
    private static string TempFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Aircade").Replace('\\', '/');

    /// <summary>Begin recording, one part after another until stopped.</summary>
    public void Start() => _loop = Task.Run(LoopAsync);

    private async Task LoopAsync()
    {
        Directory.CreateDirectory(TempFolder);

        while (!_stop.IsCancellationRequested)
        {
            // Incremented before the part starts, so _part counts every part begun, including the
            // one cut short by StopAsync.
            _part++;
            // A fresh name each time: never grow the file that is already finished.
            _current = $"{TempFolder}/rec-{Environment.ProcessId}-{_part}.webm";
            await Engine.RecordStartAsync(_serial, _current);

            // 170 seconds — or until stopped.
            try { await Task.Delay(TimeSpan.FromSeconds(PartSeconds), _stop.Token); }
            catch (OperationCanceledException) { break; }

            // Reached only when a part runs its full length. A stop leaves the loop through the
            // break above, so the last part is ended in StopAsync instead.
            await EndPartAsync();
        }
    }

    /// <summary>Finishes the recording and returns the number of parts recorded.</summary>
    public async Task<int> StopAsync()
    {
        // Order matters. First cancel the delay, then wait for the loop so it is not midway
        // through starting a part, and only then end whatever part is still open.
        await _stop.CancelAsync();
        if (_loop is not null) await _loop;
        await EndPartAsync();
        return _part;   // the number of files is returned to the app
    }

    /// <summary>
    /// Tells the engine to close the current file and then waits until it stops growing
    /// — only then is it whole and can be looked at.
    /// </summary>
    private async Task EndPartAsync()
    {
        // _current is cleared before any await, so a second call finds null and returns without
        // stopping the engine twice.
        var file = _current;
        if (file is null) return;
        _current = null;

        await Engine.RecordStopAsync(_serial);

        // Close is asynchronous: the end of the file is written AFTER the call returns.
        // Hence the waiting — the file is ready only when the size stops changing.
        {
            // Starting at -1 means the first reading can never count as "unchanged". Requiring
            // size > 0 keeps waiting while the file is missing or still empty. After 40 × 250 ms
            // the move goes ahead regardless.
            var last = -1L;
            for (var i = 0; i < 40; i++)                  // up to 10 s
            {
                await Task.Delay(250);
                var size = File.Exists(file) ? new FileInfo(file).Length : 0;
                if (size > 0 && size == last) break;      // the size did not change: finished
                last = size;
            }
        }

        // The name only now: the file has sat in the temp folder without one until finished.
        var name = _part > 1 ? $"{_stem} ({_part}).webm" : $"{_stem}.webm";
        // If the engine never produced the file, nothing is moved and the part leaves no file
        // behind.
        if (File.Exists(file))
            File.Move(file, Path.Combine(_folder, name));   // into the chosen folder
    }
}

/// <summary>A connection to a running device: process, gRPC port, token and serial.</summary>
public sealed record Connection(int Pid, int GrpcPort, string Token, string Serial);

/// <summary>
/// The screen's size and its rotation — the translation from a point on the view
/// to a point on the screen, and back.
/// </summary>
public sealed record ScreenGeometry(int Width, int Height, bool Rotated = false)
{
    /// <summary>The displayed size: swapped when the screen is rotated.</summary>
    public int DisplayWidth => Rotated ? Height : Width;
    public int DisplayHeight => Rotated ? Width : Height;

    /// <summary>Where the image sits and how large it is in physical pixels.</summary>
    public (double X, double Y, double Scale) Fit(double viewWidth, double viewHeight)
    {
        // The smaller ratio makes the image fit both ways. Example: a 1080×1920 screen in a
        // 540×1200 view gives scale min(0.5, 0.625) = 0.5, an image of 540×960, and offsets (0,
        // 120).
        var scale = Math.Min(viewWidth / DisplayWidth, viewHeight / DisplayHeight);
        // Centered in the Grid, i.e. the cells trim it top/bottom or left/right.
        return ((viewWidth - DisplayWidth * scale) / 2, (viewHeight - DisplayHeight * scale) / 2, scale);
    }

    /// <summary>The point on the DISPLAYED image — clamped to 0..DisplayWidth-1.</summary>
    public (int X, int Y) DisplayPoint(double x, double y, double viewWidth, double viewHeight)
    {
        var (ox, oy, scale) = Fit(viewWidth, viewHeight);
        // Clicks in the empty margins are clamped onto the nearest edge pixel rather than falling
        // outside the screen.
        return ((int)Math.Clamp((x - ox) / scale, 0, DisplayWidth - 1),
                (int)Math.Clamp((y - oy) / scale, 0, DisplayHeight - 1));
    }

    /// <summary>
    /// Maps a point on the displayed image to a point on the engine's screen.
    /// A rotated screen turns the point by 90°.
    /// </summary>
    public (int X, int Y) EnginePoint(int x, int y)
        => Rotated ? (Width - 1 - y, x) : (x, y);   // -1: the displayed image is 0..size-1, not 0..size
}

/// <summary>Limits the speed of the drawing pipeline.</summary>
public sealed class FrameGate
{
    /// <summary>
    /// A single lock guards all fields, because ShouldDraw, Configure and TakeReceived can run on
    /// different threads.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Negative infinity makes the very first frame always pass.
    /// </summary>
    private double _lastDrawn = double.NegativeInfinity;
    private int _limit;
    private bool _hidden;
    private int _received;

    /// <param name="limit"><c>0</c> = no limit (default).</param>
    /// <param name="hidden">The program is hidden — nothing to redraw for.</param>
    public void Configure(int? limit = null, bool? hidden = null)
    {
        lock (_lock)
        {
            if (limit is { } l) _limit = l;
            if (hidden is { } h) _hidden = h;
        }
    }

    /// <summary>May this frame be drawn.</summary>
    /// <param name="now">The time in seconds — given by the tests.</param>
    public bool ShouldDraw(double? now = null)
    {
        // TickCount64 is in milliseconds, so it is divided down to seconds.
        var time = now ?? Environment.TickCount64 / 1000.0;
        lock (_lock)
        {
            // Every frame is counted, including the skipped ones, so TakeReceived reports
            // arrivals, not draws.
            _received++;
            // A hidden window is held to 1 frame per second whatever the limit is.
            var cap = _hidden ? 1 : _limit;
            // The 0.9 allows frames arriving slightly early to pass. At a cap of 30, the gap must
            // be at least 1/30 × 0.9 = 0.03 s.
            if (cap > 0 && time - _lastDrawn < 1.0 / cap * 0.9)
                return false;                     // too soon since the last one: this frame is skipped
            _lastDrawn = time;
            return true;
        }
    }

    /// <summary>How many frames arrived since the last look.</summary>
    public int TakeReceived()
    {
        lock (_lock)
        {
            var received = _received;
            _received = 0;
            return received;
        }
    }
}
