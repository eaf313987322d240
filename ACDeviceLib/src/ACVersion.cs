namespace ACCommon
{
    /// <summary>
    /// Version and target framework of the Dock Utility's assemblies.
    /// </summary>
    public static class ACVersion
    {
        public const string FullVersion = "1.0.0.0";
        public const string FileVersion = "1.0.0.0";
        public const string FullFrameworkName = ".NETFramework,Version=v4.8";
        public const string PublicVersionString = ".NET Framework 4.8";
    }
}
