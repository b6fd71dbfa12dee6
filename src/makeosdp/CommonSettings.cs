namespace Dallatix.AppBlaster
{
    /// <summary>
    /// Names shown in the program's usage text.
    /// </summary>
    public static class CommonSettings
    {
        public const string ProductName = "makeosdp";
        public const string CompanyName = "Dallatix GmbH";
    }
}
