/*
 * Row whose Area_ID holds a chat ID; chat deletion removes it.
 */
namespace Quanovan.Models
{
    public class T_History
    {
        public int ID { get; set; }
        public int Area_ID { get; set; }
    }
}
