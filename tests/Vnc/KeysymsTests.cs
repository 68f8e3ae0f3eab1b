using RemoteConnections.Vnc;

namespace RemoteConnections.Tests.Vnc;

public sealed class KeysymsTests
{
    [Theory]
    [InlineData('a', 0x61u)]
    [InlineData('é', 0xE9u)]
    [InlineData('€', 0x010020ACu)]
    [InlineData(0x1F600, 0x0101F600u)]
    [InlineData('\n', null)]
    [InlineData(0x85, null)]
    [InlineData(0xD800, null)]
    public void ForCharacterTakesLatin1AsItselfAndTheRestAsUnicode(int codePoint, uint? keysym)
        => Assert.Equal(keysym, Keysyms.ForCharacter(codePoint));

    [Fact]
    public void OptionAndCommandFollowTheServer()
    {
        // Alt and Super elsewhere; Apple's server takes Meta as Option and Alt as Command.
        Assert.Equal([0xFFE9u, 0xFFEAu, 0xFFEBu, 0xFFECu],
            [Keysyms.Option(false, false), Keysyms.Option(true, false), Keysyms.Command(false, false), Keysyms.Command(true, false)]);
        Assert.Equal([0xFFE7u, 0xFFE8u, 0xFFE9u, 0xFFEAu],
            [Keysyms.Option(false, true), Keysyms.Option(true, true), Keysyms.Command(false, true), Keysyms.Command(true, true)]);
    }

    [Fact]
    public void AnEmptyPasswordAnswersWithTheAllZeroKey()
    {
        // DES of a zero block under the all-zero key, which .NET's own DES refuses as weak.
        var block = Convert.FromHexString("8CA64DE9C1B123A7");
        Assert.Equal([.. block, .. block], VncCrypto.VncResponse(new byte[16], ""));
    }
}
