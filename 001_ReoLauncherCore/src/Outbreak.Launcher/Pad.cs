namespace Outbreak.Launcher;

// One pad state in the XInput layout the game reads from the launcher's map (Up=0x0001 ... Y=0x8000).
public sealed record Pad(ushort Buttons = 0, byte LT = 0, byte RT = 0, short LX = 0, short LY = 0, short RX = 0, short RY = 0);

public enum PadModel { DualSense, DualShock4 }

// Kind is "playstation", "xbox" or "keyboard"; the device picker shows the name.
public sealed record InputDevice(string Id, string Name, string Kind, bool Available) {
	public override string ToString() => Name;
}

// Saved per pad type in the settings; Buttons maps each PS2 button to the source code that presses it (0 = none).
public sealed class PadProfile {
	public int DeadZone { get; set; } = 12;
	public bool SwapSticks { get; set; }
	public bool InvertRightY { get; set; }
	/// <summary>
	/// Each new profile gets its own defaults dictionary, so editing one profile does not change
	/// another.
	/// </summary>
	public Dictionary<string, int> Buttons { get; set; } = InputMapping.PadDefaults();
}
