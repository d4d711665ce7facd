/*
 * Wraps an IO error from unpacking and records the target path in File, which DoWork reports as
 * CheckingFilesError.
 */
namespace SysaTia_Patcher_V3_WPF
{
    class UserMappedFileException : Exception
    {
        public string? File { get; private set; }

        public UserMappedFileException(Exception inner, string file) : base(inner.Message, inner)
        {
            File = file;
        }
    }
}
