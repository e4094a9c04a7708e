/*
 * Holds one book row: Bid is its key, and Category_Cid and Aid hold the keys of its category and
 * its author, as MyDbEntities1 maps them.
 */
namespace Proj.Models
{
    public class Book
    {
        public int Bid { get; set; }
        public string Name { get; set; }
        public int Price { get; set; }
        public string Image { get; set; }
        public string Edition { get; set; }
        public string Description { get; set; }
        public string ISBN { get; set; }
        public string Publisher { get; set; }
        public int Category_Cid { get; set; }
        public int Aid { get; set; }
    }
}
