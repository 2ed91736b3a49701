using System;
using grdlic;

// The library's example: loads the stand-in for the native library beside it
// and prints what each call answers. Arguments: a feature number and a serial number.
GrdlicApi.SetPathToNativeLib(AppContext.BaseDirectory, "libgrdlic.so", "libgrdlic.so");

uint major, minor;
GrdlicApi.GrdGetApiVersion(out major, out minor);
Console.WriteLine($"API version: {major}.{minor}");

VendorCodes codes = new VendorCodes(0, 0, 0);
Visibility visibility = new Visibility(0, 0, 0, 0, 0, null);
String licenses;
Status status = GrdlicApi.GrdGetLicenseInfo(visibility, codes, out licenses);
Console.WriteLine($"Licenses: {status} {licenses}");

GrdlicApi.Feature feature = new GrdlicApi.Feature(uint.Parse(args[0]));
Console.WriteLine($"Login to feature {args[0]}: {feature.Login(visibility, codes)}");

GrdlicApi.LicenseActivator activator = new GrdlicApi.LicenseActivator("localhost", 8080);
Console.WriteLine($"Format of serial number {args[1]}: {activator.CheckSerialNumberFormat(args[1])}");
uint licenseId;
Console.WriteLine($"Activation of {args[1]}: {activator.Activate(args[1], null, out licenseId)}");
