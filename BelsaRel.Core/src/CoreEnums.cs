namespace BelsaRel.Core;

/// <summary>Which sides of a picture the torn edge style tears. The app casts a list index to it.</summary>
public enum TornSides
{
	Bottom,
	Right,
	All,
	Left,
}

/// <summary>What kind of personal data SensitiveText found.</summary>
public enum SensitiveKind
{
	Email,
	WebAddress,
	Iban,
	CardNumber,
	IpAddress,
	Phone,
	FoundText,
}

/// <summary>The one-shot animation played on capture. The zero member is the default a new settings file gets.</summary>
public enum CaptureAnimation
{
	Standard,
	None,
	Lift,
	Card,
	Flip,
	Polaroid,
	Hologram,
}
