using Cloud;

namespace Gandalf.ROS.Common
{
    /// <summary>
    /// Fallback used when no file system adapter is registered.
    /// It stubs file access: reads return null and writes are ignored.
    /// </summary>
    public class DummyFileSystemAdapter : IFileSystemAdapter
    {
        public string ReadText(string fileName)
        {
            return null;
        }

        public void WriteText(string fileName, string text)
        {
        }

    }
}
