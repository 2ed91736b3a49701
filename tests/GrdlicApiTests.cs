/*
 * Checks the static wrapper calls against the library chosen in the constructor: the API version,
 * license listing, dongle calls and digest verification.
 */
using System;
using grdlic;
using Xunit;

public class GrdlicApiTests
{
    public GrdlicApiTests()
    {
        GrdlicApi.SetPathToNativeLib(AppContext.BaseDirectory, "libgrdlic.so", "libgrdlic.so");
    }

    [Fact]
    public void ApiVersionIsReadFromTheChosenLibrary()
    {
        uint major, minor;
        // The call itself returns 1, besides writing version 1.0 to its out parameters.
        Assert.Equal(1u, GrdlicApi.GrdGetApiVersion(out major, out minor));
        Assert.Equal(1u, major);
        Assert.Equal(0u, minor);
    }

    [Fact]
    public void LicenseListIsEmptyWithOrWithoutNetServer()
    {
        Visibility visibility = new Visibility(1, 2, 3, 4, 5, new NetServer("localhost", 3185, "127.255.255.255"));
        String licenses;
        Assert.Equal(Status.OK, GrdlicApi.GrdGetLicenseInfo(visibility, new VendorCodes(1, 2, 3), out licenses));
        Assert.Equal("[]", licenses);
        // Null visibility and null vendor codes are accepted and give the same empty list text
        // "[]".
        Assert.Equal(Status.OK, GrdlicApi.GrdGetLicenseInfo(null, null, out licenses));
        Assert.Equal("[]", licenses);
    }

    [Fact]
    public void NoDongleAnswers()
    {
        Assert.Equal(Status.NOT_FOUND, GrdlicApi.GrdLedBlink(1));
        // Null codes are a parameter error, while codes 1, 2, 3 get NOT_FOUND because no dongle is
        // present.
        Assert.Equal(Status.INVALID_PARAMETER, GrdlicApi.GrdSetDriverType(null, 1, 0));
        Assert.Equal(Status.NOT_FOUND, GrdlicApi.GrdSetDriverType(new VendorCodes(1, 2, 3), 1, 0));
    }

    [Fact]
    public void DigestIsVerified()
    {
        byte[] key = new byte[32], data = { 1, 2, 3 };
        // A null digest is a parameter error, while a 40-byte digest of zeros is checked and fails
        // as a signature mismatch.
        Assert.Equal(Status.INVALID_PARAMETER, GrdlicApi.GrdVerifyDigest(key, data, null));
        Assert.Equal(Status.INVALID_SIGNATURE, GrdlicApi.GrdVerifyDigest(key, data, new byte[40]));
    }
}
