namespace Outbreak.Launcher;

// Ctrl+Enter switches the game window to full screen: that Enter must not also reach the game.
internal sealed class FullscreenChord {
	bool enterWasDown, suppressing;
	public bool SuppressEnter(bool enterDown, bool controlDown) {
		// Decided only when Enter goes down. Releasing Ctrl while Enter is held keeps suppressing
		// until Enter is released.
		if (enterDown && !enterWasDown) suppressing = controlDown;
		enterWasDown = enterDown;
		return enterDown && suppressing;
	}
}
