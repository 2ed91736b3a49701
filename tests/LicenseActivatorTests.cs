/*
 * Checks the activator for localhost port 8080. The online path activates a serial number and then
 * updates, checks or removes license id 1. The offline path creates a request, sends it and
 * installs a response. Field initializers run before the constructor body, so the activator is
 * built before the native library path is set.
 */
using System;
using System.Net;
using System.Text;
using grdlic;
using Xunit;

public class LicenseActivatorTests
{
    private GrdlicApi.LicenseActivator m_activator = new GrdlicApi.LicenseActivator("localhost", 8080);
    private CustomerInfo m_customer = new CustomerInfo("Ada", "Lovelace", "ada@example.org", "Analytical", "123");

    public LicenseActivatorTests()
    {
        GrdlicApi.SetPathToNativeLib(AppContext.BaseDirectory, "libgrdlic.so", "libgrdlic.so");
    }

    [Fact]
    public void SerialNumberFormatIsChecked()
    {
        // Groups joined by single hyphens pass, while a doubled hyphen and null are rejected.
        Assert.Equal(Status.OK, m_activator.CheckSerialNumberFormat("AB12-CD34-EF56"));
        Assert.Equal(Status.INVALID_PARAMETER, m_activator.CheckSerialNumberFormat("AB12--CD34"));
        Assert.Equal(Status.INVALID_PARAMETER, m_activator.CheckSerialNumberFormat(null));
    }

    [Fact]
    public void OnlineLeaseIsRefusedAndNoLicenseIsKept()
    {
        uint licenseId;
        Assert.Equal(Status.INVALID_PARAMETER, m_activator.Activate(null, m_customer, out licenseId));
        // A trailing hyphen is a parameter error, like null, while the well-formed AB12-CD34 gets
        // SERVER_REFUSED.
        Assert.Equal(Status.INVALID_PARAMETER, m_activator.Activate("AB12-", m_customer, out licenseId));
        Assert.Equal(Status.SERVER_REFUSED, m_activator.Activate("AB12-CD34", m_customer, out licenseId));
        Assert.Equal(0u, licenseId);
        // Since the refused activation kept no license, id 1 is unknown to every maintenance call.
        Assert.Equal(Status.NOT_FOUND, m_activator.Update(1));
        Assert.Equal(Status.NOT_FOUND, m_activator.CheckUpdateIsAvailable(1));
        Assert.Equal(Status.NOT_FOUND, m_activator.CheckIsNotBanned(1));
        Assert.Equal(Status.NOT_FOUND, m_activator.Remove(1));
    }

    [Fact]
    public void OfflineLeaseIsRefusedAndNoResponseInstalls()
    {
        byte[] request, update, response;
        Assert.Equal(Status.OK, m_activator.CreateActivationRequest(out request));
        // The request bytes are UTF-8 text naming the local host, compared here against
        // Dns.GetHostName.
        Assert.Equal("activation request: host=" + Dns.GetHostName(), Encoding.UTF8.GetString(request));
        Assert.Equal(Status.SERVER_REFUSED, m_activator.SendActivationRequest("AB12-CD34", m_customer, request, out response));
        Assert.Null(response);
        Assert.Equal(Status.NOT_FOUND, m_activator.CreateUpdateRequest(1, out update));
        // With no license id 1, no update request is produced.
        Assert.Null(update);
        Assert.Equal(Status.SERVER_REFUSED, m_activator.SendUpdateRequest(request, out response));
        // Three arbitrary bytes fail the signature check instead of being installed.
        Assert.Equal(Status.INVALID_SIGNATURE, m_activator.InstallLicense(new byte[] { 1, 2, 3 }));
    }
}
