/*
 * Tests how KeyMapper turns keys and mouse moves into touch points on a 1000 × 500 screen, where
 * bindings are placed as fractions of its size. Also covers gamepad mapping, key profile files,
 * the frame rate gate and rotated screen geometry. Touch identifiers follow the order of the
 * bindings: tap 1, joystick 2, look 3.
 */
namespace Dravitix.Tests;

public class InputTests
{
    static KeyMapper Mapper() => new(new KeyMap
    {
        Package = "game",
        Bindings =
        [
            new KeyBinding { Type = "tap", Key = "Space", X = 0.5, Y = 0.5 },
            new KeyBinding { Type = "joystick", Up = "W", Down = "S", Left = "A", Right = "D", X = 0.2, Y = 0.8, Radius = 0.1 },
            new KeyBinding { Type = "look", X = 0.5, Y = 0.5, Radius = 0.1 },
        ],
    }, 1000, 500);

    [Fact]
    public void TapKeysPressAndLiftOneFinger()
    {
        var mapper = Mapper();
        Assert.Equal([new TouchPoint(1, 500, 250, true)], mapper.KeyDown("Space"));
        // Pressing a held key again adds nothing, and releasing an unbound key does nothing.
        Assert.Empty(mapper.KeyDown("Space"));
        Assert.Empty(mapper.KeyUp("Q"));
        Assert.Equal([new TouchPoint(1, 500, 250, false)], mapper.KeyUp("Space"));
    }

    [Fact]
    public void JoystickDragsFromItsCentreAndLiftsWhenReleased()
    {
        var mapper = Mapper();
        // The first direction key presses at the centre (0.2 × 1000, 0.8 × 500) and drags 50 px
        // up. For the diagonal with D, 50 px at 45° is 35.36 per axis, giving 235.36 and 364.64,
        // which come out as 235 and 364.
        Assert.Equal([new TouchPoint(2, 200, 400, true), new TouchPoint(2, 200, 350, true)], mapper.KeyDown("W"));
        // A diagonal keeps the radius.
        Assert.Equal([new TouchPoint(2, 235, 364, true)], mapper.KeyDown("D"));
        mapper.KeyUp("W");
        // The finger lifts only once no direction key is held, and it lifts at the centre.
        Assert.Equal([new TouchPoint(2, 200, 400, false)], mapper.KeyUp("D"));
    }

    [Fact]
    public void LookRecentresBeforeLeavingItsRadius()
    {
        var mapper = Mapper();
        // The look finger goes down at the centre and follows the 10 px move.
        Assert.Equal([new TouchPoint(3, 500, 250, true), new TouchPoint(3, 510, 250, true)], mapper.LookMove(10, 0));
        // Another 45 px would put the finger 55 px out, past the 50 px radius. So it lifts where
        // it was, presses again at the centre and then moves the 45 px.
        Assert.Equal(
            [new TouchPoint(3, 510, 250, false), new TouchPoint(3, 500, 250, true), new TouchPoint(3, 545, 250, true)],
            mapper.LookMove(45, 0));
        mapper.KeyDown("Space");
        // ReleaseAll lifts every finger that is down, each at its last point.
        Assert.Equal([new TouchPoint(1, 500, 250, false), new TouchPoint(3, 545, 250, false)], mapper.ReleaseAll());
        Assert.Empty(mapper.ReleaseLook());
    }

    [Fact]
    public void GamepadButtonsAndLookStick()
    {
        // Takes raw button bits plus trigger and axis values, and returns one flag for each named
        // button.
        var buttons = GamepadMap.Buttons(0x1000 | 0x0001, 200, 0, 0x5000, 0);
        Assert.True(buttons["PadA"] && buttons["PadUp"] && buttons["PadL2"] && buttons["PadRight"]);
        Assert.False(buttons["PadB"] || buttons["PadR2"] || buttons["PadLeft"]);
        // A small stick deflection gives no look motion.
        Assert.Null(GamepadMap.Look(1000, -1000));
        // A full deflection gives LookSpeed on both axes, with the vertical sign flipped.
        Assert.Equal((GamepadMap.LookSpeed, -GamepadMap.LookSpeed), GamepadMap.Look(32767, 32767));
    }

    [Fact]
    public void KeyProfilesSwitchDeleteAndImport()
    {
        var user = TestHome.NewFolder();
        var preset = TestHome.NewFolder();
        File.WriteAllText(Path.Combine(preset, "game.json"), """{"package":"game","bindings":[{"key":"E","x":0.1,"y":0.2}]}""");
        var store = new KeyMapStore(user, preset);

        // With no saved profile only the default is listed, and loading falls back to the file in
        // the preset folder.
        Assert.Equal([KeyMapStore.DefaultProfile], store.Profiles("game"));
        Assert.Equal("E", store.Load("game").Bindings[0].Key);

        store.Save(new KeyMap { Package = "game" }, "race");
        store.SetActive("game", "race");
        Assert.Empty(store.Load("game").Bindings);
        store.Delete("game", "race");
        // Deleting the active profile makes the default active again.
        Assert.Equal(KeyMapStore.DefaultProfile, store.ActiveProfile("game"));

        var file = Path.Combine(TestHome.NewFolder(), "ra@ce.json");
        File.WriteAllText(file, """{"package":"other","bindings":[]}""");
        // The profile name comes from the file name with @ dropped, and a name already in use gets
        // " 2". The imported map takes the target package.
        Assert.Equal("race", store.Import(file, "game"));
        Assert.Equal("race 2", store.Import(file, "game"));
        Assert.Equal("game", store.Load("game", "race 2").Package);
        Assert.Equal([KeyMapStore.DefaultProfile, "race", "race 2"], store.Profiles("game"));
    }

    [Fact]
    public void FrameGateCapsDrawsAndGeometryMapsRotatedPoints()
    {
        var gate = new FrameGate();
        // 30 fps means one draw per 1/30 s, about 0.033 s: 0.01 s after a draw is too soon, and
        // 0.04 s is not.
        gate.Configure(limit: 30);
        Assert.True(gate.ShouldDraw(0));
        Assert.False(gate.ShouldDraw(0.01));
        Assert.True(gate.ShouldDraw(0.04));
        gate.Configure(hidden: true);
        // While hidden, 0.46 s after the last draw is refused and 1.01 s is allowed.
        Assert.False(gate.ShouldDraw(0.5));
        Assert.True(gate.ShouldDraw(1.05));
        // TakeReceived counts every ShouldDraw call, five here, and then resets to zero.
        Assert.Equal(5, gate.TakeReceived());
        Assert.Equal(0, gate.TakeReceived());

        var geometry = new ScreenGeometry(1920, 1080, Rotated: true);
        // Stood upright, the 1920 × 1080 screen is 1080 × 1920. The scale min(540/1080, 1200/1920)
        // = 0.5 gives 540 × 960, centred 120 down.
        Assert.Equal((0.0, 120.0, 0.5), geometry.Fit(540, 1200));
        // Display point (270, 600), less the offset and divided by 0.5, is (540, 960). Points
        // outside the image clamp to 0.
        Assert.Equal((540, 960), geometry.DisplayPoint(270, 600, 540, 1200));
        Assert.Equal((0, 0), geometry.DisplayPoint(-50, 0, 540, 1200));
        // Turning back, engine x = 1919 − 960 = 959 and engine y = 540.
        Assert.Equal((959, 540), geometry.EnginePoint(540, 960));
    }
}
