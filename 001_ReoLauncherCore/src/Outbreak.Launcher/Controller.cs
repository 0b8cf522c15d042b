/*
 * Turns PlayStation raw-input reports, XInput slots read through a delegate, or keyboard state
 * into one `Pad` state and publishes it into a memory-mapped view. `Attach` hooks the window's
 * messages and registers for raw input; `Hook` then keeps the `deviceNames` and `dualSense` maps
 * current and stores each pad's latest parsed report. `Publish` calls `Poll` to pick the
 * configured device and remap its input, writes the result between two sequence bumps, and then
 * reads the rumble request back from the same view to drive rumble and the light bar.
 */
using System.ComponentModel;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Outbreak.Launcher;

public sealed partial class Controller : IDisposable {
	public const uint Magic = 1380274000;
	[DllImport("user32", EntryPoint = "RegisterRawInputDevices", SetLastError = true)]
	static extern bool RegisterRawInputDevices(RawDevice[] devices, uint count, uint size);
	[DllImport("user32", EntryPoint = "GetRawInputData")]
	static extern uint GetRawInputData(nint input, uint command, nint data, ref uint size, uint headerSize);
	[DllImport("user32", EntryPoint = "GetForegroundWindow")]
	static extern nint GetForegroundWindow();
	[DllImport("user32", EntryPoint = "GetWindowThreadProcessId")]
	static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);
	[DllImport("user32", EntryPoint = "GetAsyncKeyState")]
	static extern short GetAsyncKeyState(int key);
	/// <summary>
	/// `healthLight` holds a colour packed as R&lt;&lt;16 | G&lt;&lt;8 | B. For example, R=255,
	/// G=65, B=127 packs to 0xFF417F, which is also the initial value.
	/// </summary>
	internal RumbleObservation RumbleOutput => Volatile.Read(ref rumbleObservation);
	internal DualSenseLight.Output LastDualSenseOutput => light.LastOutput;
	internal void SetHealthLight(PadLight color) => Interlocked.Exchange(ref healthLight,
		color.R << 16 | color.G << 8 | color.B);
	public readonly string MapName;
	private readonly MemoryMappedFile map;
	private readonly MemoryMappedViewAccessor view;
	private NativeWindowMessages? source;
	private int sequence;
	private uint packet;
	private Pad lastPublished;
	private string lastPublishedDevice = "";
	readonly DualSenseLight light;
	readonly ControllerRumble rumble;
	volatile bool sessionEnabled;
	int rumbleSessionStart;
	RumbleObservation rumbleObservation = new(false, "", false, new());
	int healthLight = 255 << 16 | 65 << 8 | 127;
	readonly private object injection = new();
	public Pad State { get; private set; }
	public bool Connected => SelectedDevice.Available;
	public bool SessionEnabled {
		get => sessionEnabled;
		set {
			// Only a false-to-true switch samples the Int32 at offset 36 of the view. `Publish`
			// later passes that value to `ControllerRumble.Read` as the session start.
			if (value && !sessionEnabled) Interlocked.Exchange(ref rumbleSessionStart, view.ReadInt32(36));
			sessionEnabled = value;
		}
	}
	public int DeadZone { get; set; }
	public uint Reports { get; private set; }
	public string? Transport { get; private set; }
	readonly Dictionary<nint, string> deviceNames = [];
	readonly Dictionary<string, PhysicalPad> dualSense = [];
	readonly Func<RawInputPads.Snapshot?> discoverPads;
	readonly Dictionary<uint, Pad> xbox = [];
	readonly Func<uint, Pad?> readXbox;
	readonly Func<long> inputClock;
	Settings config = new();
	long lastDiscovery;
	readonly FullscreenChord fullscreenChord = new();
	InputDevice lastSelected = new("", "", "playstation", false);
	ushort injectedButtons;
	long injectedUntil;
	internal sealed record RumbleObservation(bool Enabled, string? Device,
		bool Available, PadRumble Requested);
	private sealed record PhysicalPad(Pad Pad, string Transport, PadModel Model);
	/// <summary>
	/// Chains to the other constructor, using `RawInputPads.Enumerate` for discovery and
	/// `Environment.TickCount64` as the polling clock.
	/// </summary>
	public Controller(Func<uint, Pad?>? xboxReader = null,
		Action<uint, ushort, ushort>? xboxRumble = null)
		: this(xboxReader, xboxRumble, RawInputPads.Enumerate, () => Environment.TickCount64) {}
	public void Attach(nint hwnd) {
		if (!OperatingSystem.IsWindows()) return;
		source = NativeWindowMessages.FromHwnd(hwnd);
		source.AddHook(Hook);
		// Registers Generic Desktop joysticks (usage 4) and game pads (usage 5). Flags 0x2100 are
		// RIDEV_INPUTSINK | RIDEV_DEVNOTIFY, so input arrives while unfocused and device arrival
		// and removal raise WM_INPUT_DEVICE_CHANGE.
		RawDevice[] devices = [
			new() { Page = 1, Usage = 5, Flags = 0x2100, Window = hwnd },
			new() { Page = 1, Usage = 4, Flags = 0x2100, Window = hwnd }
		];
		if (!RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RawDevice>()))
			throw new Win32Exception(Marshal.GetLastWin32Error());

		RefreshDualSense();
	}
	private void RemoveDualSense(nint handle) {
		if (deviceNames.Remove(handle, out var path)) dualSense.Remove(path);
	}
	private void AddDualSense(RawInputPads.Device device) {
		// A raw-input handle reused for a different device path first drops the old path's entry.
		// A path that is already known keeps its last pad state.
		if (deviceNames.TryGetValue(device.Handle, out var current) && current != device.Path)
			RemoveDualSense(device.Handle);
		deviceNames[device.Handle] = device.Path;
		if (!dualSense.ContainsKey(device.Path))
			dualSense[device.Path] = new(new Pad(), device.Transport, device.Model);
	}
	private void RefreshDualSense() {
		var snapshot = discoverPads();
		if (snapshot is null) return;

		// Materialised with `ToArray` because `RemoveDualSense` edits `deviceNames` while it is
		// being filtered. A null snapshot leaves both maps unchanged.
		foreach (var stale in deviceNames.Keys.Where(h => !snapshot.Handles.Contains(h)).ToArray())
			RemoveDualSense(stale);
		foreach (var device in snapshot.Pads)
			AddDualSense(device);
	}
	private bool IsSupported(nint device) {
		if (deviceNames.ContainsKey(device)) return true;
		// Unknown handles are queried once. Recognised devices are registered so that later
		// reports take the dictionary fast path.
		var metadata = RawInputPads.Read(device);
		if (metadata is null) return false;
		AddDualSense(metadata);
		return true;
	}
	private nint Hook(nint hwnd, int message, nint wp, nint lp, ref bool handled) {
		// WM_INPUT_DEVICE_CHANGE: on removal (2) the device is dropped at once. On arrival (1)
		// `lastDiscovery` is set to -1000 so that the next `Poll` also rescans.
		if (message == 0x00FE) {
			if ((ulong)wp == 2) RemoveDualSense(lp);
			else if ((ulong)wp == 1) { lastDiscovery = -1000; RefreshDualSense(); }
		}
		if (message != 0x00FF) return 0;
		// The header size is RAWINPUTHEADER (two DWORDs plus two pointers). The first call only
		// queries the size, and a buffer outside header+8 to 64 KiB is refused.
		uint size = 0, header = (uint)(8 + IntPtr.Size * 2);
		GetRawInputData(lp, 0x10000003, 0, ref size, header);
		if (size < header + 8 || size > 65536) return 0;
		nint data = Marshal.AllocHGlobal((int)size);
		try {
			// Requires a full copy, type 2 (RIM_TYPEHID) and a supported device handle, read at
			// offset 8 (`hDevice`).
			if (GetRawInputData(lp, 0x10000003, data, ref size, header) != size
					|| Marshal.ReadInt32(data) != 2
					|| !IsSupported(Marshal.ReadIntPtr(data, 8))) return 0;
			int sizeInBytes = Marshal.ReadInt32(data, (int)header);
			int count = Marshal.ReadInt32(data, (int)header + 4);
			// The RAWHID fields `dwSizeHid` and `dwCount` follow the header. When several reports
			// are batched, only the last one is copied, and the size check keeps that copy inside
			// the buffer.
			if (sizeInBytes < 10 || count < 1
					|| (long)sizeInBytes * count > size - header - 8) return 0;
			var bytes = new byte[sizeInBytes];
			Marshal.Copy(data + (int)header + 8 + (count - 1) * sizeInBytes, bytes, 0, sizeInBytes);
			AcceptReport(Marshal.ReadIntPtr(data, 8), bytes);
		} finally {
			Marshal.FreeHGlobal(data);
		}
		return 0;
	}
	internal bool AcceptReport(nint device, byte[] bytes) {
		if (!deviceNames.TryGetValue(device, out var path)
				|| !dualSense.TryGetValue(path, out var current)
				|| !TryParse(bytes, current.Model, 0, out var pad)) return false;
		Reports++;
		// Any report other than a 64-byte report with ID 0x01 is labelled Bluetooth. This also
		// replaces an "Unknown" transport, which then makes the pad eligible for light output.
		Transport = bytes[0] == 0x01 && bytes.Length == 64 ? "USB" : "Bluetooth";
		dualSense[path] = current with { Pad = pad, Transport = Transport };
		return true;
	}
	public static bool TryParse(byte[] data, PadModel model, int deadZone, out Pad pad) {
		short Axis(byte value, bool invert) {
			// Centre 128 maps to 0, 255 to 32767 and 0 to -32768. The dead zone is a percentage
			// clamped to 0–30. With 10, dz is 3276, and byte 200 goes to 18576 and then to
			// (18576-3276)*32767/29491 = 16999. Inverting -32768 is clamped to 32767.
			int centred = value >= 128 ? (value - 128) * 32767 / 127 : (value - 128) * 256;
			int dz = Math.Clamp(deadZone, 0, 30) * 32767 / 100, magnitude = Math.Abs(centred);
			centred = magnitude <= dz ? 0 : Math.Sign(centred) * (magnitude - dz) * 32767 / (32767 - dz);
			return (short)Math.Clamp(invert ? -centred : centred, -32768, 32767);
		}
		pad = new Pad();
		if (data.Length < 10) return false;
		// The report ID, length and model choose the data offset and one of two layouts. The
		// "bluetooth" layout puts buttons at offset+4 and triggers at offset+7, and the other
		// layout swaps them. The length check of at least 10 keeps every read inside the array.
		var (offset, bluetooth) = (model, data[0]) switch {
			(PadModel.DualSense, 1) when data.Length == 10 || data.Length == 78 => (1, true),
			(PadModel.DualSense, 1) when data.Length == 64 => (1, false),
			(PadModel.DualSense, 49) when data.Length == 78 => (2, false),
			(PadModel.DualShock4, 1) => (1, true),
			(PadModel.DualShock4, >= 17 and <= 25) when data.Length >= 78 && (data[1] & 0x80) != 0 => (3, true),
			_ => (-1, false)
		};
		if (offset < 0) return false;
		int state = offset + (bluetooth ? 4 : 7);
		byte face = data[state], hat = data[state + 1];
		ushort buttons = 0;
		// The low nibble is a clockwise hat from 0 (up) to 7, and 8 or more means none. Diagonals
		// set two bits, so 1 gives up|right (0x0009). The output bits match XInput's button mask
		// positions.
		int direction = face & 0xf;
		if (direction is 7 or <= 1) buttons |= 0x0001;
		if (direction is >= 3 and <= 5) buttons |= 0x0002;
		if (direction is >= 5 and <= 7) buttons |= 0x0004;
		if (direction is >= 1 and <= 3) buttons |= 0x0008;
		if ((face & 32) != 0) buttons |= 0x1000;
		if ((face & 64) != 0) buttons |= 0x2000;
		if ((face & 16) != 0) buttons |= 0x4000;
		if ((face & 128) != 0) buttons |= 0x8000;
		if ((hat & 1) != 0) buttons |= 0x0100;
		if ((hat & 2) != 0) buttons |= 0x0200;
		if ((hat & 16) != 0) buttons |= 0x0020;
		if ((hat & 32) != 0) buttons |= 0x0010;
		if ((hat & 64) != 0) buttons |= 0x0040;
		if ((hat & 128) != 0) buttons |= 0x0080;
		int analogue = offset + (bluetooth ? 7 : 4);
		pad = new Pad(buttons, data[analogue], data[analogue + 1],
			Axis(data[offset], false), Axis(data[offset + 1], true),
			Axis(data[offset + 2], false), Axis(data[offset + 3], true));
		return true;
	}
	/// <summary>
	/// A later call replaces both the buttons and the deadline of an earlier one. The lock keeps
	/// the pair consistent with `Publish`.
	/// </summary>
	public void Inject(ushort buttons, int milliseconds) {
		lock (injection) {
			injectedButtons = buttons;
			injectedUntil = Environment.TickCount64 + milliseconds;
		}
	}
	public void Publish() {
		Poll();
		var current = State;
		lock (injection) if (Environment.TickCount64 < injectedUntil) current = current with { Buttons = (ushort)(current.Buttons | injectedButtons) };
		var device = SelectedDevice.Id;
		// `packet` only advances when the published pad or the selected device changes. `sequence`
		// advances on every call.
		if (current != lastPublished || device != lastPublishedDevice) { packet++; lastPublished = current; lastPublishedDevice = device; }
		// `sequence` is odd while the fields below are being written and even once they are
		// complete. The barriers keep the field writes between the two bumps, so a reader can
		// detect a torn read.
		view.Write(4, ++sequence);
		Thread.MemoryBarrier();
		view.Write(8, SessionEnabled ? 1U : 0U);
		view.Write(12, (uint)Environment.TickCount);
		view.Write(16, packet);
		view.Write(20, current.Buttons);
		view.Write(22, current.LT);
		view.Write(23, current.RT);
		view.Write(24, current.LX);
		view.Write(26, current.LY);
		view.Write(28, current.RX);
		view.Write(30, current.RY);
		Thread.MemoryBarrier();
		view.Write(4, ++sequence);
		var output = SelectedDevice;
		var requestedRumble = ControllerRumble.Read(view, SessionEnabled && config.RumbleEnabled,
			(uint)Environment.TickCount, Volatile.Read(ref rumbleSessionStart));
		rumble.Update(output, requestedRumble);
		Volatile.Write(ref rumbleObservation, new(SessionEnabled, output.Name,
			output.Available, requestedRumble));
		// With the session off, the fixed colour R=0, G=0x40, B=0xFF is used instead of
		// `healthLight`.
		int eventLight = SessionEnabled ? Volatile.Read(ref healthLight) : (0x40 << 8 | 0xff);
		// Light output goes only to an available DualSense whose transport is known. The "ps:"
		// prefix is stripped to get the `dualSense` key.
		bool physicalDualSense = output.Available && output.Kind == "playstation"
			&& dualSense[output.Id["ps:".Length..]] is { Model: PadModel.DualSense, Transport: not "Unknown" };
		light.Update(physicalDualSense ? output.Id["ps:".Length..] : null,
			physicalDualSense && dualSense[output.Id["ps:".Length..]].Transport == "Bluetooth",
			new((byte)(eventLight >> 16), (byte)(eventLight >> 8), (byte)eventLight), requestedRumble);
	}
	public void Dispose() {
		rumble.Dispose();
		light.Dispose();
		source?.RemoveHook(Hook);
		view.Dispose();
		map.Dispose();
	}
	public bool AnalogKeyboardMovement { get; set; }
	public Pad RawState { get; private set; }
	public int GameProcessId { get; set; }
	public int XboxCount => xbox.Count;
	public void Configure(Settings value) => config = value;
	/// <summary>
	/// Lists PlayStation pads in dictionary order, numbered only when there is more than one, then
	/// XInput slots in ascending order, and finally the keyboard. The list is therefore never
	/// empty.
	/// </summary>
	public IReadOnlyList<InputDevice> AvailableDevices => dualSense
		.Select((d, i) => new InputDevice("ps:" + d.Key,
			(d.Value.Model == PadModel.DualShock4 ? "DualShock 4" : "DualSense")
				+ (dualSense.Count > 1 ? " " + (i + 1) : "")
				+ (d.Value.Transport == "Unknown" ? "" : " (" + d.Value.Transport + ")"), "playstation", true))
		.Concat(xbox.Keys.Order().Select(slot => new InputDevice("xbox:" + slot,
			"Xbox / XInput controller " + (slot + 1), "xbox", true)))
		.Append(new InputDevice("keyboard", "Keyboard", "keyboard", true)).ToArray();
	public InputDevice SelectedDevice {
		get {
			var devices = AvailableDevices;
			// An empty ID selects the first entry. A saved ID that is absent yields an unavailable
			// placeholder named after the last match, so a missing "xbox:1" shows "Xbox / XInput
			// controller 2 — disconnected".
			var device = config.InputDeviceId.Length == 0
				? devices[0]
				: devices.FirstOrDefault(d => d.Id == config.InputDeviceId);
			if (device is not null) return lastSelected = device;
			return new(config.InputDeviceId, lastSelected.Id == config.InputDeviceId
				? lastSelected.Name + " — disconnected" : "Saved device — disconnected",
				config.InputDeviceId.StartsWith("xbox:") ? "xbox" : "playstation", false);
		}
	}
	public PadProfile Profile => SelectedDevice.Kind == "xbox" ? config.Xbox : config.PlayStation;
	public void Select(string id) {
		config.InputDeviceId = id;
		// Clears both states so that input from the previous device is not carried over.
		RawState = State = new Pad();
	}
	public void Poll() {
		long now = inputClock();
		// Rescans PlayStation pads and XInput slots 0–3 at most every 500 ms of `inputClock`.
		if (now - lastDiscovery >= 500) {
			lastDiscovery = now;
			RefreshDualSense();
			for (uint slot = 0; slot < 4; slot++) {
				var value = readXbox(slot);
				if (value is null) xbox.Remove(slot);
				else xbox[slot] = value;
			}
		}
		var selected = SelectedDevice;
		if (!selected.Available) { RawState = State = new Pad(); return; }
		if (selected.Kind == "keyboard") {
			if (!OperatingSystem.IsWindows()) {
				RawState = State = InputMapping.Keyboard(config.Keyboard, NativeControllers.KeyDown,
					AnalogKeyboardMovement && SessionEnabled);
				return;
			}
			GetWindowThreadProcessId(GetForegroundWindow(), out uint foreground);
			// On Windows, keys count only while the foreground window belongs to this process or
			// to `GameProcessId`. The high bit of `GetAsyncKeyState` means the key is down now,
			// and 0x0D is Enter and 0x11 is Control.
			bool focused = foreground == (uint)Environment.ProcessId
				|| (GameProcessId > 0 && foreground == GameProcessId);
			bool enterDown = (GetAsyncKeyState(0x0D) & 0x8000) != 0;
			bool controlDown = (GetAsyncKeyState(0x11) & 0x8000) != 0;
			bool suppressEnter = fullscreenChord.SuppressEnter(enterDown, controlDown);
			RawState = State = InputMapping.Keyboard(config.Keyboard,
				key => focused && !(key == 0x0D && suppressEnter)
					&& (GetAsyncKeyState(key) & 0x8000) != 0,
				AnalogKeyboardMovement && SessionEnabled);
			return;
		}
		if (selected.Kind == "xbox") {
			// Skips the "xbox:" prefix. Each poll re-reads the slot, and a null reading removes it
			// and zeroes the state. Keyboard input returns before `RemapPad`, so `State` equals
			// `RawState` there.
			uint slot = uint.Parse(selected.Id.AsSpan(5));
			var value = readXbox(slot);
			if (value is null) { xbox.Remove(slot); RawState = State = new Pad(); return; }
			xbox[slot] = value;
			RawState = value;
		} else RawState = dualSense[selected.Id["ps:".Length..]].Pad;
		State = InputMapping.RemapPad(RawState, Profile);
	}
	[StructLayout(LayoutKind.Sequential)]
	private struct RawDevice {
		public ushort Page, Usage;
		public uint Flags;
		public nint Window;
	}
}

/// <summary>
/// Requested motor strengths, both defaulting to 0.
/// </summary>
internal readonly record struct PadRumble(ushort Left = 0, ushort Right = 0);
