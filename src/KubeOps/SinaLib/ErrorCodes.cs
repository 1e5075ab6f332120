namespace KubeOps.SinaLib
{
    /// <summary>
    /// Error numbers given to AppException.
    /// </summary>
    public static class ErrorCodes
    {
        public const int FILE_NOT_FOUND = 404;
    }
}
