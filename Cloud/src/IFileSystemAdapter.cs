/*
 * Minimal text file access by file name: write a whole string, or read one back.
 */
namespace Cloud
{
    public interface IFileSystemAdapter
    {
        void WriteText(string fileName, string text);

        string ReadText(string fileName);
    }
}
