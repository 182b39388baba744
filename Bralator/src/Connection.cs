/*
 * Plain data holder pairing a display name and an address with an integer stream type.
 */
namespace Bralator
{
    public class Connection
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int StreamType { get; set; }
    }
}
