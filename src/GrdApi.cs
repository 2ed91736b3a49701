using System;
using System.Runtime.InteropServices;
using System.Text;

namespace grdlic {

/// <summary>
/// Provides a list of public methods for accessing Torlavik license system. 
/// License operations and Feature operations are provided via Nested classes.
/// Full documentation is available in Programmer's Manual.
/// </summary>
public sealed class GrdlicApi
{
    private static string GrdDllName = ""; 

    /// <summary>
    /// Each invoker is built on the first call of its function and then reused, and it receives the
    /// value GrdDllName holds at that moment. A later SetPathToNativeLib therefore does not affect
    /// functions already called, so set the path before the first API call.
    /// </summary>
    private static PlatformInvoker GrdGetApiVersionInvoker;
    private static PlatformInvoker GrdGetLicenseInfoInvoker;
    private static PlatformInvoker GrdLedBlinkInvoker;
    private static PlatformInvoker GrdSetDriverTypeInvoker;
    private static PlatformInvoker GrdFeatureLoginInvoker;
    private static PlatformInvoker GrdFeatureLogoutInvoker;
    private static PlatformInvoker GrdFeatureCheckInvoker;
    private static PlatformInvoker GrdFeatureGetInfoInvoker;
    private static PlatformInvoker GrdFeatureEncryptInvoker;
    private static PlatformInvoker GrdFeatureDecryptInvoker;
    private static PlatformInvoker GrdFeatureSignInvoker;
    private static PlatformInvoker GrdVerifyDigestInvoker;
    private static PlatformInvoker GrdFeatureGetTimeLimitInvoker;
    private static PlatformInvoker GrdFeatureGetRealTimeInvoker;
    private static PlatformInvoker GrdFeatureGetMaxConcurrentResourceInvoker;
    private static PlatformInvoker GrdFeatureGetRunCounterInvoker;
    private static PlatformInvoker GrdMemoryReadInvoker;
    private static PlatformInvoker GrdMemoryWriteInvoker;
    private static PlatformInvoker GrdFreeInvoker;
    private static PlatformInvoker GrdLicenseCheckSerialNumberFormatInvoker;
    private static PlatformInvoker GrdLicenseActivateInvoker;
    private static PlatformInvoker GrdLicenseUpdateInvoker;
    private static PlatformInvoker GrdLicenseCheckUpdateIsAvailableInvoker;
    private static PlatformInvoker GrdLicenseCheckIsNotBannedInvoker;
    private static PlatformInvoker GrdLicenseRemoveInvoker;
    private static PlatformInvoker GrdLicenseCreateActivationRequestInvoker;
    private static PlatformInvoker GrdLicenseCreateUpdateRequestInvoker;
    private static PlatformInvoker GrdLicenseSendActivationRequestInvoker;
    private static PlatformInvoker GrdLicenseSendUpdateRequestInvoker;
    private static PlatformInvoker GrdLicenseInstallInvoker;
    
    /// <summary>
    /// Only static members and nested types are used, so no instances are created.
    /// </summary>
    private GrdlicApi() {}
    
    // Helper methods to convert various structures between managed and unmanaged code
    
    private unsafe static int GetCharArraySize(byte* arr) {
        int size = 0;
        while (*arr != 0) {
            ++size;
            ++arr;
        }
        return size;
    }
    
    /// <summary>
    /// Decodes a NUL-terminated UTF-8 buffer into a string without freeing it. For example, bytes
    /// 41 42 00 give size 2 and "AB", and a leading zero gives "".
    /// </summary>
    private unsafe static String GetStringFromByteArray(byte* arr) 
    {
        int size = GetCharArraySize(arr);
        if (size == 0)
            return "";
        
        byte[] utf8Str = new byte[size];
        Marshal.Copy(new IntPtr(arr), utf8Str, 0, utf8Str.Length);
        return Encoding.UTF8.GetString(utf8Str);
    }

    /// <summary>
    /// Builds the native visibility structure from the managed one, field by field. The result is
    /// returned by value, so callers take its address from their own local.
    /// </summary>
    private unsafe static GrdVisibility getRawVisibility(Visibility v)
    {
        GrdVisibility gv = new GrdVisibility();
        gv.m_licenseId     = v.m_licenseId;
        gv.m_remoteMode    = v.m_remoteMode;
        gv.m_dongleModel   = v.m_dongleModel;
        gv.m_flags         = v.m_flags;
        gv.m_productNumber = v.m_productNumber;
        gv.m_netserver     = new GrdNetServer();
        // With no net server, the zero-initialised GrdNetServer is passed as is. When one is
        // given, hostName and broadcastAddress must be non-null, or GetBytes throws.
        if (v.m_netserver != null) {
            gv.m_netserver.hostPort = v.m_netserver.hostPort;
        
            byte[] hostNameUTF8 = Encoding.UTF8.GetBytes(v.m_netserver.hostName);
            // At most 255 bytes are copied. The rest of the fresh structure keeps its zero bytes,
            // and a longer name is cut by bytes, which may split a multi-byte character.
            int size = Math.Min(255, hostNameUTF8.Length);
            Marshal.Copy(hostNameUTF8, 0, new IntPtr(gv.m_netserver.hostName), size);
            
            byte[] addrUTF8 = 
                Encoding.UTF8.GetBytes(v.m_netserver.broadcastAddress);
            size = Math.Min(255, addrUTF8.Length);
            Marshal.Copy(addrUTF8, 0, 
                         new IntPtr(gv.m_netserver.broadcastAddress), size);
        }
        return gv;
    }
    
