/*
 * One What's New entry: resource keys for its header and body text, plus image and movie values.
 */
namespace Gandalf
{
    public class WhatsNewItemModel
    {
        public string HeaderResourceKey { get; set; }
        public string BodyResourceKey { get; set; }
        public string Image { get; set; }
        public string Movie { get; set; }
    }
}
