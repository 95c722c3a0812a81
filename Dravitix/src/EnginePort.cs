using System.Net;
using System.Net.Sockets;

namespace Dravitix;

/// <summary>엔진이 쓸 로컬 포트를 고르고 잠금으로 예약한다.</summary>
public static class EnginePort
{
    /// <summary>로컬 포트가 비어 있는지. 루프백에서 잠깐 열어 보고 닫는다.</summary>
    public static bool IsFree(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            // Start throws SocketException if the port is bound. The port can be taken again
            // between this check and real use; the file lock only guards against other users of
            // this data folder.
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>first부터 100개 안에서 비어 있고 잠금도 얻은 첫 포트. 받은 잠금은 호출부가 푼다.</summary>
    public static (int Port, FileLock Lock)? Reserve(string dataDir, int first = 8554)
    {
        // The default covers 8554 through 8653.
        for (var candidate = first; candidate < first + 100; candidate++)
        {
            if (!IsFree(candidate))
            {
                continue;
            }

            var lockPath = FileLock.PortPath(candidate, dataDir);
            // Zero wait makes a busy port's lock fail at once so the scan moves on.
            var portLock = FileLock.TryAcquire(lockPath, TimeSpan.Zero);
            if (portLock != null)
            {
                return (candidate, portLock);
            }
        }

        return null;
    }

    /// <summary>콘솔 포트는 짝수 포트와 그다음 포트를 함께 쓰므로 두 칸씩 건너며 고르고, 5680을 넘지 않는다.</summary>
    public static (int Port, FileLock Lock)? ReserveConsole(string dataDir, int first = 5620)
    {
        // Candidates run 5620, 5622 ... 5680; the lock is taken only on the even port of each
        // pair.
        for (var start = first; start <= 5680; start += 2)
        {
            if (!IsFree(start) || !IsFree(start + 1))
            {
                continue;
            }

            var lockPath = FileLock.PortPath(start, dataDir);
            var portLock = FileLock.TryAcquire(lockPath, TimeSpan.Zero);
            if (portLock != null)
            {
                return (start, portLock);
            }
        }

        return null;
    }
}
