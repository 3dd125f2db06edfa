/*
 * Covers licence handling that needs no valid key: a foreign signature, a malformed key, a short
 * code with no server to answer it, and loading with no licence file. Every test also asserts that
 * the program stays unlicensed.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TalriNor.Tests;

public class LicenseTests
{
    /// <summary>
    /// Base64url without padding, the encoding each dot-separated part of a key uses here.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void KeySignedByAnotherKeyIsRefused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] payload = Encoding.UTF8.GetBytes("{\"m\":\"*\",\"n\":\"Test\"}");
        // The payload is well formed but signed by a freshly made key, so verification fails,
        // nothing is written and the result is lic.bad.
        byte[] sig = other.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        Assert.Equal("lic.bad", License.Activate(B64(payload) + "." + B64(sig)));
        Assert.False(License.IsLicensed);
        Assert.False(File.Exists(License.LicensePath));
        // A key with no dot separator is refused the same way.
        Assert.Equal("lic.bad", License.Activate("onlyonepart"));
        Assert.False(License.IsLicensed);
    }

    [Fact]
    public async Task ShortCodeWithNoServerGivesNetworkError()
    {
        Assert.Equal("lic.net", await License.ActivateAsync("ABCD-1234"));
        Assert.False(License.IsLicensed);
    }

    [Fact]
    public void LoadWithNoLicenceFileLeavesTheProgramUnlicensed()
    {
        // HOME points to the temp folder set up by UserDirs, so the licence path cannot hit a real
        // licence.
        Assert.StartsWith(Environment.GetEnvironmentVariable("HOME")!, License.LicensePath);
        License.Load();
        Assert.False(License.IsLicensed);
        Assert.Equal("", License.Name);
    }
}
