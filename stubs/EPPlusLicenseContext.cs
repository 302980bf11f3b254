// Stand-in for the licence setting of later EPPlus releases, which EPPlus 4.5.3.3 (the version
// served here) does not have: the LicenseContext enum and the static ExcelPackage.LicenseContext
// property. The value is only kept; EPPlus 4 has no licence check that reads it.
namespace OfficeOpenXml
{
    public enum LicenseContext
    {
        Commercial,
        NonCommercial
    }

    public static class ExcelPackageLicense
    {
        private static LicenseContext? context;

        extension(ExcelPackage)
        {
            public static LicenseContext? LicenseContext
            {
                get => context;
                set => context = value;
            }
        }
    }
}
