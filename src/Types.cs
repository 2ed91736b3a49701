namespace grdlic {

/// <summary>
/// Code returned by the Torlavik native library.
/// </summary>
public enum Status
{
    /// <summary>Success</summary>
    OK = 0,
    /// <summary>A parameter or a handle is invalid</summary>
    INVALID_PARAMETER = 1,
    /// <summary>No dongle, licence or feature was found</summary>
    NOT_FOUND = 2,
    /// <summary>The license distribution server refused the request</summary>
    SERVER_REFUSED = 3,
    /// <summary>A signature does not match</summary>
    INVALID_SIGNATURE = 4
}

/// <summary>
/// Block mode of feature encryption.
/// </summary>
public enum FeatureEncryptMode
{
    /// <summary>Electronic codebook</summary>
    ECB = 0,
    /// <summary>Cipher block chaining</summary>
    CBC = 1
}

/// <summary>
/// Mode of writing to a torlavik memory area.
/// </summary>
public enum GrdMemoryWriteMode
{
    /// <summary>Writes the data over the area</summary>
    Write = 0
}

/// <summary>
/// Vendor codes that give access to the vendor's licenses.
/// </summary>
public class VendorCodes
{
    internal uint m_publicCode;
    internal uint m_privateReadCode;
    internal uint m_privateWriteCode;

    /// <summary>
    /// Creates vendor codes
    /// </summary>
    /// <param name="publicCode">public code</param>
    /// <param name="privateReadCode">private read code</param>
    /// <param name="privateWriteCode">private write code</param>
    public VendorCodes(uint publicCode, uint privateReadCode, uint privateWriteCode)
    {
        m_publicCode = publicCode;
        m_privateReadCode = privateReadCode;
        m_privateWriteCode = privateWriteCode;
    }
}

/// <summary>
/// Network license server to search for licenses on.
/// </summary>
public class NetServer
{
    internal string hostName;
    internal uint hostPort;
    internal string broadcastAddress;

    /// <summary>
    /// Creates a network server description
    /// </summary>
    /// <param name="hostName">host name of the server</param>
    /// <param name="hostPort">port of the server</param>
    /// <param name="broadcastAddress">broadcast address to search the server on</param>
    public NetServer(string hostName, uint hostPort, string broadcastAddress)
    {
        this.hostName = hostName;
        this.hostPort = hostPort;
        this.broadcastAddress = broadcastAddress;
    }
}

/// <summary>
/// Which licenses are visible to a search or a login.
/// </summary>
public class Visibility
{
    internal uint m_licenseId;
    internal uint m_remoteMode;
    internal uint m_dongleModel;
    internal uint m_flags;
    internal uint m_productNumber;
    internal NetServer m_netserver;

    /// <summary>
    /// Creates a visibility
    /// </summary>
    /// <param name="licenseId">license id</param>
    /// <param name="remoteMode">remote mode</param>
    /// <param name="dongleModel">dongle model</param>
    /// <param name="flags">flags</param>
    /// <param name="productNumber">product number</param>
    /// <param name="netserver">network server, or null</param>
    public Visibility(uint licenseId, uint remoteMode, uint dongleModel,
                      uint flags, uint productNumber, NetServer netserver)
    {
        m_licenseId = licenseId;
        m_remoteMode = remoteMode;
        m_dongleModel = dongleModel;
        m_flags = flags;
        m_productNumber = productNumber;
        m_netserver = netserver;
    }
}

/// <summary>
/// Customer data sent with an activation.
/// </summary>
public class CustomerInfo
{
    internal string m_firstName;
    internal string m_lastName;
    internal string m_email;
    internal string m_companyName;
    internal string m_phone;

    /// <summary>
    /// Creates customer info
    /// </summary>
    /// <param name="firstName">first name</param>
    /// <param name="lastName">last name</param>
    /// <param name="email">e-mail</param>
    /// <param name="companyName">company name</param>
    /// <param name="phone">phone</param>
    public CustomerInfo(string firstName, string lastName, string email,
                        string companyName, string phone)
    {
        m_firstName = firstName;
        m_lastName = lastName;
        m_email = email;
        m_companyName = companyName;
        m_phone = phone;
    }
}

}
