/*
 * Turns keyboard state or a physical pad's state into the Pad the game reads, and names and
 * rebinds input sources. Keyboard builds a Pad from a map of control id to key code and a
 * key-state callback. RemapPad reads a physical Pad through a PadProfile, applying button sources,
 * stick swap, dead zone and Y inversion. Actions holds each PS2 control's code and is the table
 * that defaults, remapping, binding capture and display names all share.
 */
namespace Outbreak.Launcher;

// Maps keyboards and pads to the PS2 controls. A pad source code is the XInput button bit, with the
// two unused bits standing for the triggers; a keyboard source code is a Windows virtual-key code.
public static class InputMapping {
	/// <summary>
	/// Threshold is on the 0 to 255 button scale; StickThreshold is half of full stick deflection.
	/// </summary>
	const int LeftTrigger = 0x0400, RightTrigger = 0x0800, Threshold = 30, StickThreshold = 16384;
	public static IReadOnlyList<(string Id, string Label, int Code)> Actions { get; } = [
		("Cross", "Cross", 0x1000), ("Circle", "Circle", 0x2000), ("Square", "Square", 0x4000), ("Triangle", "Triangle", 0x8000),
		("L1", "L1", 0x0100), ("R1", "R1", 0x0200), ("L2", "L2", LeftTrigger), ("R2", "R2", RightTrigger),
		("L3", "L3", 0x0040), ("R3", "R3", 0x0080), ("Start", "Start", 0x0010), ("Select", "Select", 0x0020),
		("Up", "Up", 0x0001), ("Down", "Down", 0x0002), ("Left", "Left", 0x0004), ("Right", "Right", 0x0008)];
	// Keyboard only: the right stick, which the game uses for voice commands (and the modern camera).
	public static IReadOnlyList<(string Id, string Label)> Camera { get; } = [
		("CameraUp", "Right stick up"), ("CameraDown", "Right stick down"),
		("CameraLeft", "Right stick left"), ("CameraRight", "Right stick right")];
	static readonly Dictionary<int, string> Xbox = new() {
		[0x1000] = "A", [0x2000] = "B", [0x4000] = "X", [0x8000] = "Y", [0x0100] = "LB", [0x0200] = "RB",
		[LeftTrigger] = "LT", [RightTrigger] = "RT", [0x0040] = "LS", [0x0080] = "RS", [0x0010] = "Menu", [0x0020] = "View",
		[0x0001] = "D-pad up", [0x0002] = "D-pad down", [0x0004] = "D-pad left", [0x0008] = "D-pad right" };
	static readonly Dictionary<int, string> Keys = new() {
		[8] = "Backspace", [9] = "Tab", [13] = "Enter", [19] = "Pause", [20] = "Caps Lock", [27] = "Esc", [32] = "Space",
		[33] = "Page Up", [34] = "Page Down", [35] = "End", [36] = "Home", [37] = "Left arrow", [38] = "Up arrow",
		[39] = "Right arrow", [40] = "Down arrow", [45] = "Insert", [46] = "Delete", [106] = "Num *", [107] = "Num +",
		[109] = "Num -", [110] = "Num .", [111] = "Num /", [160] = "Left Shift", [161] = "Right Shift", [162] = "Left Ctrl",
		[163] = "Right Ctrl", [164] = "Left Alt", [165] = "Right Alt", [186] = ";", [187] = "=", [188] = ",", [189] = "-",
		[190] = ".", [191] = "/", [192] = "`", [219] = "[", [220] = "\\", [221] = "]", [222] = "'" };

	public static Dictionary<string, int> KeyboardDefaults() => new() {
		["Up"] = 87, ["Down"] = 83, ["Left"] = 65, ["Right"] = 68, ["Cross"] = 75, ["Circle"] = 76, ["Square"] = 74,
		["Triangle"] = 73, ["L1"] = 81, ["R1"] = 69, ["L2"] = 49, ["R2"] = 51, ["L3"] = 90, ["R3"] = 88, ["Start"] = 13,
		["Select"] = 8, ["CameraUp"] = 38, ["CameraDown"] = 40, ["CameraLeft"] = 37, ["CameraRight"] = 39 };
	public static Dictionary<string, int> PadDefaults() => Actions.ToDictionary(a => a.Id, a => a.Code);

