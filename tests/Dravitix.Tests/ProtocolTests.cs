/*
 * Serializes a touch InputEvent with Google.Protobuf and parses it back, checking that it survives
 * unchanged. Also checks that the descriptors tie InputEvent's touch_event field to TouchEvent in
 * the android.emulation.control package.
 */
using Android.Emulation.Control;
using Google.Protobuf;

namespace Dravitix.Tests;

public class ProtocolTests
{
    [Fact]
    public void TouchEventRoundTripsThroughGeneratedAndCheckedInTypes()
    {
        var sent = new InputEvent { TouchEvent = new TouchEvent() };
        sent.TouchEvent.Touches.Add(new Touch
        {
            X = 640, Y = 360, Identifier = 3, Pressure = 1024,
            Expiration = Touch.Types.EventExpiration.NeverExpire,
        });

        var parsed = InputEvent.Parser.ParseFrom(sent.ToByteArray());

        Assert.Equal(sent, parsed);
        Assert.Equal(InputEvent.TypeOneofCase.TouchEvent, parsed.TypeCase);
        Assert.Equal(1024, parsed.TouchEvent.Touches[0].Pressure);
        Assert.Equal("android.emulation.control.InputEvent", InputEvent.Descriptor.FullName);
        // Assert.Same requires the field to point at the very descriptor object of TouchEvent.
        Assert.Same(TouchEvent.Descriptor, InputEvent.Descriptor.FindFieldByName("touch_event").MessageType);
    }
}
