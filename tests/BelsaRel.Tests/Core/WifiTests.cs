/*
 * Checks two parsers of Wi-Fi QR payloads, WifiNetwork.Parse and WifiCode.TryParse, on the same
 * inputs. It covers field reading, unescaping, duplicates and open networks, showing where the two
 * agree and where they differ.
 */
using BelsaRel.Core;
using Xunit;

namespace BelsaRel.Tests.Core;

public class WifiTests
{
	[Fact]
	public void ANetworkIsReadFromItsFields()
	{
		// Leading spaces are skipped, fields may come in any order, and a password may contain
		// colons.
		Assert.Equal(new WifiNetwork("Home", "se:cret", "WPA", true), WifiNetwork.Parse("  WIFI:T:WPA;S:Home;P:se:cret;H:true;;"));
		Assert.Equal(new WifiCode("Home", "se:cret", "WPA", true), WifiCode.TryParse("  WIFI:T:WPA;S:Home;P:se:cret;H:true;;"));
		Assert.Null(WifiNetwork.Parse("https://example.com"));
		Assert.Null(WifiCode.TryParse("S:Home;"));
	}

	[Fact]
	public void EscapesAndQuotesAreTakenOff()
	{
		// The prefix is matched without regard to case, and backslash escapes for ";" and "\" are
		// undone.
		Assert.Equal("My;Net\\", WifiNetwork.Parse(@"wifi:S:My\;Net\\;;")!.Name);
		Assert.Equal("Café", WifiNetwork.Parse("WIFI:S:\"Café\";;")!.Name);
		// Escaped quotes stay in the name; only unescaped surrounding quotes are removed.
		Assert.Equal("\"Q\"", WifiNetwork.Parse("WIFI:S:\\\"Q\\\";;")!.Name);
		Assert.Equal("My;Net\\", WifiCode.TryParse(@"wifi:S:My\;Net\\;;")!.Name);
		Assert.Equal("Café", WifiCode.TryParse("WIFI:S:\"Café\";;")!.Name);
	}

	[Fact]
	public void TheNetworkKeepsTheFirstDuplicateAndTheCodeTheLast()
	{
		// With repeated S and P fields, WifiNetwork keeps the first values and WifiCode the last.
		Assert.Equal(("A", "1"), WifiNetwork.Parse("WIFI:S:A;P:1;S:B;P:2;;") is { } n ? (n.Name, n.Password) : default);
		Assert.Equal(("B", "2"), WifiCode.TryParse("WIFI:S:A;P:1;S:B;P:2;;") is { } c ? (c.Name, c.Password) : default);
	}

	[Fact]
	public void AnOpenNetworkHasNoPassword()
	{
		// nopass clears the password even when P is given, and an empty P also gives null.
		var open = WifiNetwork.Parse("WIFI:S:Cafe;T:nopass;P:ignored;;")!;
		Assert.Null(open.Password);
		Assert.False(open.HasPassword);
		Assert.Null(WifiNetwork.Parse("WIFI:S:Cafe;P:;;")!.Password);
		// Missing fields become empty strings, with no password and not hidden.
		Assert.Equal(new WifiNetwork("", null, "", false), WifiNetwork.Parse("WIFI:;;"));

		var code = WifiCode.TryParse("WIFI:S:Cafe;T:NOPASS;P:ignored;;")!;
		Assert.False(code.HasPassword);
		// WifiCode matches "NOPASS" too, and for a bare prefix it returns an empty password rather
		// than null.
		Assert.Equal(new WifiCode("", "", "", false), WifiCode.TryParse("WIFI:"));
	}
}
