/*
 * Stores one named variable under chat, user and flow strings; its value may sit in Text, the
 * nullable Number or the Generic byte array.
 */
namespace Quanovan.Models
{
    public class T_Variables
    {
        public int ID { get; set; }
        public string Chat { get; set; }
        public string User { get; set; }
        public string Flow { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public int? Number { get; set; }
        public byte[] Generic { get; set; }
    }
}
