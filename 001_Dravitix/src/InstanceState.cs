namespace Dravitix;

/// <summary>
/// Values follow declaration order, so inserting a state shifts later ones.
/// </summary>
public enum InstanceState { Stopped, Starting, Booting, Running, EngineOnly, Stopping }
