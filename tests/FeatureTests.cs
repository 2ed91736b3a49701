/*
 * Checks that a feature whose login was refused rejects every later call with INVALID_PARAMETER
 * and leaves the caller's buffers unchanged or its out values empty. xUnit builds a new instance
 * for each test, so the constructor points the wrapper at the native library in the test output
 * folder before any feature call.
 */
using System;
using grdlic;
using Xunit;

public class FeatureTests
{
    public FeatureTests()
    {
        GrdlicApi.SetPathToNativeLib(AppContext.BaseDirectory, "libgrdlic.so", "libgrdlic.so");
    }

    [Fact]
    public void RefusedLoginLeavesEveryCallInvalidAndDataUnchanged()
    {
        GrdlicApi.Feature feature = new GrdlicApi.Feature(7);
        // The rest of the test relies on this refusal; feature 7 is never logged in, so the calls
        // below run without a valid login.
        Assert.Equal(Status.NOT_FOUND, feature.Login(new Visibility(0, 0, 0, 0, 0, null), new VendorCodes(1, 2, 3)));

        byte[] data = { 1, 2, 3, 4 }, iv = new byte[16];
        String info;
        byte[] signResult;
        long time;
        uint value;
        Assert.Equal(Status.INVALID_PARAMETER, feature.Check(new byte[32]));
        Assert.Equal(Status.INVALID_PARAMETER, feature.GetInfo(out info));
        // The out string stays null when the call fails.
        Assert.Null(info);
        Assert.Equal(Status.INVALID_PARAMETER, feature.Encrypt(data, FeatureEncryptMode.CBC, iv));
        Assert.Equal(Status.INVALID_PARAMETER, feature.Decrypt(data, FeatureEncryptMode.ECB, iv));
        // Neither Encrypt nor Decrypt touched the four input bytes.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, data);
        Assert.Equal(Status.INVALID_PARAMETER, feature.Sign(data, out signResult));
        // Even on failure, Sign hands back a 40-byte array, filled with zeros.
        Assert.Equal(new byte[40], signResult);
        Assert.Equal(Status.INVALID_PARAMETER, feature.GetTimeLimit(out time));
        Assert.Equal(Status.INVALID_PARAMETER, feature.GetRealTime(out time));
        // Only the value from the last of the two calls is checked here.
        Assert.Equal(0, time);
        Assert.Equal(Status.INVALID_PARAMETER, feature.GetMaxConcurrentResource(out value));
        Assert.Equal(Status.INVALID_PARAMETER, feature.GetRunCounter(out value));
        Assert.Equal(0u, value);
        Assert.Equal(Status.INVALID_PARAMETER, feature.MemoryRead(0, 0, 0, data));
        // A zero-length read leaves the buffer as it was.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, data);
        Assert.Equal(Status.INVALID_PARAMETER, feature.MemoryWrite(0, 0, GrdMemoryWriteMode.Write, 0, data));
        Assert.Equal(Status.INVALID_PARAMETER, feature.Logout());
    }
}