    private static GrdVendorCodes getRawVendorCodes(VendorCodes vc)
    {
        return new GrdVendorCodes(vc.m_publicCode, vc.m_privateReadCode, vc.m_privateWriteCode);
    }

    // Sets Api platform: "grdlic.dll" for Win32.
    static GrdlicApi()
    {
        // The field initialiser runs first, so this always sets the default name.
        // SetPathToNativeLib runs after it and overrides that default.
        SetApiPlatform();
    }
  
    /// <summary>
    /// Set path to native library without overriding default library names
    /// </summary>
    /// <param name="path">path to grdlic.dll</param>
	public static void SetPathToNativeLib(string path)
	{
		// A path without a trailing separator gets a backslash, so "C:\libs" becomes
		// "C:\libs\grdlic.dll". An empty path leaves the bare file name, and a null path throws on
		// Length.
		if (path.Length > 0)
		{
			char end = path[path.Length - 1];
			if (end != '\\' && end != '/')
				path += "\\";
		}
		GrdDllName = path + "grdlic.dll";
	}
	
	/// <summary>
    /// Set path to native library and set specific library names
    /// </summary>
    /// <param name="pathToNativeLib">path to native libraries</param>
    /// <param name="libname_x86">name of grdlic library x86</param>
    /// <param name="libname_x64">name of grdlic library x64</param>
	public static void SetPathToNativeLib(  string pathToNativeLib, 
	                                            string libname_x86, 
	                                            string libname_x64)
	{
		// Same trailing separator rule as the single-argument overload. A null pathToNativeLib
		// throws on Length.
		if (pathToNativeLib.Length > 0)
		{
			char end = pathToNativeLib[pathToNativeLib.Length - 1];
			if (end != '\\' && end != '/')
				pathToNativeLib += "\\";
		}
		// An 8-byte IntPtr means a 64-bit process, which picks the x64 name; otherwise the x86
		// name is used.
		if(IntPtr.Size == 8 )
		   GrdDllName =  pathToNativeLib + libname_x64;
		else
		   GrdDllName =  pathToNativeLib + libname_x86;
	}
        
    // Sets platform to use Windows (x86/x64)
    private static void SetApiPlatform()
    {
        // Fills in the default name only when none has been set, so calling this again never
        // overwrites a path chosen by SetPathToNativeLib.
        if (GrdDllName == "") {
            GrdDllName = "grdlic.dll";
        }
    }

    //                          Public API functions
    
    /// <summary>
    /// Gets version of used Torlavik API 
    /// </summary>
    /// <param name="major">major version of API</param>
    /// <param name="minor">minor version of API</param>
    /// <returns>Library major version</returns>
    public static unsafe uint GrdGetApiVersion(out uint major,
                                               out uint minor)
    {
        if (GrdGetApiVersionInvoker == null)
            GrdGetApiVersionInvoker = new PlatformInvoker("GrdGetApiVersion", GrdDllName, typeof(uint),
                new Type[] { typeof(IntPtr), typeof(IntPtr) },
                CallingConvention.Winapi, CharSet.Auto);

        // Zeroed so that both outputs hold a defined value even if the native call does not write
        // them.
        major = 0;
        minor = 0;
        // An out parameter may refer to heap storage, so it is pinned with fixed before its
        // address goes to native code.
        fixed(uint* pMajor = &major)
        fixed(uint* pMinor = &minor)
        {
            return (uint)GrdGetApiVersionInvoker.Invoke(
                new object[] { new IntPtr(pMajor), new IntPtr(pMinor) });
        }
    }

    /// <summary>
    /// Gets list of license capabilities, supported for the given
    /// visibility and vendor codes. A "License capability" determines what 
    /// may the client become after a successful login. 
    /// </summary>
    /// <param name="visibility">visibility class</param>
    /// <param name="codes">vendor codes</param>
    /// <param name="licenses">Returned collection of License capabilities in a String</param>
    /// <returns>OK, if successful, or error code</returns>
	public static unsafe Status GrdGetLicenseInfo(Visibility visibility, VendorCodes codes, out String licenses)
	{
	    if (GrdGetLicenseInfoInvoker == null)
	        GrdGetLicenseInfoInvoker = new PlatformInvoker("GrdGetLicenseInfo", GrdDllName, typeof(Status),
	            new Type[] { typeof(IntPtr), typeof(IntPtr), typeof(byte**) },
	            CallingConvention.Winapi, CharSet.Auto);

	    // Stays null on every non-OK return.
	    licenses = null;

	    IntPtr codesPtr = IntPtr.Zero;
	    // Declared at method scope so that the address taken inside the if still names a live
	    // local when Invoke runs. When codes is null, a null pointer is passed instead.
	    GrdVendorCodes grdCodes;
	    if(codes != null) {
	        grdCodes = getRawVendorCodes(codes);
	        codesPtr = new IntPtr(&grdCodes);
	    }

	    IntPtr visibilityPtr = IntPtr.Zero;
	    GrdVisibility grdVis;
	    if(visibility != null) {
	        grdVis = getRawVisibility(visibility);
	        visibilityPtr = new IntPtr(&grdVis);
	    }

        // On OK, the native call stores a pointer to a NUL-terminated UTF-8 string that it
        // allocated itself and that must be released with GrdFree.
        byte* licensesArr;        
        Status status = (Status)GrdGetLicenseInfoInvoker.Invoke(
            new object[] { visibilityPtr, codesPtr, new IntPtr(&licensesArr) });
        if (status != Status.OK) {
            return status;
        }

        // Copy the string first and free it afterwards, because the native library owns
        // licensesArr until GrdFree. Reversing the two steps would read freed memory. On a non-OK
        // status nothing is read or freed.
        licenses = GetStringFromByteArray(licensesArr);
        GrdFree(new IntPtr(licensesArr));
        return Status.OK;
	}

