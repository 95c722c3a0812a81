#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Android.Emulation.Control {

#region Enums
/// <summary>Holder for enum types, get/set methods for the current displays mode.</summary>
public enum DisplayModeValue {
  /// <summary>Emulator is operating in phone mode.</summary>
  [pbr::OriginalName("PHONE")] Phone = 0,
  /// <summary>Emulator is operating in foldable mode.</summary>
  [pbr::OriginalName("FOLDABLE")] Foldable = 1,
  /// <summary>Emulator is operating in tablet mode.</summary>
  [pbr::OriginalName("TABLET")] Tablet = 2,
  /// <summary>Emulator is operating in desktop mode.</summary>
  [pbr::OriginalName("DESKTOP")] Desktop = 3,
}

#endregion

}

#endregion
