/*
 * Parses discovery replies into found-bulb records, accepting CRLF or bare LF line ends, rejecting
 * replies without an id, without a location or with a host that is not an IP, and falling back to
 * a default port.
 */
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class ParseTests
	{
		const string reply = "HTTP/1.1 200 OK\r\nCache-Control: max-age=3600\r\nLocation: yeelight://10.0.0.7:55444\r\nid: 0x00000000ABCDEF12\r\nmodel: color\r\nfw_ver: 18\r\nsupport: a b  c\r\nbright: 80\r\npower: on\r\nname: Desk\r\n";

		[Fact]
		public void ParsesAFullReplyWithCrLfOrBareLf()
		{
			foreach (string text in new[] { reply, reply.Replace("\r\n", "\n") })
			{
				YeeLightFound found = YeeLightFound.Parse(text);
				// The id is stored in lower case.
				Assert.Equal("0x00000000abcdef12", found.Id);
				Assert.Equal("10.0.0.7", found.Address);
				Assert.Equal(55444, found.Port);
				Assert.Equal(("color", "18", "Desk"), (found.Model, found.Firmware, found.Name));
				// The double space yields no empty entry.
				Assert.Equal(new[] { "a", "b", "c" }, found.Support);
				// Props holds exactly one entry, and its value is 80.
				Assert.Equal("80", Assert.Single(found.Props).Value);
			}
		}

		[Fact]
		public void RefusesAReplyWithoutIdOrLocationOrWithABadAddress()
		{
			Assert.Null(YeeLightFound.Parse(reply.Replace("id: 0x00000000ABCDEF12\r\n", string.Empty)));
			Assert.Null(YeeLightFound.Parse(reply.Replace("Location: yeelight://10.0.0.7:55444\r\n", string.Empty)));
			// A host name in place of an IP makes the whole reply invalid.
			Assert.Null(YeeLightFound.Parse(reply.Replace("10.0.0.7", "desk.local")));
		}

		[Fact]
		public void TakesTheControlPortWhenLocationHasNone()
		{
			Assert.Equal(55443, YeeLightFound.Parse(reply.Replace(":55444", string.Empty)).Port);
		}
	}
}