	// Analog movement (the modern camera) drives the left stick from the movement keys instead of the D-pad.
	public static Pad Keyboard(Dictionary<string, int> map, Func<int, bool> keyDown, bool analogMovement) {
		bool Down(string id) => keyDown(map.GetValueOrDefault(id));
		// Holding both keys cancels to 0; one key gives full deflection of 32767 or -32767.
		short Axis(string negative, string positive) => (short)((Down(positive) ? 32767 : 0) - (Down(negative) ? 32767 : 0));
		ushort buttons = 0;
		foreach (var (id, _, code) in Actions)
			if (code is not (LeftTrigger or RightTrigger) && !(analogMovement && code <= 0x0008) && Down(id)) buttons |= (ushort)code;
		return new Pad(buttons, Down("L2") ? (byte)255 : (byte)0, Down("R2") ? (byte)255 : (byte)0,
			analogMovement ? Axis("Left", "Right") : (short)0, analogMovement ? Axis("Down", "Up") : (short)0,
			Axis("CameraLeft", "CameraRight"), Axis("CameraDown", "CameraUp"));
	}

	static byte Value(Pad pad, int source) => source switch {
		LeftTrigger => pad.LT, RightTrigger => pad.RT, _ => (pad.Buttons & source) != 0 ? (byte)255 : (byte)0 };

	public static Pad RemapPad(Pad pad, PadProfile profile) {
		// The dead zone is a percent clamped to 0 to 30 and turned into stick units; 10 gives
		// 3276.
		int zone = Math.Clamp(profile.DeadZone, 0, 30) * 32767 / 100;
		short Zone(int value, bool invert) {
			int magnitude = Math.Abs(value);
			// Values past the zone are rescaled so the output starts at 0 at its edge and reaches
			// full deflection at the end; with zone 3276, an input of 20000 becomes 18581. The
			// clamp keeps an inverted -32768 within short range.
			value = magnitude <= zone ? 0 : Math.Sign(value) * (magnitude - zone) * 32767 / (32767 - zone);
			return (short)Math.Clamp(invert ? -value : value, -32768, 32767);
		}
		ushort buttons = 0;
		byte lt = 0, rt = 0;
		foreach (var (id, _, code) in Actions) {
			// A control with no profile entry reads its own code. A trigger control copies its
			// source's value as is, so a button source gives 0 or 255.
			var value = Value(pad, profile.Buttons.GetValueOrDefault(id, code));
			if (code == LeftTrigger) lt = value;
			else if (code == RightTrigger) rt = value;
			else if (value > Threshold) buttons |= (ushort)code;
		}
		// Swapping happens before the dead zone and inversion, so InvertRightY applies to
		// whichever stick ends up on the right.
		var (lx, ly, rx, ry) = profile.SwapSticks ? (pad.RX, pad.RY, pad.LX, pad.LY) : (pad.LX, pad.LY, pad.RX, pad.RY);
		return new Pad(buttons, lt, rt, Zone(lx, false), Zone(ly, false), Zone(rx, false), Zone(ry, profile.InvertRightY));
	}

	// The pad sources held now, for binding capture.
	public static List<int> Pressed(Pad pad) => Actions.Where(a => Value(pad, a.Code) > Threshold).Select(a => a.Code).ToList();

	// Whether a PS2 control (or a keyboard right-stick direction) is active in a mapped state.
	public static bool ActionPressed(Pad pad, string id) => id switch {
		"CameraUp" => pad.RY > StickThreshold, "CameraDown" => pad.RY < -StickThreshold,
		"CameraLeft" => pad.RX < -StickThreshold, "CameraRight" => pad.RX > StickThreshold,
		_ => Actions.Any(a => a.Id == id && Value(pad, a.Code) > Threshold) };

	/// <summary>
	/// Code 0 means unbound. Keyboard digits and letters show as their character, 96 to 105 as
	/// numpad digits, and 112 to 135 as F1 to F24. Other kinds fall back to the PS2 label; an
	/// unknown code yields a default tuple whose label is null, hence "Button n".
	/// </summary>
	public static string SourceName(int code, string kind) => code == 0 ? "Not set" : kind switch {
		"keyboard" => code switch {
			>= 48 and <= 57 or >= 65 and <= 90 => ((char)code).ToString(),
			>= 96 and <= 105 => "Num " + (code - 96),
			>= 112 and <= 135 => "F" + (code - 111),
			_ => Keys.GetValueOrDefault(code, "Key " + code) },
		"xbox" => Xbox.GetValueOrDefault(code, "Button " + code),
		_ => Actions.FirstOrDefault(a => a.Code == code).Label ?? "Button " + code };

	// A key presses one control only: binding it takes it from any other control, whose ids are returned.
	public static string[] BindKeyboard(Dictionary<string, int> map, string target, int source) {
		// For example, binding source 75 to Circle while Cross holds 75 sets Cross to 0 and
		// returns ["Cross"]; rebinding a control to its current key clears nothing.
		var cleared = map.Where(b => b.Key != target && b.Value == source).Select(b => b.Key).ToArray();
		foreach (var id in cleared) map[id] = 0;
		map[target] = source;
		return cleared;
	}
}
