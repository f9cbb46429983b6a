using System.Globalization;
using System.Text;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace LORVOLIA.Tests.Core;

public class HandbookTests
{
    [Fact]
    public void Shipped_handbook_builds_frames_and_parses_replies()
    {
        // The repository looks handbooks up by name inside HandbooksPath, which here is the folder
        // copied next to the test binaries.
        var repository = new HandbookRepository(NullLogger<HandbookRepository>.Instance, new HandbookParser())
        {
            HandbooksPath = Path.Combine(AppContext.BaseDirectory, "handbooks")
        };
        var handbook = repository.LoadHandbook("standin-cat");
        Assert.NotNull(handbook);

        // The null-forgiving operator is safe only for commands the handbook can encode; the null
        // case is asserted separately below.
        string Frame(string command, params (string, object)[] parameters)
            => Encoding.ASCII.GetString(handbook.BuildCommand(command, null, parameters)!);
        Assert.Equal("FA;", Frame("get_frequency_a"));
        // The expected frame shows vfo "B" choosing the FB command and 7074000 zero-padded to
        // eleven digits.
        Assert.Equal("FB00007074000;", Frame("set_frequency", ("frequency", 7074000L), ("vfo", "B")));
        // Lower-case "usb" still encodes, as mode 2.
        Assert.Equal("MD2;", Frame("set_mode", ("mode", "usb")));
        Assert.Equal("TX;", Frame("set_ptt", ("enabled", 1)));
        // A mode with no encoding in the handbook yields null instead of a frame.
        Assert.Null(handbook.BuildCommand("set_mode", null, ("mode", "DV")));

        // The eleven reply digits 00014074000 come back as the long 14074000.
        Assert.Equal(14074000L, handbook.ParseResponse("get_frequency_a", Encoding.ASCII.GetBytes("FA00014074000;"))["frequency_a"]);
        Assert.Equal("USB", handbook.ParseResponse("get_mode", Encoding.ASCII.GetBytes("MD2;"))["mode"]);
        // An unrecognised reply gives an empty result, not an exception.
        Assert.Empty(handbook.ParseResponse("get_mode", Encoding.ASCII.GetBytes("?;")));
    }

    [Theory]
    [InlineData("00 45 07 14 00", "BCD", 5, 0, "14074500")]          // packed BCD, least significant byte first
    [InlineData("00 14 07 45 00", "BigEndianBcd", 5, 0, "14074500")]
    [InlineData("25", "D2", 1, 0, "37")]                             // plain binary byte
    [InlineData("50 01 01", "FRQ_3", 3, 0, "-150")]                  // inverse of the BCD_FRQ request format
    [InlineData("30 31 35 30", "ascii", 4, 10, "15")]                // "0150" divided by 10
    [InlineData("37", "ascii", 1, 0, "CW-R")]                        // value map
    [InlineData("38", "ascii", 1, 0, "8")]                           // unmapped value passes through
    [InlineData("30 31", "ascii", 4, 0, "")]                         // field runs past the reply
    public void Field_parse_rules(string hex, string format, int length, int divisor, string expected)
    {
        // Every case shares the value map "7" to "CW-R". A divisor of 0 in the data stands for no
        // divisor.
        var field = new ResponseFieldDefinition
        {
            Name = "value", Format = format, Length = length,
            Divisor = divisor == 0 ? null : divisor,
            ValueMap = new Dictionary<string, string> { ["7"] = "CW-R" }
        };
        // Turns the space-separated hex text into raw reply bytes.
        var reply = hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();

        // A null result becomes an empty string, which is what the case for a field running past
        // the reply expects.
        Assert.Equal(expected, Convert.ToString(field.Parse(reply), CultureInfo.InvariantCulture) ?? string.Empty);
    }

    [Fact]
    public void Hex_request_round_trips_through_the_bcd_parser()
    {
        var request = new RequestDefinition
        {
            FrameTemplate = "FE FE {ADDR} E0 05 {frequency} FD",
            Parameters = [new ParameterDefinition { Name = "frequency", Format = "BCD5" }]
        };
        // The address "0x94" lands as byte 94. BCD5 writes 14074500 as 00 45 07 14 00, least
        // significant pair first.
        var frame = request.Build("0x94", true, ("frequency", 14074500L))!;

        Assert.Equal("FE-FE-94-E0-05-00-45-07-14-00-FD", BitConverter.ToString(frame));
        // Reading five bytes from index 5 of the built frame returns the frequency, so BCD5
        // requests and BCD replies are inverses.
        Assert.Equal(14074500L, new ResponseFieldDefinition { Format = "BCD", StartIndex = 5, Length = 5 }.Parse(frame));
    }
}
