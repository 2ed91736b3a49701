/*
 * Declares sequential structs whose memory layouts the native library reads. They cover vendor
 * codes, a network server with inline byte buffers, a visibility record that embeds that server,
 * and customer fields held in fixed byte arrays. Fields stay in declaration order, so reordering
 * or resizing any field changes the layout.
 */
using System.Runtime.InteropServices;

namespace grdlic {

// Layouts that the native library reads.

[StructLayout(LayoutKind.Sequential)]
internal struct GrdVendorCodes
{
    internal uint m_publicCode;
    internal uint m_privateReadCode;
    internal uint m_privateWriteCode;

    internal GrdVendorCodes(uint publicCode, uint privateReadCode, uint privateWriteCode)
    {
        m_publicCode = publicCode;
        m_privateReadCode = privateReadCode;
        m_privateWriteCode = privateWriteCode;
    }
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct GrdNetServer
{
    internal uint hostPort;
    internal fixed byte hostName[256];
    internal fixed byte broadcastAddress[256];
}

[StructLayout(LayoutKind.Sequential)]
internal struct GrdVisibility
{
    internal uint m_licenseId;
    internal uint m_remoteMode;
    internal uint m_dongleModel;
    internal uint m_flags;
    internal uint m_productNumber;
    /// <summary>
    /// Embedded by value, so its 516 bytes (4 + 256 + 256) follow the five uints inline.
    /// </summary>
    internal GrdNetServer m_netserver;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CustomerInfoRaw
{
    /// <summary>
    /// Each array lives inside the struct, giving 64 + 64 + 128 + 128 + 32 = 416 bytes.
    /// </summary>
    internal fixed byte firstName[64];
    internal fixed byte lastName[64];
    internal fixed byte email[128];
    internal fixed byte companyName[128];
    internal fixed byte phone[32];
}

}
