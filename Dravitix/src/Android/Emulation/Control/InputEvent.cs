/*
 * Defines the wire message for a single emulator input, a protobuf oneof that holds at most one
 * payload out of thirteen kinds: keyboard, touch, mouse, Android, pen, wheel, and several XR hand,
 * eye, head and command payloads. Every payload shares one object slot, type_, which is tagged by
 * typeCase_. Each typed property reads the slot only when the tag matches, and each setter
 * overwrites both, so setting one payload drops any other. Writing goes through InternalWriteTo
 * and CalculateSize, which emit only the active payload plus preserved unknown fields. Reading
 * goes through Parser and InternalMergeFrom, and cloning, merging, equality and hashing all branch
 * on the same tag.
 */
using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using pb = global::Google.Protobuf;

namespace Android.Emulation.Control {
  /// <summary>
  /// An InputEvent contains a single input to the emulator that is send to the target.
  /// This include key presses, touch events, mouse activity etc.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class InputEvent : Google.Protobuf.IMessage<InputEvent>, Google.Protobuf.IMessage, global::System.IEquatable<InputEvent>, Google.Protobuf.IDeepCloneable<InputEvent>, Google.Protobuf.IBufferMessage
 {
    /// <summary>
    /// Names which payload occupies the shared slot. Each non-zero value equals its payload's field
    /// number, so KeyEvent = 1 matches KeyEventFieldNumber = 1 and XrHeadVelocityEvent = 13 matches
    /// XrHeadVelocityEventFieldNumber = 13.
    /// </summary>
    public enum TypeOneofCase
    {
      /// <summary>
      /// A fresh message starts in this state. It returns after ClearType, or after assigning null
      /// to any payload property.
      /// </summary>
      None = 0,
      KeyEvent = 1,
      TouchEvent = 2,
      MouseEvent = 3,
      AndroidEvent = 4,
      PenEvent = 5,
      WheelEvent = 6,
      XrHandEvent = 7,
      XrEyeEvent = 8,
      XrCommand = 9,
      XrHeadRotationEvent = 10,
      XrHeadMovementEvent = 11,
      XrHeadAngularVelocityEvent = 12,
      XrHeadVelocityEvent = 13,
    }

    /// <summary>
    /// Holds fields read from input whose tags this class does not handle, so they are written back
    /// out on serialization. It stays null until the first such field is merged in.
    /// </summary>
    private Google.Protobuf.UnknownFieldSet _unknownFields;
    /// <summary>
    /// Holds whichever payload object is active. Its runtime type depends on typeCase_, so code
    /// must check the tag before casting it.
    /// </summary>
    private object type_;
    /// <summary>
    /// Tags the contents of type_. The setters, ClearType and parsing change the two fields
    /// together.
    /// </summary>
    private InputEvent.TypeOneofCase typeCase_;

    /// <summary>
    /// One shared parser for all callers. Its factory gives every parse a new, empty InputEvent to
    /// merge the input into.
    /// </summary>
    private static readonly Google.Protobuf.MessageParser<InputEvent> _parser = new Google.Protobuf.MessageParser<InputEvent>(() => new InputEvent());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static Google.Protobuf.MessageParser<InputEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      get {
        // Picks this message's descriptor by its position, 19, in the message list of the
        // containing file's descriptor.
        return global::Android.Emulation.Control.EmulatorControllerReflection.Descriptor.MessageTypes[19];
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
      get {
        // The explicit interface member returns the same static descriptor, so code that holds
        // only an IMessage sees the same reflection data.
        return Descriptor;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public InputEvent() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public InputEvent(InputEvent other) : this() {
      // Deep-copies only the active payload through its own Clone, so the copy and the source hold
      // separate payload objects. When the source's case is None, nothing is copied and the new
      // message stays empty.
      switch (other.TypeCase) {
        case TypeOneofCase.KeyEvent:
          KeyEvent = other.KeyEvent.Clone();
          break;
        case TypeOneofCase.TouchEvent:
          TouchEvent = other.TouchEvent.Clone();
          break;
        case TypeOneofCase.MouseEvent:
          MouseEvent = other.MouseEvent.Clone();
          break;
        case TypeOneofCase.AndroidEvent:
          AndroidEvent = other.AndroidEvent.Clone();
          break;
        case TypeOneofCase.PenEvent:
          PenEvent = other.PenEvent.Clone();
          break;
        case TypeOneofCase.WheelEvent:
          WheelEvent = other.WheelEvent.Clone();
          break;
        case TypeOneofCase.XrHandEvent:
          XrHandEvent = other.XrHandEvent.Clone();
          break;
        case TypeOneofCase.XrEyeEvent:
          XrEyeEvent = other.XrEyeEvent.Clone();
          break;
        case TypeOneofCase.XrCommand:
          XrCommand = other.XrCommand.Clone();
          break;
        case TypeOneofCase.XrHeadRotationEvent:
          XrHeadRotationEvent = other.XrHeadRotationEvent.Clone();
          break;
        case TypeOneofCase.XrHeadMovementEvent:
          XrHeadMovementEvent = other.XrHeadMovementEvent.Clone();
          break;
        case TypeOneofCase.XrHeadAngularVelocityEvent:
          XrHeadAngularVelocityEvent = other.XrHeadAngularVelocityEvent.Clone();
          break;
        case TypeOneofCase.XrHeadVelocityEvent:
          XrHeadVelocityEvent = other.XrHeadVelocityEvent.Clone();
          break;
      }

      // Unknown fields are copied as well, so the clone re-serializes any data the source kept
      // from parsing.
      _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public InputEvent Clone() {
      // Returns a deep copy that can be changed without affecting this instance.
      return new InputEvent(this);
    }

    /// <summary>Field number for the "key_event" field.</summary>
    public const int KeyEventFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public KeyboardEvent KeyEvent {
      // Returns null whenever another payload is active, even though type_ is then non-null.
      // Callers can therefore null-check the property instead of reading TypeCase.
      get { return typeCase_ == TypeOneofCase.KeyEvent ? (KeyboardEvent) type_ : null; }
      set {
        type_ = value;
        // Assigning null clears the whole oneof, whichever payload was active. For example, with
        // TouchEvent set, assigning KeyEvent = null leaves TypeCase at None and TouchEvent reading
        // null.
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.KeyEvent;
      }
    }

    /// <summary>Field number for the "touch_event" field.</summary>
    public const int TouchEventFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public TouchEvent TouchEvent {
      // Same pattern as KeyEvent, with a cast to TouchEvent guarded by the tag.
      get { return typeCase_ == TypeOneofCase.TouchEvent ? (TouchEvent) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.TouchEvent;
      }
    }

    /// <summary>Field number for the "mouse_event" field.</summary>
    public const int MouseEventFieldNumber = 3;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public MouseEvent MouseEvent {
      get { return typeCase_ == TypeOneofCase.MouseEvent ? (MouseEvent) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.MouseEvent;
      }
    }

    /// <summary>Field number for the "android_event" field.</summary>
    public const int AndroidEventFieldNumber = 4;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public AndroidEvent AndroidEvent {
      get { return typeCase_ == TypeOneofCase.AndroidEvent ? (AndroidEvent) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.AndroidEvent;
      }
    }

    /// <summary>Field number for the "pen_event" field.</summary>
    public const int PenEventFieldNumber = 5;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public PenEvent PenEvent {
      get { return typeCase_ == TypeOneofCase.PenEvent ? (PenEvent) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.PenEvent;
      }
    }

    /// <summary>Field number for the "wheel_event" field.</summary>
    public const int WheelEventFieldNumber = 6;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public WheelEvent WheelEvent {
      get { return typeCase_ == TypeOneofCase.WheelEvent ? (WheelEvent) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.WheelEvent;
      }
    }

    /// <summary>Field number for the "xr_hand_event" field.</summary>
    public const int XrHandEventFieldNumber = 7;
    /// <summary>
    /// Holds a MouseEvent, the same type as the MouseEvent and XrEyeEvent properties. The three are
    /// told apart only by typeCase_ in memory, and on the wire by tags 26, 58 and 66.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public MouseEvent XrHandEvent {
      get { return typeCase_ == TypeOneofCase.XrHandEvent ? (MouseEvent) type_ : null; }
      set {
        type_ = value;
        // Setting this also replaces any MouseEvent or XrEyeEvent payload, since all three share
        // one slot.
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.XrHandEvent;
      }
    }

    /// <summary>Field number for the "xr_eye_event" field.</summary>
    public const int XrEyeEventFieldNumber = 8;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public MouseEvent XrEyeEvent {
      // Like XrHandEvent, this casts type_ to MouseEvent and returns null unless the XrEyeEvent
      // case is active.
      get { return typeCase_ == TypeOneofCase.XrEyeEvent ? (MouseEvent) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.XrEyeEvent;
      }
    }

    /// <summary>Field number for the "xr_command" field.</summary>
    public const int XrCommandFieldNumber = 9;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public XrCommand XrCommand {
      get { return typeCase_ == TypeOneofCase.XrCommand ? (XrCommand) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.XrCommand;
      }
    }

    /// <summary>Field number for the "xr_head_rotation_event" field.</summary>
    public const int XrHeadRotationEventFieldNumber = 10;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public RotationRadian XrHeadRotationEvent {
      // The head-rotation payload, read only when its own case is active; otherwise null.
      get { return typeCase_ == TypeOneofCase.XrHeadRotationEvent ? (RotationRadian) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.XrHeadRotationEvent;
      }
    }

    /// <summary>Field number for the "xr_head_movement_event" field.</summary>
    public const int XrHeadMovementEventFieldNumber = 11;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Translation XrHeadMovementEvent {
      get { return typeCase_ == TypeOneofCase.XrHeadMovementEvent ? (Translation) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.XrHeadMovementEvent;
      }
    }

    /// <summary>Field number for the "xr_head_angular_velocity_event" field.</summary>
    public const int XrHeadAngularVelocityEventFieldNumber = 12;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public AngularVelocity XrHeadAngularVelocityEvent {
      get { return typeCase_ == TypeOneofCase.XrHeadAngularVelocityEvent ? (AngularVelocity) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.XrHeadAngularVelocityEvent;
      }
    }

    /// <summary>Field number for the "xr_head_velocity_event" field.</summary>
    public const int XrHeadVelocityEventFieldNumber = 13;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Velocity XrHeadVelocityEvent {
      get { return typeCase_ == TypeOneofCase.XrHeadVelocityEvent ? (Velocity) type_ : null; }
      set {
        type_ = value;
        typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.XrHeadVelocityEvent;
      }
    }

    /// <summary>
    /// Reports the active payload kind. This is the reliable way to branch, because several payload
    /// kinds share the MouseEvent type.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public TypeOneofCase TypeCase {
      get { return typeCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void ClearType() {
      // Resets the tag and the slot together, keeping None paired with a null slot. Unknown fields
      // are left as they are.
      typeCase_ = TypeOneofCase.None;
      type_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override bool Equals(object other) {
      // The as cast yields null for any object that is not an InputEvent, and the typed overload
      // turns that into false.
      return Equals(other as InputEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Equals(InputEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // The reference check short-circuits self-comparison before any payload is compared.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Inactive getters return null, so each line compares null with the other side unless that
      // kind is active. Equality therefore needs the same payload kind with equal content,
      // compared by the payload's own Equals.
      if (!object.Equals(KeyEvent, other.KeyEvent)) return false;
      if (!object.Equals(TouchEvent, other.TouchEvent)) return false;
      if (!object.Equals(MouseEvent, other.MouseEvent)) return false;
      if (!object.Equals(AndroidEvent, other.AndroidEvent)) return false;
      if (!object.Equals(PenEvent, other.PenEvent)) return false;
      if (!object.Equals(WheelEvent, other.WheelEvent)) return false;
      if (!object.Equals(XrHandEvent, other.XrHandEvent)) return false;
      if (!object.Equals(XrEyeEvent, other.XrEyeEvent)) return false;
      if (!object.Equals(XrCommand, other.XrCommand)) return false;
      if (!object.Equals(XrHeadRotationEvent, other.XrHeadRotationEvent)) return false;
      if (!object.Equals(XrHeadMovementEvent, other.XrHeadMovementEvent)) return false;
      if (!object.Equals(XrHeadAngularVelocityEvent, other.XrHeadAngularVelocityEvent)) return false;
      if (!object.Equals(XrHeadVelocityEvent, other.XrHeadVelocityEvent)) return false;
      // Also requires matching tags, so two messages agree on which payload kind is set.
      if (TypeCase != other.TypeCase) return false;
      // Preserved unknown fields take part too. Two messages with the same payload but different
      // unparsed data are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1, XORs in the active payload's hash, then the tag number, then any unknown
      // fields. An empty message gives 1 ^ 0 = 1. A KeyEvent payload with hash h gives (1 ^ h) ^ 1
      // = h.
      int hash = 1;
      if (typeCase_ == TypeOneofCase.KeyEvent) hash ^= KeyEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.TouchEvent) hash ^= TouchEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.MouseEvent) hash ^= MouseEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.AndroidEvent) hash ^= AndroidEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.PenEvent) hash ^= PenEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.WheelEvent) hash ^= WheelEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.XrHandEvent) hash ^= XrHandEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.XrEyeEvent) hash ^= XrEyeEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.XrCommand) hash ^= XrCommand.GetHashCode();
      if (typeCase_ == TypeOneofCase.XrHeadRotationEvent) hash ^= XrHeadRotationEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.XrHeadMovementEvent) hash ^= XrHeadMovementEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.XrHeadAngularVelocityEvent) hash ^= XrHeadAngularVelocityEvent.GetHashCode();
      if (typeCase_ == TypeOneofCase.XrHeadVelocityEvent) hash ^= XrHeadVelocityEvent.GetHashCode();
      // Mixing in the tag separates messages whose payloads hash the same but sit under different
      // kinds, such as XrHandEvent and XrEyeEvent holding equal MouseEvents.
      hash ^= (int) typeCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON text for diagnostics. The DebuggerDisplay attribute on the
      // class shows the same text.
      return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void WriteTo(Google.Protobuf.CodedOutputStream output) {
      // Hands the stream to the library's buffer-based writer, which calls back into
      // InternalWriteTo below.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
      // Each tag is the field number shifted left three bits, ORed with wire type 2
      // (length-delimited). The key_event field, number 1, gives 1*8+2 = 10. Only the branch
      // matching typeCase_ can run, so at most one payload is written.
      if (typeCase_ == TypeOneofCase.KeyEvent) {
        output.WriteRawTag(10);
        // WriteMessage writes the payload's length before its bytes, which lets a reader skip or
        // bound it.
        output.WriteMessage(KeyEvent);
      }
      if (typeCase_ == TypeOneofCase.TouchEvent) {
        output.WriteRawTag(18);
        output.WriteMessage(TouchEvent);
      }
      if (typeCase_ == TypeOneofCase.MouseEvent) {
        output.WriteRawTag(26);
        output.WriteMessage(MouseEvent);
      }
      if (typeCase_ == TypeOneofCase.AndroidEvent) {
        output.WriteRawTag(34);
        output.WriteMessage(AndroidEvent);
      }
      if (typeCase_ == TypeOneofCase.PenEvent) {
        output.WriteRawTag(42);
        output.WriteMessage(PenEvent);
      }
      if (typeCase_ == TypeOneofCase.WheelEvent) {
        output.WriteRawTag(50);
        output.WriteMessage(WheelEvent);
      }
      if (typeCase_ == TypeOneofCase.XrHandEvent) {
        // Field 7 gives 7*8+2 = 58. The payload type is MouseEvent, but the tag differs from the
        // mouse_event tag 26.
        output.WriteRawTag(58);
        output.WriteMessage(XrHandEvent);
      }
      if (typeCase_ == TypeOneofCase.XrEyeEvent) {
        output.WriteRawTag(66);
        output.WriteMessage(XrEyeEvent);
      }
      if (typeCase_ == TypeOneofCase.XrCommand) {
        output.WriteRawTag(74);
        output.WriteMessage(XrCommand);
      }
      if (typeCase_ == TypeOneofCase.XrHeadRotationEvent) {
        output.WriteRawTag(82);
        output.WriteMessage(XrHeadRotationEvent);
      }
      if (typeCase_ == TypeOneofCase.XrHeadMovementEvent) {
        output.WriteRawTag(90);
        output.WriteMessage(XrHeadMovementEvent);
      }
      if (typeCase_ == TypeOneofCase.XrHeadAngularVelocityEvent) {
        output.WriteRawTag(98);
        output.WriteMessage(XrHeadAngularVelocityEvent);
      }
      if (typeCase_ == TypeOneofCase.XrHeadVelocityEvent) {
        // Field 13 gives 13*8+2 = 106, the largest tag here and still under 128.
        output.WriteRawTag(106);
        output.WriteMessage(XrHeadVelocityEvent);
      }
      if (_unknownFields != null) {
        // Unknown fields go after the known payload, so data kept from an earlier parse is passed
        // on unchanged.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CalculateSize() {
      // Must match InternalWriteTo byte for byte, since the library uses this size to size buffers
      // and length prefixes. An empty message with no unknown fields gives 0.
      int size = 0;
      if (typeCase_ == TypeOneofCase.KeyEvent) {
        // The 1 counts the tag. Every tag here is below 128, so each fits in a single varint byte.
        // ComputeMessageSize adds the payload's length prefix to its body size.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(KeyEvent);
      }
      if (typeCase_ == TypeOneofCase.TouchEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(TouchEvent);
      }
      if (typeCase_ == TypeOneofCase.MouseEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(MouseEvent);
      }
      if (typeCase_ == TypeOneofCase.AndroidEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AndroidEvent);
      }
      if (typeCase_ == TypeOneofCase.PenEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(PenEvent);
      }
      if (typeCase_ == TypeOneofCase.WheelEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(WheelEvent);
      }
      if (typeCase_ == TypeOneofCase.XrHandEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(XrHandEvent);
      }
      if (typeCase_ == TypeOneofCase.XrEyeEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(XrEyeEvent);
      }
      if (typeCase_ == TypeOneofCase.XrCommand) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(XrCommand);
      }
      if (typeCase_ == TypeOneofCase.XrHeadRotationEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(XrHeadRotationEvent);
      }
      if (typeCase_ == TypeOneofCase.XrHeadMovementEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(XrHeadMovementEvent);
      }
      if (typeCase_ == TypeOneofCase.XrHeadAngularVelocityEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(XrHeadAngularVelocityEvent);
      }
      if (typeCase_ == TypeOneofCase.XrHeadVelocityEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(XrHeadVelocityEvent);
      }
      if (_unknownFields != null) {
        // Adds the exact byte count that _unknownFields.WriteTo emits.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(InputEvent other) {
      // Merging from null is a no-op and does not throw.
      if (other == null) {
        return;
      }
      // Only the other message's active payload is merged. If the other message is None, only its
      // unknown fields are merged.
      switch (other.TypeCase) {
        case TypeOneofCase.KeyEvent:
          // The getter also returns null when another payload kind is active here. In that case a
          // new object is assigned, which switches this message to the other's kind and discards
          // the previous payload. When the kinds match, the other's fields merge into the existing
          // object in place.
          if (KeyEvent == null) {
            KeyEvent = new global::Android.Emulation.Control.KeyboardEvent();
          }
          KeyEvent.MergeFrom(other.KeyEvent);
          break;
        case TypeOneofCase.TouchEvent:
          if (TouchEvent == null) {
            TouchEvent = new global::Android.Emulation.Control.TouchEvent();
          }
          TouchEvent.MergeFrom(other.TouchEvent);
          break;
        case TypeOneofCase.MouseEvent:
          if (MouseEvent == null) {
            MouseEvent = new global::Android.Emulation.Control.MouseEvent();
          }
          MouseEvent.MergeFrom(other.MouseEvent);
          break;
        case TypeOneofCase.AndroidEvent:
          if (AndroidEvent == null) {
            AndroidEvent = new global::Android.Emulation.Control.AndroidEvent();
          }
          AndroidEvent.MergeFrom(other.AndroidEvent);
          break;
        case TypeOneofCase.PenEvent:
          if (PenEvent == null) {
            PenEvent = new global::Android.Emulation.Control.PenEvent();
          }
          PenEvent.MergeFrom(other.PenEvent);
          break;
        case TypeOneofCase.WheelEvent:
          if (WheelEvent == null) {
            WheelEvent = new global::Android.Emulation.Control.WheelEvent();
          }
          WheelEvent.MergeFrom(other.WheelEvent);
          break;
        case TypeOneofCase.XrHandEvent:
          if (XrHandEvent == null) {
            // Creates a MouseEvent for the XR hand case, matching the property's declared type.
            XrHandEvent = new global::Android.Emulation.Control.MouseEvent();
          }
          XrHandEvent.MergeFrom(other.XrHandEvent);
          break;
        case TypeOneofCase.XrEyeEvent:
          if (XrEyeEvent == null) {
            XrEyeEvent = new global::Android.Emulation.Control.MouseEvent();
          }
          XrEyeEvent.MergeFrom(other.XrEyeEvent);
          break;
        case TypeOneofCase.XrCommand:
          if (XrCommand == null) {
            XrCommand = new global::Android.Emulation.Control.XrCommand();
          }
          XrCommand.MergeFrom(other.XrCommand);
          break;
        case TypeOneofCase.XrHeadRotationEvent:
          if (XrHeadRotationEvent == null) {
            XrHeadRotationEvent = new global::Android.Emulation.Control.RotationRadian();
          }
          XrHeadRotationEvent.MergeFrom(other.XrHeadRotationEvent);
          break;
        case TypeOneofCase.XrHeadMovementEvent:
          if (XrHeadMovementEvent == null) {
            XrHeadMovementEvent = new global::Android.Emulation.Control.Translation();
          }
          XrHeadMovementEvent.MergeFrom(other.XrHeadMovementEvent);
          break;
        case TypeOneofCase.XrHeadAngularVelocityEvent:
          if (XrHeadAngularVelocityEvent == null) {
            XrHeadAngularVelocityEvent = new global::Android.Emulation.Control.AngularVelocity();
          }
          XrHeadAngularVelocityEvent.MergeFrom(other.XrHeadAngularVelocityEvent);
          break;
        case TypeOneofCase.XrHeadVelocityEvent:
          if (XrHeadVelocityEvent == null) {
            XrHeadVelocityEvent = new global::Android.Emulation.Control.Velocity();
          }
          XrHeadVelocityEvent.MergeFrom(other.XrHeadVelocityEvent);
          break;
      }

      // Returns the combined set of both sides' unknown fields and stores it back, since the call
      // does not change this message's set in place.
      _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(Google.Protobuf.CodedInputStream input) {
      // Hands the stream to the library's buffer-based reader, which calls back into
      // InternalMergeFrom below.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
      uint tag;
      // ReadTag returns 0 when the input, or the current length limit, is used up. That ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag are its wire type. Type 4 ends a group, so the method returns
      // and leaves that tag to the enclosing reader.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag not listed below, including known field numbers with an unexpected wire
            // type, is kept in _unknownFields instead of being dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Builds a fresh object and seeds it with the existing payload when the same kind is
            // already active. Repeated occurrences of one field on the wire therefore merge, and
            // assigning through the setter then sets the tag. If a different kind was active, it
            // is replaced, so the last kind seen wins.
            KeyboardEvent subBuilder = new KeyboardEvent();
            if (typeCase_ == TypeOneofCase.KeyEvent) {
              subBuilder.MergeFrom(KeyEvent);
            }
            input.ReadMessage(subBuilder);
            KeyEvent = subBuilder;
            break;
          }
          case 18: {
            // Same seed-read-assign pattern as tag 10, for the touch payload.
            global::Android.Emulation.Control.TouchEvent subBuilder = new global::Android.Emulation.Control.TouchEvent();
            if (typeCase_ == TypeOneofCase.TouchEvent) {
              subBuilder.MergeFrom(TouchEvent);
            }
            input.ReadMessage(subBuilder);
            TouchEvent = subBuilder;
            break;
          }
          case 26: {
            global::Android.Emulation.Control.MouseEvent subBuilder = new global::Android.Emulation.Control.MouseEvent();
            if (typeCase_ == TypeOneofCase.MouseEvent) {
              subBuilder.MergeFrom(MouseEvent);
            }
            input.ReadMessage(subBuilder);
            MouseEvent = subBuilder;
            break;
          }
          case 34: {
            global::Android.Emulation.Control.AndroidEvent subBuilder = new global::Android.Emulation.Control.AndroidEvent();
            if (typeCase_ == TypeOneofCase.AndroidEvent) {
              subBuilder.MergeFrom(AndroidEvent);
            }
            input.ReadMessage(subBuilder);
            AndroidEvent = subBuilder;
            break;
          }
          case 42: {
            global::Android.Emulation.Control.PenEvent subBuilder = new global::Android.Emulation.Control.PenEvent();
            if (typeCase_ == TypeOneofCase.PenEvent) {
              subBuilder.MergeFrom(PenEvent);
            }
            input.ReadMessage(subBuilder);
            PenEvent = subBuilder;
            break;
          }
          case 50: {
            global::Android.Emulation.Control.WheelEvent subBuilder = new global::Android.Emulation.Control.WheelEvent();
            if (typeCase_ == TypeOneofCase.WheelEvent) {
              subBuilder.MergeFrom(WheelEvent);
            }
            input.ReadMessage(subBuilder);
            WheelEvent = subBuilder;
            break;
          }
          case 58: {
            // Tag 58 reads a MouseEvent into the XR hand case. It is seeded only from an existing
            // XrHandEvent, never from a MouseEvent or XrEyeEvent payload.
            global::Android.Emulation.Control.MouseEvent subBuilder = new global::Android.Emulation.Control.MouseEvent();
            if (typeCase_ == TypeOneofCase.XrHandEvent) {
              subBuilder.MergeFrom(XrHandEvent);
            }
            input.ReadMessage(subBuilder);
            XrHandEvent = subBuilder;
            break;
          }
          case 66: {
            // Tag 66 does the same for the XR eye case. Because the cases are checked separately,
            // a mouse, hand and eye payload never merge into one another.
            global::Android.Emulation.Control.MouseEvent subBuilder = new global::Android.Emulation.Control.MouseEvent();
            if (typeCase_ == TypeOneofCase.XrEyeEvent) {
              subBuilder.MergeFrom(XrEyeEvent);
            }
            input.ReadMessage(subBuilder);
            XrEyeEvent = subBuilder;
            break;
          }
          case 74: {
            global::Android.Emulation.Control.XrCommand subBuilder = new global::Android.Emulation.Control.XrCommand();
            if (typeCase_ == TypeOneofCase.XrCommand) {
              subBuilder.MergeFrom(XrCommand);
            }
            input.ReadMessage(subBuilder);
            XrCommand = subBuilder;
            break;
          }
          case 82: {
            global::Android.Emulation.Control.RotationRadian subBuilder = new global::Android.Emulation.Control.RotationRadian();
            if (typeCase_ == TypeOneofCase.XrHeadRotationEvent) {
              subBuilder.MergeFrom(XrHeadRotationEvent);
            }
            input.ReadMessage(subBuilder);
            XrHeadRotationEvent = subBuilder;
            break;
          }
          case 90: {
            global::Android.Emulation.Control.Translation subBuilder = new global::Android.Emulation.Control.Translation();
            if (typeCase_ == TypeOneofCase.XrHeadMovementEvent) {
              subBuilder.MergeFrom(XrHeadMovementEvent);
            }
            input.ReadMessage(subBuilder);
            XrHeadMovementEvent = subBuilder;
            break;
          }
          case 98: {
            global::Android.Emulation.Control.AngularVelocity subBuilder = new global::Android.Emulation.Control.AngularVelocity();
            if (typeCase_ == TypeOneofCase.XrHeadAngularVelocityEvent) {
              subBuilder.MergeFrom(XrHeadAngularVelocityEvent);
            }
            input.ReadMessage(subBuilder);
            XrHeadAngularVelocityEvent = subBuilder;
            break;
          }
          case 106: {
            // The last branch, tag 106. Like the others, it assigns through the setter, keeping
            // the tag and slot in step after every parsed field.
            global::Android.Emulation.Control.Velocity subBuilder = new global::Android.Emulation.Control.Velocity();
            if (typeCase_ == TypeOneofCase.XrHeadVelocityEvent) {
              subBuilder.MergeFrom(XrHeadVelocityEvent);
            }
            input.ReadMessage(subBuilder);
            XrHeadVelocityEvent = subBuilder;
            break;
          }
        }
      }
    }
  }
}