	/// <summary>
	/// Verifies signature made by torlavik feature
	/// </summary>
	/// <param name="publicKey">public key of protected application</param>
	/// <param name="data">data that was signed</param>
	/// <param name="signResult">results of feature signing</param>
	/// <returns>OK if signing was successful, error code otherwise</returns>
	public static unsafe Status GrdVerifyDigest(byte[] publicKey, 
	                                            byte[] data, 
	                                            byte[] signResult)
	{
	    if (GrdVerifyDigestInvoker == null)
	        GrdVerifyDigestInvoker = new PlatformInvoker("GrdVerifyDigest", GrdDllName, typeof(Status),
	            new Type[] { typeof(int), typeof(IntPtr), typeof(int), typeof(IntPtr), typeof(int), typeof(IntPtr) },
	            CallingConvention.Winapi, CharSet.Auto);
	    
	    // Null arrays become empty ones. Pinning an empty array with fixed yields a null pointer,
	    // so the native side receives length 0 with a null pointer rather than a crash here.
	    if (publicKey == null)
	        publicKey = new byte[0];
	    
	    if (data == null)
	        data = new byte[0];
	    
	    if (signResult == null)
	        signResult = new byte[0];
	    
		fixed(byte* pPublicKey = 
		          publicKey)
		fixed(byte* pData = 
		          data)
		fixed(byte* pSignResult = 
		          signResult)
		{
			return (Status)GrdVerifyDigestInvoker.Invoke(new object[] {
			                       publicKey.Length, new IntPtr(pPublicKey),
			                       data.Length, new IntPtr(pData),
			                       signResult.Length, new IntPtr(pSignResult) });
		}
	}

    /// <summary>
    /// Turns on the LED on a dongle
    /// </summary>
    /// <param name="dongleId">Dongle ID</param>
    /// <returns>Returns OK if successful, or error code</returns>
    public static Status GrdLedBlink(uint dongleId)
    {
        if (GrdLedBlinkInvoker == null)
            GrdLedBlinkInvoker = new PlatformInvoker("GrdLedBlink", GrdDllName, typeof(Status),
                new Type[] { typeof(uint) },
                CallingConvention.Winapi, CharSet.Auto);

        return (Status)GrdLedBlinkInvoker.Invoke(new object[] { dongleId });
    }

    /// <summary>
    /// Used to force an application to not use the available hardlock driver.
    /// </summary>
    /// <param name="codes">vendor codes</param>
    /// <param name="dongleId">dongleId</param>
    /// <param name="driverType">driver type</param>
    /// <returns>Returns OK if successful, or error code</returns>
	public static unsafe Status GrdSetDriverType(VendorCodes codes, 
												 uint dongleId, 
												 uint driverType)
	{    
	    if (GrdSetDriverTypeInvoker == null)
	        GrdSetDriverTypeInvoker = new PlatformInvoker("GrdSetDriverType", GrdDllName, typeof(Status),
	            new Type[] { typeof(IntPtr), typeof(uint), typeof(uint) },
	            CallingConvention.Winapi, CharSet.Auto);

	    // Unlike Login and GrdGetLicenseInfo, a null codes is rejected here instead of being
	    // passed as a null pointer.
	    if (codes == null)
	        return Status.INVALID_PARAMETER;
	    
	    GrdVendorCodes grdCodes = getRawVendorCodes(codes); 
		return (Status)GrdSetDriverTypeInvoker.Invoke(
		    new object[] { new IntPtr(&grdCodes), dongleId, driverType });
	}
    
    /// <summary>
    /// Releases memory that the native library allocated and returned to us. Its status is ignored.
    /// </summary>
    private static void GrdFree(IntPtr anyObjRef)
    {
        if (GrdFreeInvoker == null)
            GrdFreeInvoker = new PlatformInvoker("GrdFree", GrdDllName, typeof(Status),
                new Type[] { typeof(IntPtr) },
                CallingConvention.Winapi, CharSet.Auto);

        GrdFreeInvoker.Invoke(new object[] { anyObjRef });
    }


    /// <summary>
    /// Methods and properties of the Torlavik feature.
    /// </summary>
    public class Feature
    {
        private uint m_number;
        /// <summary>
        /// UInt32.MaxValue marks "no open session". Login replaces it only on success, and Logout
        /// and the finalizer restore it.
        /// </summary>
        private uint m_handle = UInt32.MaxValue;

        /// <summary>
        /// Creates a new Feature object
        /// </summary>
        /// <param name="number"> The Feature identification number taken from Torlavik
        ///  after registering license </param>
        public Feature(uint number)
        {
            // Only fills in the default name when none is set, so a custom path chosen earlier is
            // kept.
            GrdlicApi.SetApiPlatform();
            m_number = number;
        }

        // Releases a feature
        ~Feature()
        {
            // Runs on the finalizer thread and only when a session is still open, so an undisposed
            // Feature still gets logged out.
            if (m_handle != UInt32.MaxValue)
                Logout();
        }

