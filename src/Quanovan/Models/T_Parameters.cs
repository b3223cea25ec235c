/*
 * Name-value pair row; no uniqueness on Name is declared.
 */
namespace Quanovan.Models
{
    public class T_Parameters
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
