namespace Dravitix;

/// <summary>매니저가 기억하는 에뮬 하나 — id와 표시 이름</summary>
public sealed record InstanceRecord(string Id, string Name);