        /// <summary>
        /// Opens a session with the feature in a license that the
        /// visibility and vendor codes give access to.
        /// </summary>
        /// <param name="visibility">visibility class</param>
        /// <param name="codes">vendor codes</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status Login(Visibility visibility, VendorCodes codes)
        {
            if (GrdFeatureLoginInvoker == null)
                GrdFeatureLoginInvoker = new PlatformInvoker("GrdFeatureLogin", GrdDllName, typeof(Status),
                    new Type[] { typeof(IntPtr), typeof(IntPtr), typeof(uint), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            IntPtr codesPtr = IntPtr.Zero;
            GrdVendorCodes grdCodes;
            if (codes != null) {
                grdCodes = getRawVendorCodes(codes);
                codesPtr = new IntPtr(&grdCodes);
            }

            IntPtr visibilityPtr = IntPtr.Zero;
            GrdVisibility grdVis;
            if (visibility != null) {
                grdVis = getRawVisibility(visibility);
                visibilityPtr = new IntPtr(&grdVis);
            }

            uint handle;
            Status status = (Status)GrdFeatureLoginInvoker.Invoke(
                new object[] { visibilityPtr, codesPtr, m_number, new IntPtr(&handle) });
            // The handle is stored only on OK, so a failed login leaves m_handle as it was. A
            // second successful login replaces the stored handle without logging out the earlier
            // one.
            if (status == Status.OK)
                m_handle = handle;
            return status;
        }

        /// <summary>
        /// Closes a session with the feature and releases it.
        /// </summary>
        /// <returns>OK, if successful, or error code</returns>
        public Status Logout()
        {
            if (GrdFeatureLogoutInvoker == null)
                GrdFeatureLogoutInvoker = new PlatformInvoker("GrdFeatureLogout", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint) },
                    CallingConvention.Winapi, CharSet.Auto);

            // This call is made even when no session is open, in which case UInt32.MaxValue is
            // passed. The handle below is reset whatever status comes back.
            Status status = (Status)GrdFeatureLogoutInvoker.Invoke(new object[] { m_handle });

            // Once the handle is released, FeatureLogout does nothing.
            m_handle = UInt32.MaxValue;

            return status;
        }

        /// <summary>
        /// Checks a digital signature of a 32-bit feature. 
        /// Forms the feature state, a session key etc.
        /// </summary>
        /// <param name="publicKey">A public key for checking 
        /// the digital signature of an application 
        /// (32 bytes of a compressed point of an elliptic curve P-192)</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status Check(byte[] publicKey)
        {
            if (GrdFeatureCheckInvoker == null)
                GrdFeatureCheckInvoker = new PlatformInvoker("GrdFeatureCheck", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(int), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            // A null key becomes an empty array, which pins to a null pointer with length 0.
            if (publicKey == null)
                publicKey = new byte[0];
            
            fixed(byte* pPublicKey = publicKey)
            {
                return (Status)GrdFeatureCheckInvoker.Invoke(
                    new object[] { m_handle, publicKey.Length, new IntPtr(pPublicKey) });
            }
        }

        /// <summary>
        /// Gets the state of a feature and its license info from a client.
        /// </summary>
        /// <param name="licenseInfo">license info string</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status GetInfo(out String licenseInfo)
        {
            if (GrdFeatureGetInfoInvoker == null)
                GrdFeatureGetInfoInvoker = new PlatformInvoker("GrdFeatureGetInfo", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(byte**) },
                    CallingConvention.Winapi, CharSet.Auto);

            // Stays null on every non-OK return. On OK, the native string is copied and then freed
            // with GrdFree.
            licenseInfo = null;
            byte* licenseInfoUtf8;
            Status status = (Status)GrdFeatureGetInfoInvoker.Invoke(
                new object[] { m_handle, new IntPtr(&licenseInfoUtf8) });
            if (status != Status.OK) {
                return status;
            }

            licenseInfo = GetStringFromByteArray(licenseInfoUtf8);
            GrdFree(new IntPtr(licenseInfoUtf8));
            return Status.OK;
        }

        /// <summary>
        /// Encrypts or decrypts a block of data using a session key.
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="mode">mode</param>
        /// <param name="iv">IV</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status Encrypt(byte[] data, 
                                     FeatureEncryptMode mode,
                                     byte[] iv)
        {            
            if (GrdFeatureEncryptInvoker == null)
                GrdFeatureEncryptInvoker = new PlatformInvoker("GrdFeatureEncrypt", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(int), typeof(IntPtr), typeof(int), typeof(IntPtr), typeof(int) },
                    CallingConvention.Winapi, CharSet.Auto);

            if (data == null)
                data = new byte[0];
            
            // A missing IV becomes 16 zero bytes. No separate output buffer is passed, so results
            // can only come back through data and iv.
            if (iv == null)
                iv = new byte[16];
                    
	        fixed(byte* pData = data)
	        fixed(byte* pIv = iv)
	        { 
	            return (Status)GrdFeatureEncryptInvoker.Invoke(new object[] {
                        m_handle,
                        data.Length, 
                        new IntPtr(pData),
                        mode,
                        new IntPtr(pIv), iv.Length });
	        }
        }

