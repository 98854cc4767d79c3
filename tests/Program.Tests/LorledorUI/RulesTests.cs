using System.Security.Cryptography;
using System.Text;
using Lorledor.UI;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Program.Tests.LorledorUI;

/// <summary>The rules the controls and services rest on.</summary>
[Collection("StratumUpdate.Site")] // one test reads the default site, which Update/UpdateSiteTests points elsewhere while they run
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
    public void WhatsNew_ListsTheReleasesBetweenTheRunningBuildAndTheOffer_NewestFirst()
    {
        var info = StratumUpdate.Parse("TimeLog", """
            { "version": "2026.5.19.0", "installer": "setup.exe", "size": 10, "sha256": "00", "notes": ["Faster start"], "released": "2026-05-19",
              "history": [ { "version": "2026.4.2", "released": "2026-04-02", "notes": "Week view" },
                           { "version": "2026.3.1", "notes": "Older" } ] }
            """);
        Assert.Equal("Faster start", info.Notes);
        Assert.Equal(new DateOnly(2026, 5, 19), info.Released);
        var releases = StratumUpdate.WhatsNew(info, info.Version, new Version(2026, 3, 1));
        Assert.Equal([new Version(2026, 5, 19, 0), new Version(2026, 4, 2)], releases.Select(r => r.Version));
        Assert.StartsWith("Version 2026.5.19 (2026-05-19)", StratumUpdate.WhatsNewText(releases, new Version(2026, 3, 1)));
        Assert.Equal("https://downloads.example/updates/TimeLog/setup.exe", info.Url);
    }

    [Fact]
    public void TheEmptyStringTable_ReadsAsEmpty()
    {
        using var bar = new StratumScrollBar();
        Assert.Equal("", bar.About);
    }

    /// <summary>StratumLicence's own Parse against a given public key (internal: the shipped keys' private halves are not to be had).</summary>
    private static StratumLicence? Parse(string text, string key, out string? problem)
    {
        var parse = typeof(StratumLicence).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Single(m => m.Name == "Parse" && m.GetParameters().Length == 3);
        object?[] args = [text, key, null];
        var licence = (StratumLicence?)parse.Invoke(null, args);
        problem = (string?)args[2];
        return licence;
    }

    /// <summary>A licence signed with a test key (the product's own private key is not to be had).</summary>
    private static (string Text, string PublicKey) Signed(params string[] fields)
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var body = string.Join("\n", new[] { "-----BEGIN STRATUM LICENCE-----" }.Concat(fields));
        var signer = new ECDsaSigner();
        signer.Init(true, pair.Private);
        using var sha = SHA256.Create();
        var rs = signer.GenerateSignature(sha.ComputeHash(Encoding.UTF8.GetBytes(body)));
        byte[] Fixed(Org.BouncyCastle.Math.BigInteger n) { var b = n.ToByteArrayUnsigned(); return new byte[32 - b.Length].Concat(b).ToArray(); }
        var signature = Convert.ToBase64String(Fixed(rs[0]).Concat(Fixed(rs[1])).ToArray());
        var key = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded());
        return (body + "\n\nsignature: " + signature + "\n", key);
    }

    private static readonly string[] Fields = ["type: Acme Ltd", "products: TimeLog, Viewer", "seats: 3", "updates-until: 2027-01-31", "issued: 2026-02-01", "id: 42"];

    [Fact]
    public void ALicenceWhoseSignatureMatchesItsBody_IsRead()
    {
        var (text, key) = Signed(Fields);
        var licence = Parse(text, key, out var problem);
        Assert.Null(problem);
        Assert.NotNull(licence);
        Assert.Equal("Acme Ltd", licence!.Company);
        Assert.True(licence.Covers("viewer"));
        Assert.Equal(new DateOnly(2027, 1, 31), licence.UpdatesUntil);
    }

    [Fact]
    public void AnAlteredLicence_OrOneSignedByAnotherKey_IsRefused()
    {
        var (text, key) = Signed(Fields);
        Assert.Null(Parse(text.Replace("seats: 3", "seats: 300"), key, out var altered));
        Assert.Equal("Licence signature invalid.", altered);
        Assert.Null(StratumLicence.Parse(text, out var foreign));
        Assert.Equal("Licence signature invalid.", foreign);
    }
}
