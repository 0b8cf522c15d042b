/*
 * Checks how controller input becomes the game's pad state. Cases cover keyboard keys with and
 * without analog movement, rebinding a key, Xbox remapping through a profile, trigger-to-button
 * thresholds, the dead zone cap, and Ctrl+Enter suppression. Keyboard state lives in
 * NativeControllers, so the keyboard test clears it in finally for the tests that follow. The Xbox
 * test passes Controller a delegate that supplies the raw pad, so no real device is needed.
 */
using Outbreak.Launcher;

namespace Outbreak.Launcher.Tests;

public sealed class InputTests
{
    [Fact]
    public void KeyboardDrivesTheDpadOrInAnalogModeTheLeftStick()
    {
        var settings = new Settings { InputDeviceId = "keyboard" };
        using var controller = new Controller();
        controller.Configure(settings);
        try
        {
            // Up, Cross and R2 set pad bits or the trigger; CameraLeft drives the right stick to
            // -32767.
            foreach (var id in new[] { "Up", "Cross", "R2", "CameraLeft" }) NativeControllers.SetKey(settings.Keyboard[id], true);
            controller.Poll();
            Assert.Equal(new Pad(0x1001, RT: 255, RX: -32767), controller.State);
            // Analog movement is only honoured once SessionEnabled is set. Then Up's 0x0001 bit
            // leaves the buttons and appears as LY 32767.
            controller.AnalogKeyboardMovement = true;
            controller.Poll();
            Assert.Equal(new Pad(0x1001, RT: 255, RX: -32767), controller.State); // analog only while a game runs
            controller.SessionEnabled = true;
            controller.Poll();
            Assert.Equal(new Pad(0x1000, RT: 255, LY: 32767, RX: -32767), controller.State);
        }
        finally { NativeControllers.ClearKeys(); }
    }

    [Fact]
    public void BindingAKeyTakesItFromItsOldControl()
    {
        var keys = new Settings().Keyboard;
        // Binding key 38 to Up returns the controls that lost it: CameraUp, whose binding becomes
        // 0.
        Assert.Equal(["CameraUp"], InputMapping.BindKeyboard(keys, "Up", 38));
        Assert.Equal(0, keys["CameraUp"]);
        // Up on its own yields button bit 1, with no stick movement while analog is off.
        Assert.Equal(new Pad(1), InputMapping.Keyboard(keys, k => k == 38, false));
    }

    [Fact]
    public void XboxPadIsRemappedByItsProfile()
    {
        // Raw pad: A held, RT at 200, and every stick axis moved.
        Pad? raw = new(0x1000, RT: 200, LX: 1000, LY: -20000, RX: 32767, RY: 16000);
        var settings = new Settings { InputDeviceId = "xbox:0" };
        settings.Xbox.SwapSticks = settings.Xbox.InvertRightY = true;
        settings.Xbox.DeadZone = 10;
        settings.Xbox.Buttons["Cross"] = 0x0800; // RT presses Cross
        settings.Xbox.Buttons["R2"] = 0x1000;    // A presses R2 fully
        using var controller = new Controller(slot => slot == 0 ? raw : null, (_, _, _) => { });
        controller.Configure(settings);
        controller.Poll();
        Assert.Equal("xbox", controller.SelectedDevice.Kind);
        // After remapping, A (0x1000) gives R2 fully pressed at 255 and the RT pull gives Cross.
        // The sticks are swapped, right Y is inverted, and the 10% dead zone is applied.
        Assert.Equal(new Pad(0x1000, 0, 255, 32767, 14137, 0, 18581), controller.State);
        // RawState still reports the unmapped sources, with the 200 trigger pull counted as button
        // 0x0800.
        Assert.Equal([0x0800, 0x1000], InputMapping.Pressed(controller.RawState).Order());
        // When the reader returns null for the slot, the state falls back to a neutral Pad.
        raw = null;
        controller.Poll();
        Assert.Equal(new Pad(), controller.State);
    }

    [Theory]
    [InlineData(0x0800, 20, false)] // a light trigger pull is no press
    [InlineData(0x0800, 31, true)]
    [InlineData(0, 255, false)]     // a cleared control never presses, though its default button is held
    public void CrossBoundToTheRightTrigger(int source, byte trigger, bool pressed)
    {
        var profile = new PadProfile();
        profile.Buttons["Cross"] = source;
        // By these cases a pull of 20 does not press while 31 does. A profile entry of 0 never
        // presses, even with the default button held.
        Assert.Equal(pressed, InputMapping.ActionPressed(InputMapping.RemapPad(new Pad(0x1000, RT: trigger), profile), "Cross"));
    }

    [Fact]
    public void DeadZoneIsCappedAtThirtyPercent()
    {
        var profile = new PadProfile { DeadZone = 90 };
        // A dead zone of 90 is capped at 30%, which is 9830 of 32767. An axis at 9830 reads 0, and
        // 9831 gets through.
        Assert.Equal(new Pad(LX: 0, LY: 32767), InputMapping.RemapPad(new Pad(LX: 9830, LY: 32767), profile));
        Assert.NotEqual(0, InputMapping.RemapPad(new Pad(LX: 9831), profile).LX);
    }

    [Fact]
    public void CtrlEnterIsKeptFromTheGameUntilEnterIsReleased()
    {
        // Arguments are (Enter down, Ctrl down). Enter held before Ctrl stays with the game. Once
        // Enter is pressed while Ctrl is held, Enter is withheld until released, even if Ctrl goes
        // first.
        var chord = new FullscreenChord();
        Assert.False(chord.SuppressEnter(true, false));
        Assert.False(chord.SuppressEnter(true, true));  // Enter was already the game's
        Assert.False(chord.SuppressEnter(false, true));
        Assert.True(chord.SuppressEnter(true, true));
        Assert.True(chord.SuppressEnter(true, false));  // Ctrl released first
        Assert.False(chord.SuppressEnter(false, false));
    }
}
