/*
 * Links a user ID to a flow ID as plain integers, without navigation properties.
 */
namespace Quanovan.Models
{
    public class T_Flow_Access
    {
        public int ID { get; set; }
        public int User_ID { get; set; }
        public int Flow_ID { get; set; }
    }
}
