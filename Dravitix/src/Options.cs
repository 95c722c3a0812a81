namespace Dravitix;

/// <summary>
/// Values follow declaration order, 0 to 2; reordering changes stored numbers.
/// </summary>
public enum DevicePreset { Low, Standard, High }

/// <summary>How frames are produced: Automatic picks the GPU path, Software forces the CPU path.</summary>
public enum GraphicsMode { Automatic, Software }

/// <summary>The cursor the user asked for over the game.</summary>
public enum CursorStyle { Arrow, Cross, Hidden }