        /// <summary>
        /// Decrypts a block of data using a session key.
        /// </summary>
        /// <param name="data">Data to decrypt</param>
        /// <param name="mode">Mode</param>
        /// <param name="iv">IV</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status Decrypt(byte[] data, 
                                     FeatureEncryptMode mode, 
                                     byte[] iv)
        {            
            if (GrdFeatureDecryptInvoker == null)
                GrdFeatureDecryptInvoker = new PlatformInvoker("GrdFeatureDecrypt", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(int), typeof(IntPtr), typeof(int), typeof(IntPtr), typeof(int) },
                    CallingConvention.Winapi, CharSet.Auto);

            if (data == null)
                data = new byte[0];
            
            // Same defaults as Encrypt: an empty data array and a 16-byte zero IV.
            if (iv == null)
                iv = new byte[16];
                        
	        fixed(byte* pData = data)
	        fixed(byte* pIv = iv)
	        { 
	            return (Status)GrdFeatureDecryptInvoker.Invoke(new object[] {
                        m_handle,
                        data.Length, 
                        new IntPtr(pData),
                        mode,
                        new IntPtr(pIv), iv.Length });
	        }
        }

        /// <summary>
        /// Signs a block of data using a torlavik session key.
        /// </summary>
        /// <param name="data">Data to sign</param>
        /// <param name="signResult">sign result</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status Sign(byte[] data, 
                                  out byte[] signResult)            
        {            
            if (GrdFeatureSignInvoker == null)
                GrdFeatureSignInvoker = new PlatformInvoker("GrdFeatureSign", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(int), typeof(IntPtr), typeof(int), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            if (data == null)
                data = new byte[0];
                
            // The signature buffer is always 40 bytes and is allocated before the call, so on
            // failure signResult is a 40-byte array of zeros.
            signResult = new byte[40];
                    
	        fixed(byte* pData = data)
	        fixed(byte* pSignResult = signResult)
	        { 
	            return (Status)GrdFeatureSignInvoker.Invoke(new object[] {
                        m_handle,
                        data.Length, 
                        new IntPtr(pData),
                        signResult.Length, new IntPtr(pSignResult) });
	        }
        }

        /// <summary>
        /// Gets the time remaining till the time limit expires.
        /// </summary>
        /// <param name="remainingTime">Time, remaining till the time 
        /// limit expires. - 0x80000000 - not determined, 
        /// 0 - expired or no time limit, 
        /// other value - time over time limit in minutes</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status GetTimeLimit(out long remainingTime)
        {
            if (GrdFeatureGetTimeLimitInvoker == null)
                GrdFeatureGetTimeLimitInvoker = new PlatformInvoker("GrdFeatureGetTimeLimit", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            // Zeroed so that the output is defined when the native call fails before writing it.
            remainingTime = 0;
            
	        fixed(long* pRemainingTime = &remainingTime)
	        { 
	            return (Status)GrdFeatureGetTimeLimitInvoker.Invoke(
	                new object[] { m_handle, new IntPtr(pRemainingTime) });
	        }
        }


        /// <summary>
        /// Gets the time of the week from a feature object
        /// </summary>
        /// <param name="realTime">Time</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status GetRealTime(out long realTime)
        {
            if (GrdFeatureGetRealTimeInvoker == null)
                GrdFeatureGetRealTimeInvoker = new PlatformInvoker("GrdGetRealTime", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            realTime = 0;
            
	        fixed(long* pRealTime = &realTime)
	        { 
	            return (Status)GrdFeatureGetRealTimeInvoker.Invoke(
	                new object[] { m_handle, new IntPtr(pRealTime) });
	        }
        }


        /// <summary>
        /// Gets the maximal number of units of a concurrent resource 
        /// taken from the feature with the feature interface
        /// </summary>
        /// <param name="value">Maximal number of units of a concurrent resource</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status GetMaxConcurrentResource(out uint value)
        {
            if (GrdFeatureGetMaxConcurrentResourceInvoker == null)
                GrdFeatureGetMaxConcurrentResourceInvoker = new PlatformInvoker("GrdFeatureGetMaxConcurrentResource", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            value = 0;
            
	        fixed(uint* pValue = &value)
	        { 
	            return (Status)GrdFeatureGetMaxConcurrentResourceInvoker.Invoke(
	                new object[] { m_handle, new IntPtr(pValue) });
	        }
        }

        /// <summary>
        /// Gets the run counter of the feature
        /// </summary>
        /// <param name="value">Run counter value</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status GetRunCounter(out uint value)
        {
            if (GrdFeatureGetRunCounterInvoker == null)
                GrdFeatureGetRunCounterInvoker = new PlatformInvoker("GrdFeatureGetRunCounter", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            value = 0;
            
	        fixed(uint* pValue = &value)
	        { 
	            return (Status)GrdFeatureGetRunCounterInvoker.Invoke(
	                new object[] { m_handle, new IntPtr(pValue) });
	        }
        }

        /// <summary>
        /// Reads information from one of the torlavik memory areas.
        /// </summary>
        /// <param name="memoryId">Identification number of memory area to read</param>
        /// <param name="password">Read password specified at the dongle initialization</param>
        /// <param name="offset">Displacement from the beginning of the memory area</param>
        /// <param name="data">Data that were read</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status MemoryRead(uint memoryId, 
                                        uint password, 
                                        uint offset,
                                        byte[] data)            
        {
            if (GrdMemoryReadInvoker == null)
                GrdMemoryReadInvoker = new PlatformInvoker("GrdMemoryRead", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(uint), typeof(uint), typeof(int), typeof(uint), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            if (data == null)
                data = new byte[0];
            
	        fixed(byte* pData = data)
	        { 
	            // The argument order must match the native signature, where the length comes
	            // before the offset, unlike this method's parameters.
	            return (Status)GrdMemoryReadInvoker.Invoke(new object[] {
	                    m_handle, memoryId, password,
                        data.Length, offset, new IntPtr(pData) });
	        }
        }

        /// <summary>
        /// Writes information to one of the torlavik memory areas.
        /// </summary>
        /// <param name="memoryId">Identification number of memory area to write to</param>
        /// <param name="password">Write password specified at dongle initialization.
        ///  For the area of global write password the parameter is ignored</param>
        /// <param name="mode">Write mode</param>
        /// <param name="offset">Displacement from the beginning of the memory area</param>
        /// <param name="data">Data to be written</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status MemoryWrite(uint memoryId, 
                                         uint password, 
                                         GrdMemoryWriteMode mode, 
                                         uint offset,
                                         byte[] data)
        {   
            if (GrdMemoryWriteInvoker == null)
                GrdMemoryWriteInvoker = new PlatformInvoker("GrdMemoryWrite", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(uint), typeof(uint), typeof(int), typeof(int), typeof(uint), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            if (data == null)
                data = new byte[0];
            
	        fixed(byte* pData = data)
	        { 
	            // Native order is handle, area, password, mode, length, offset and pointer. The
	            // mode is passed as an enum and is declared as int in the invoker.
	            return (Status)GrdMemoryWriteInvoker.Invoke(new object[] {
	                    m_handle, memoryId, password,
                        mode,
                        data.Length, offset, new IntPtr(pData) });
	        }
	    }

    }

    /// <summary>
    /// Used to installs a leased license in the Torlavik Envelope.
    /// </summary>
    public class LicenseActivator
    {
        // lib host name Utf8 bytes
        private String m_host;
        private byte[] m_hostBuf;
        private uint   m_port;
        
        /// <summary>
        /// Constructor of license activator
        /// Set general data for use license service.
        /// </summary>
        /// <param name="host">address of the license distribution server</param>
        /// <param name="port">port of the license distribution server</param>
        public LicenseActivator(String host, int port)
        {
            // The host is encoded to UTF-8 once, here, and reused by every call, and a null host
            // throws ArgumentNullException.
            m_host = host;
            m_hostBuf = Encoding.UTF8.GetBytes(m_host);
            // Unchecked cast: a negative port wraps, for example -1 becomes 4294967295.
            m_port = (uint)port;
        }

        /// <summary>
        /// A null customerInfo yields an all-zero structure. A non-null one whose string members
        /// are null makes Encoding.UTF8.GetBytes throw ArgumentNullException.
        /// </summary>
        private unsafe CustomerInfoRaw GetRawCustomerInfo(CustomerInfo customerInfo)
        {
            CustomerInfoRaw res = new CustomerInfoRaw();
            
            if (customerInfo != null) {
                byte[] firstName = Encoding.UTF8.GetBytes(customerInfo.m_firstName);
                // Each cap is one below the number written beside it, so if that number is the
                // field size, the last byte of the zero-initialised field stays 0 and ends the
                // string. For example, a 70-byte first name is cut to 63 bytes. The cut is by
                // bytes, so text may end mid-character.
                int size = Math.Min(64-1, firstName.Length);
                Marshal.Copy(firstName, 0, 
                             new IntPtr(res.firstName), size);
                
                byte[] lastName = Encoding.UTF8.GetBytes(customerInfo.m_lastName);
                size = Math.Min(64-1, lastName.Length);
                Marshal.Copy(lastName, 0, 
                             new IntPtr(res.lastName), size);
                
                byte[] email = Encoding.UTF8.GetBytes(customerInfo.m_email);
                size = Math.Min(128-1, email.Length);
                Marshal.Copy(email, 0, 
                             new IntPtr(res.email), size);
                
                byte[] companyName = Encoding.UTF8.GetBytes(customerInfo.m_companyName);
                size = Math.Min(128-1, companyName.Length);
                Marshal.Copy(companyName, 0, 
                             new IntPtr(res.companyName), size);
                
                byte[] phone = Encoding.UTF8.GetBytes(customerInfo.m_phone);
                size = Math.Min(32-1, phone.Length);
                Marshal.Copy(phone, 0, 
                             new IntPtr(res.phone), size);
            }

            return res;
        }
        
        /// <summary>
        /// Checks serial number format.
        /// </summary>
        /// <param name="serialNumber">Serial number</param>
        /// <returns>OK if serial number formatted acceptably</returns>
        public unsafe Status CheckSerialNumberFormat(String serialNumber)
        {               
            if (GrdLicenseCheckSerialNumberFormatInvoker == null)
                GrdLicenseCheckSerialNumberFormatInvoker = new PlatformInvoker("GrdLicenseCheckSerialNumberFormat", GrdDllName, typeof(Status),
                    new Type[] { typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            if (serialNumber == null)
                return Status.INVALID_PARAMETER;
                
            byte[] serialNumberUtf8 = Encoding.UTF8.GetBytes(serialNumber);
            fixed(byte* pSerialNumberUtf8 = serialNumberUtf8)
            {
	            return (Status)GrdLicenseCheckSerialNumberFormatInvoker.Invoke(
	                new object[] { new IntPtr(pSerialNumberUtf8) });
	        }
        }  
        
        /// <summary>
        /// Applies for an envelope with leased licenses from the specified 
        /// license distribution server.
        /// </summary>
        /// <param name="serialNumber">Serial number of license</param>
        /// <param name="customerInfo">Customer info</param>
        /// <param name="outLicenseId">License id</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status Activate(String serialNumber,
                                      CustomerInfo customerInfo,
                                      out uint outLicenseId)
        {
            if (GrdLicenseActivateInvoker == null)
                GrdLicenseActivateInvoker = new PlatformInvoker("GrdLicenseActivate", GrdDllName, typeof(Status),
                    new Type[] { typeof(IntPtr), typeof(IntPtr), typeof(uint), typeof(IntPtr), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            // Set before the argument check so that every early return leaves 0.
            outLicenseId = 0;
            
            if (serialNumber == null)
                return Status.INVALID_PARAMETER;

            // Kept in a local whose address is passed to the native call.
            CustomerInfoRaw grdCustomerInfo = GetRawCustomerInfo(customerInfo);
                        
            byte[] serialNumberUtf8 = Encoding.UTF8.GetBytes(serialNumber);           
            fixed(byte* pSerialNumberUtf8 = serialNumberUtf8)
	        fixed(byte* pHost = m_hostBuf)
	        fixed(uint* pOutLicenseId = &outLicenseId)
	        {
		        return (Status)GrdLicenseActivateInvoker.Invoke(new object[] {
		                  new IntPtr(pSerialNumberUtf8),  
                          new IntPtr(pHost), 
                          m_port, 
                          new IntPtr(&grdCustomerInfo),
                          new IntPtr(pOutLicenseId) });
	        }
        }
        
        /// <summary>
        /// Updates the leased license in the Torlavik Envelope.
        /// </summary>
        /// <param name="licenseId">Id of license</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status Update(uint licenseId)
        {
            if (GrdLicenseUpdateInvoker == null)
                GrdLicenseUpdateInvoker = new PlatformInvoker("GrdLicenseUpdate", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(IntPtr), typeof(uint) },
                    CallingConvention.Winapi, CharSet.Auto);

	        fixed(byte* pHost = m_hostBuf)
	        {
		        return (Status)GrdLicenseUpdateInvoker.Invoke(
		            new object[] { licenseId, new IntPtr(pHost), m_port });
	        }
        }
        
        /// <summary>
        /// Checks whether the license has an update available.
        /// </summary>
        /// <param name="licenseId">id of license</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status CheckUpdateIsAvailable(uint licenseId)
        {
            if (GrdLicenseCheckUpdateIsAvailableInvoker == null)
                GrdLicenseCheckUpdateIsAvailableInvoker = new PlatformInvoker("GrdLicenseCheckUpdateIsAvailable", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(IntPtr), typeof(uint) },
                    CallingConvention.Winapi, CharSet.Auto);

	        fixed(byte* pHost = m_hostBuf)
	        {
		        return (Status)GrdLicenseCheckUpdateIsAvailableInvoker.Invoke(
		            new object[] { licenseId, new IntPtr(pHost), m_port });
	        }
        }
        
        /// <summary>
        /// Checks if the license is revoked.
        /// </summary>
        /// <param name="licenseId">id of license</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status CheckIsNotBanned(uint licenseId)
        {
            if (GrdLicenseCheckIsNotBannedInvoker == null)
                GrdLicenseCheckIsNotBannedInvoker = new PlatformInvoker("GrdLicenseCheckIsNotBanned", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(IntPtr), typeof(uint) },
                    CallingConvention.Winapi, CharSet.Auto);

	        fixed(byte* pHost = m_hostBuf)
	        {
		        return (Status)GrdLicenseCheckIsNotBannedInvoker.Invoke(
		            new object[] { licenseId, new IntPtr(pHost), m_port });
	        }
        }

        /// <summary>
        /// Remove the leased license from the Torlavik Envelope.
        /// </summary>
        /// <param name="licenseId">id of license</param>
        /// <returns>OK, if successful, or error code</returns>
        public Status Remove(uint licenseId)
        {
            if (GrdLicenseRemoveInvoker == null)
                GrdLicenseRemoveInvoker = new PlatformInvoker("GrdLicenseRemove", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint) },
                    CallingConvention.Winapi, CharSet.Auto);

            return (Status)GrdLicenseRemoveInvoker.Invoke(new object[] { licenseId });
        }
        
        /// <summary>
        /// Generates an activation request.
        /// </summary>
        /// <param name="outRequest">activation request</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status CreateActivationRequest(out byte[] outRequest)
        {
            if (GrdLicenseCreateActivationRequestInvoker == null)
                GrdLicenseCreateActivationRequestInvoker = new PlatformInvoker("GrdLicenseCreateActivationRequest", GrdDllName, typeof(Status),
                    new Type[] { typeof(IntPtr), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            outRequest = null;
            // On OK, the native side allocates buf and writes its byte count into size. The bytes
            // are copied into a managed array and then freed, and a size of 0 gives an empty
            // array.
            uint size = 0;
            byte* buf;
            Status status = (Status)GrdLicenseCreateActivationRequestInvoker.Invoke(
                new object[] { new IntPtr(&buf), new IntPtr(&size) });
            if (status != Status.OK)
                return status;

            outRequest = new byte[size];
            Marshal.Copy(new IntPtr(buf), outRequest, 0, outRequest.Length);
            GrdFree(new IntPtr(buf));
            return Status.OK;
        }

        /// <summary>
        /// Generates an update request for the license.
        /// </summary>
        /// <param name="licenseId">id of license</param>
        /// <param name="outRequest">update request</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status CreateUpdateRequest(uint licenseId, out byte[] outRequest)
        {
            if (GrdLicenseCreateUpdateRequestInvoker == null)
                GrdLicenseCreateUpdateRequestInvoker = new PlatformInvoker("GrdLicenseCreateUpdateRequest", GrdDllName, typeof(Status),
                    new Type[] { typeof(uint), typeof(IntPtr), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            outRequest = null;
            byte* buf;
            uint size = 0;
            Status status = (Status)GrdLicenseCreateUpdateRequestInvoker.Invoke(
                new object[] { licenseId, new IntPtr(&buf), new IntPtr(&size) });
            if (status != Status.OK)
                return status;

            outRequest = new byte[size];
            Marshal.Copy(new IntPtr(buf), outRequest, 0, outRequest.Length);
            GrdFree(new IntPtr(buf));
            return Status.OK;
        }
        
        /// <summary>
        /// Sends an activation request on a license distribution server. 
        /// </summary>
        /// <param name="serialNumber">Serial number of license</param>
        /// <param name="customerInfo">Customer info</param>
        /// <param name="activationRequest">Request from torlavik</param>
        /// <param name="outResponse">Response from license distribution server to torlavik</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status SendActivationRequest(String serialNumber,
                                                   CustomerInfo customerInfo,
                                                   byte[] activationRequest,
                                                   out byte[] outResponse)
        {
            if (GrdLicenseSendActivationRequestInvoker == null)
                GrdLicenseSendActivationRequestInvoker = new PlatformInvoker("GrdLicenseSendActivationRequest", GrdDllName, typeof(Status),
                    new Type[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(int),
                                 typeof(IntPtr), typeof(uint), typeof(IntPtr), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            // Stays null on every non-OK return, including INVALID_PARAMETER.
            outResponse = null;
            
            // The null request is replaced before the serial number check. The two steps are
            // independent, so their order does not matter.
            if (activationRequest == null)
                activationRequest = new byte[0];
            
            if (serialNumber == null)
                return Status.INVALID_PARAMETER;

            CustomerInfoRaw grdCustomerInfo = GetRawCustomerInfo(customerInfo);

            byte[] serialNumberUtf8 = Encoding.UTF8.GetBytes(serialNumber);
            // The status is captured inside the pinned block and used after it. buf points to
            // native memory, so reading it needs no pinning.
            Status status = Status.OK;
            byte* buf;
            uint size = 0;
            fixed(byte* pSerialNumberUtf8 = serialNumberUtf8)
            fixed(byte* pActivationRequest = activationRequest)
            fixed(byte* pHost = m_hostBuf)
	        {
		        // The argument order follows the native signature, with the request length right
		        // after its pointer, and the host and port before the two output slots.
		        status = (Status)GrdLicenseSendActivationRequestInvoker.Invoke(new object[] {
		                  new IntPtr(pSerialNumberUtf8),
                          new IntPtr(&grdCustomerInfo),
                          new IntPtr(pActivationRequest),
                          activationRequest.Length,
                          new IntPtr(pHost), 
                          m_port,
                          new IntPtr(&buf),
                          new IntPtr(&size) });
	        }
	        if (status != Status.OK)
	            return status;

            outResponse = new byte[size];
            Marshal.Copy(new IntPtr(buf), outResponse, 0, outResponse.Length);
            GrdFree(new IntPtr(buf));
            return Status.OK;
        }
        
        /// <summary>
        /// Sends an update request on a license distribution server. 
        /// </summary>
        /// <param name="updateRequest">Request from torlavik</param>
        /// <param name="outResponse">Response from license distribution server to torlavik</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status SendUpdateRequest(byte[] updateRequest, 
                                               out byte[] outResponse)
        {
            if (GrdLicenseSendUpdateRequestInvoker == null)
                GrdLicenseSendUpdateRequestInvoker = new PlatformInvoker("GrdLicenseSendUpdateRequest", GrdDllName, typeof(Status),
                    new Type[] { typeof(IntPtr), typeof(int), typeof(IntPtr), typeof(uint), typeof(IntPtr), typeof(IntPtr) },
                    CallingConvention.Winapi, CharSet.Auto);

            // Stays null on every non-OK return.
            outResponse = null;
            
            if (updateRequest == null)
                updateRequest = new byte[0];

            Status status = Status.OK;
            byte* buf;
            uint size = 0;
            fixed(byte* pUpdateRequest = updateRequest)
            fixed(byte* pHost = m_hostBuf)
	        {
		        status = (Status)GrdLicenseSendUpdateRequestInvoker.Invoke(new object[] {
		                  new IntPtr(pUpdateRequest),
		                  updateRequest.Length,
                          new IntPtr(pHost), 
                          m_port,
                          new IntPtr(&buf),
                          new IntPtr(&size) });
	        }
	        if (status != Status.OK)
	            return status;

            outResponse = new byte[size];
            Marshal.Copy(new IntPtr(buf), outResponse, 0, outResponse.Length);
            GrdFree(new IntPtr(buf));
            return Status.OK;
        }
        
        /// <summary>
        /// Installs a response from license distribution server in the envelope.
        /// </summary>
        /// <param name="response">Response from license distribution server to torlavik</param>
        /// <returns>OK, if successful, or error code</returns>
        public unsafe Status InstallLicense(byte[] response)
        {               
            if (GrdLicenseInstallInvoker == null)
                GrdLicenseInstallInvoker = new PlatformInvoker("GrdLicenseInstall", GrdDllName, typeof(Status),
                    new Type[] { typeof(IntPtr), typeof(int) },
                    CallingConvention.Winapi, CharSet.Auto);

            // A null response becomes an empty array, which is passed as a null pointer with
            // length 0.
            if (response == null)
                response = new byte[0];
            
            fixed(byte* pResponse = response)
            {
	            return (Status)GrdLicenseInstallInvoker.Invoke(
	                new object[] { new IntPtr(pResponse), response.Length });
	        }
        }

    } // LicenseActivator
    
}    


}
