namespace Dravitix;

/// <summary>파일을 독점으로 열어 거는 잠금. 쥔 프로세스의 pid는 옆의 .pid 파일에 적는다.</summary>
public sealed class FileLock : IDisposable
{
    private readonly FileStream stream;

    private FileLock(FileStream stream)
    {
        this.stream = stream;
    }

    public void Dispose()
    {
        // Closing the stream releases the lock; the .pid file is left behind.
        stream.Dispose();
    }

    /// <summary>기기 하나에 거는 잠금 파일.</summary>
    public static string PathFor(string id, string dataDir) => Path.Combine(dataDir, "locks", id + ".lock");

    /// <summary>관리자 잠금 파일.</summary>
    public static string ManagerPath(string dataDir) => Path.Combine(dataDir, "locks", ".manager.lock");

    /// <summary>포트 하나에 거는 잠금 파일.</summary>
    public static string PortPath(int port, string dataDir) => Path.Combine(dataDir, "locks", $".port-{port}.lock");

    /// <summary>잠금을 쥔 프로세스의 pid를 적는 파일.</summary>
    public static string PidPath(string lockPath) => Path.ChangeExtension(lockPath, ".pid");

    /// <summary>기기를 끄라는 요청을 담는 꼬리표 파일.</summary>
    public static string StopRequestPath(string id, string dataDir) => Path.Combine(dataDir, "locks", id + ".stop");

    /// <summary>요청을 가져가면서 치운다.</summary>
    public static bool TakeStopRequest(string id, string dataDir)
    {
        var path = StopRequestPath(id, dataDir);
        if (!File.Exists(path))
        {
            return false;
        }

        // A failed delete still counts as taken, so the same request may be seen again next poll.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return true;
    }

    /// <summary>파일을 독점으로 열고 pid를 적는다. wait 동안(기본 250ms) 50ms마다 다시 시도하고, 끝내 못 얻으면 null.</summary>
    public static FileLock? TryAcquire(string path, TimeSpan? wait = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Wait defaults to 250 ms; TimeSpan.Zero gives exactly one attempt.
        var deadline = DateTime.UtcNow + (wait ?? TimeSpan.FromMilliseconds(250));
        while (true)
        {
            try
            {
                // OpenOrCreate plus FileShare.None is the lock itself: any other open fails with
                // IOException while this stream lives.
                var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // A failure to write the pid does not fail the lock; Holder then returns null or a
                // stale pid.
                try { File.WriteAllText(PidPath(path), Environment.ProcessId.ToString()); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                return new FileLock(stream);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            if (DateTime.UtcNow >= deadline)
            {
                return null;
            }

            Thread.Sleep(50);
        }
    }

    /// <summary>누가 쥐고 있는지. 파일이 없으면 false.</summary>
    public static bool IsHeld(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            // A successful open here means nobody holds the lock, and disposing the stream frees
            // it at once.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>잠금을 쥔 프로세스의 pid. 쥔 쪽이 없거나 pid 파일을 읽지 못하면 null.</summary>
    public static int? Holder(string path)
    {
        if (!IsHeld(path))
        {
            return null;
        }

        // The pid file may lag or be stale; it is only read once IsHeld has confirmed a holder.
        try { return int.TryParse(File.ReadAllText(PidPath(path)), out var pid) ? pid : null; }
        catch (IOException) { return null; }
    }
}
