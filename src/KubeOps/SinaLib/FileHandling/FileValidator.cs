using System;
using System.IO;
using Mivavia.Fio;

namespace KubeOps.SinaLib.FileHandling
{
    public class FileValidator
    {
        /// <summary>
        /// Reads the YAML of the stream and closes it; a stream that holds no YAML mapping throws an
        /// AppException.
        /// </summary>
        public static ITree Validate(Stream stream)
        {
            IFile file = new Mivavia.Fio.File();
            try
            {
                file.Reader.Read(stream);
            }
            catch (Exception e)
            {
                throw new AppException(1000, "File is no valid YAML mapping: " + e.Message, e);
            }
            finally
            {
                stream.Close();
            }
            return file.Tree;
        }
    }
}
