namespace Dravitix;

/// <summary>기기 하나의 상태.</summary>
public enum InstanceState
{
    /// <summary>창도 엔진도 돌지 않는다.</summary>
    Stopped,
    /// <summary>창은 열렸고 엔진은 아직 안 떴다.</summary>
    Starting,
    /// <summary>엔진은 떴지만 시스템이 아직 부팅을 끝내지 못했다.</summary>
    Booting,
    Running,
    /// <summary>창은 닫았지만 기기는 돌고 있다.</summary>
    EngineOnly,
    /// <summary>끄라는 요청이 나가 있다.</summary>
    Stopping,
}

public static class InstanceStates
{
    /// <summary>상태의 표시 이름.</summary>
    public static string Title(this InstanceState state) => state switch
    {
        InstanceState.Stopped => L.T("꺼짐"),
        InstanceState.Starting => L.T("시작 중"),
        InstanceState.Booting => L.T("부팅 중"),
        InstanceState.Running => L.T("실행 중"),
        InstanceState.EngineOnly => L.T("창 없이 실행 중"),
        _ => L.T("끄는 중"),
    };

    /// <summary>끄는 중을 먼저 보고, 그다음 창과 엔진, 부팅 순으로 판정한다.</summary>
    public static InstanceState Resolve(bool appOpen, bool engineRunning, bool booted, bool stopping)
    {
        // Stopping wins over every other flag, so a device being shut down never shows as running.
        if (stopping) return InstanceState.Stopping;
        if (!appOpen && !engineRunning) return InstanceState.Stopped;
        // Engine up without a window is EngineOnly, whatever the boot flag says.
        if (!appOpen) return InstanceState.EngineOnly;
        if (!engineRunning) return InstanceState.Starting;
        if (!booted) return InstanceState.Booting;
        return InstanceState.Running;
    }
}

/// <summary>돌고 있는 기기와 더할 기기의 램 합이 호스트 램에서 4GB를 뺀 몫을 넘는지.</summary>
public static class ResourceBudget
{
    public static bool IsOverCommitted(IEnumerable<int> runningMB, IEnumerable<int> addingMB, int hostMB)
        => runningMB.Sum() + addingMB.Sum() > hostMB - 4096;
}

/// <summary>창 배치에 쓰는 사각형.</summary>
public readonly record struct GridRect(double X, double Y, double Width, double Height);
