namespace BelsaRel.Core;

// The shape of the webcam picture-in-picture a recording can carry.
public enum CameraShape
{
	Circle,
	RoundedRectangle,
}

// How large the webcam picture is drawn on the recording.
public enum CameraSize
{
	Small,
	Medium,
	Large,
}

// Whether the recording shows every key pressed or only shortcuts.
public enum KeystrokeMode
{
	Shortcut,
	AllKeys,
}

// Where the key display sits on the recording.
public enum KeystrokePosition
{
	Top,
	Bottom,
	Left,
	Right,
}
