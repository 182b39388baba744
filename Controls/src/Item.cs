/*
 * Pairs a name with a category; both strings start null until set.
 */
namespace Controls
{
    public class Item
    {
        public string Name { get; set; }

        public string Category { get; set; }
    }
}
