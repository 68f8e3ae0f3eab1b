/*
 * Builds page addresses from a page and a culture. The language picks the localized path, and the
 * region matters only where it selects a script.
 */
using System.Globalization;
using RemoteConnections.Core;

namespace RemoteConnections.Tests.Core;

public class WebsiteTests
{
	[Theory]
	[InlineData(Website.Page.Home, "https://belsarel.com/connect", "https://belsarel.com/de/connect")]
	[InlineData(Website.Page.WhatsNew, "https://belsarel.com/connect/whats-new", "https://belsarel.com/de/connect/whats-new")]
	[InlineData(Website.Page.Support, "https://belsarel.com/connect/support", "https://belsarel.com/de/connect/support")]
	[InlineData(Website.Page.Help, "https://belsarel.com/connect/help", "https://belsarel.com/de/connect/help")]
	[InlineData(Website.Page.Manual, "https://belsarel.com/connect/manual", "https://belsarel.com/de/connect/manual")]
	[InlineData(Website.Page.Privacy, "https://belsarel.com/privacy", "https://belsarel.com/de/privacy")]
	[InlineData(Website.Page.Download, "https://belsarel.com/connect/download", "https://belsarel.com/de/connect/download")]
	[InlineData(Website.Page.Contact, "https://belsarel.com/contact", "https://belsarel.com/de/contact")]
	public void EachPageHasItsAddressInEnglishAndGerman(Website.Page page, string english, string german)
	{
		Assert.Equal(english, Website.Url(page, CultureInfo.GetCultureInfo("en-US")));
		// The region does not matter here: de-CH uses the German paths.
		Assert.Equal(german, Website.Url(page, CultureInfo.GetCultureInfo("de-CH")));
	}

	[Fact]
	public void ALanguageWithoutPagesFallsBackAndRegionsFindTheirScript()
	{
		// Greek has no pages, so it falls back to the address without a language prefix.
		Assert.Equal("https://belsarel.com/coffee", Website.CoffeeUrl(CultureInfo.GetCultureInfo("el-GR")));
		// Portuguese of Portugal falls back for the help page, while pt-BR has its own coffee
		// page.
		Assert.Equal("https://belsarel.com/connect/help", Website.Url(Website.Page.Help, CultureInfo.GetCultureInfo("pt-PT")));
		Assert.Equal("https://belsarel.com/pt-br/coffee", Website.CoffeeUrl(CultureInfo.GetCultureInfo("pt-BR")));
		// zh-TW resolves to the zh-hant path through its Traditional script.
		Assert.Equal("https://belsarel.com/zh-hant/coffee", Website.CoffeeUrl(CultureInfo.GetCultureInfo("zh-TW")));
	}
}
