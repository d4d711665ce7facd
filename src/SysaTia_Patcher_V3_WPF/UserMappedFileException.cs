namespace SysaTia_Patcher_V3_WPF
{
    class UserMappedFileException : Exception
    {
        public string? File { get; private set; }
    }
}
