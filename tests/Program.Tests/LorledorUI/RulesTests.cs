using Lorledor.UI;
using Xunit;

namespace Program.Tests.LorledorUI;

/// <summary>The rules the controls and services rest on.</summary>
public sealed class RulesTests
{
    [Theory]
    [InlineData("1,3,5-8", new[] { 1, 3, 5, 6, 7, 8 })]
    [InlineData("2-3, 2", new[] { 2, 3 })]
    [InlineData("", new int[0])]
    public void APageRange_GivesItsPages(string text, int[] pages) => Assert.Equal(pages, StratumPdf.ParsePages(text, 10));

    [Theory]
    [InlineData("11")]
    [InlineData("5-3")]
    [InlineData("0")]
    [InlineData("one")]
    public void APageRangeOutsideTheDocument_IsRefused(string text) => Assert.Null(StratumPdf.ParsePages(text, 10));

    [Fact]
    public void ALicenceNotSignedByTheShippedKey_IsRefused()
    {
        // A well-formed licence whose 64 signature bytes no key of the product made.
        var text = "-----BEGIN STRATUM LICENCE-----\ntype: Acme Ltd\nproducts: TimeLog, Viewer\nseats: 3\nupdates-until: 2027-01-31\nissued: 2026-02-01\nid: 42\n\nsignature: "
            + Convert.ToBase64String(Enumerable.Repeat((byte)1, 64).ToArray()) + "\n";
        Assert.Null(StratumLicence.Parse(text, out var problem));
        Assert.Equal("Licence signature invalid.", problem);
    }
}
