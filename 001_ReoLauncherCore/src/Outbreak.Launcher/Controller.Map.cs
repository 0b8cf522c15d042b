/*
 * Sets up the shared pad map and picks how pads are read and rumbled. Injected delegates win;
 * otherwise Windows uses XInput and other systems use NativeControllers. The 48-byte map is
 * stamped with Magic at offset 0 before anything else is written to it.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Outbreak.Launcher;

public sealed partial class Controller {
	[DllImport("xinput1_4", EntryPoint = "XInputGetState")]
	static extern uint XInputGetState(uint slot, out XInputState state);
	[DllImport("xinput1_4", EntryPoint = "XInputSetState")]
	static extern uint XInputSetState(uint slot, ref XInputVibration vibration);
	// The map the game reads: Magic at 0, sequence 4, session flag 8, tick 12, packet 16, pad 20-31, rumble block 32-47.
	// Named maps exist on Windows only; elsewhere the game reads its own input (PlatformRuntime) and the map stays private.
	internal Controller(Func<uint, Pad?>? xboxReader, Action<uint, ushort, ushort>? xboxRumble,
		Func<RawInputPads.Snapshot?> discoverPads, Func<long> inputClock) {
		// The "N" form of the Guid is 32 hex digits, so each controller gets its own name under
		// the session-local namespace.
		MapName = @"Local\REO-Pad-" + Guid.NewGuid().ToString("N");
		// A null name makes the map anonymous.
		map = MemoryMappedFile.CreateNew(OperatingSystem.IsWindows() ? MapName : null, 48);
		view = map.CreateViewAccessor(0, 48);
		view.Write(0, Magic);
		lastPublished = RawState = State = new Pad();
		light = new DualSenseLight();
		rumble = new ControllerRumble(xboxRumble ?? (OperatingSystem.IsWindows() ? XInputRumble : NativeControllers.Rumble));
		this.discoverPads = discoverPads;
		readXbox = xboxReader ?? (OperatingSystem.IsWindows() ? XInputRead : NativeControllers.Read);
		this.inputClock = inputClock;
	}
	/// <summary>
	/// A nonzero XInput status, such as an empty slot, yields null.
	/// </summary>
	static Pad? XInputRead(uint slot) => XInputGetState(slot, out var s) == 0
		? new(s.Buttons, s.LT, s.RT, s.LX, s.LY, s.RX, s.RY) : null;
	static void XInputRumble(uint slot, ushort left, ushort right) {
		var vibration = new XInputVibration { Left = left, Right = right };
		XInputSetState(slot, ref vibration);
	}
	[StructLayout(LayoutKind.Sequential)]
	private struct XInputState {
		public uint Packet;
		public ushort Buttons;
		public byte LT, RT;
		public short LX, LY, RX, RY;
	}
	[StructLayout(LayoutKind.Sequential)]
	private struct XInputVibration {
		public ushort Left, Right;
	}
}
