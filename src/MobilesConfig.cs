/*
 * Plain data record of four integer properties with public accessors.
 */
namespace ralteNex
{
    class MobilesConfig
    {
        
        public int ID { get; set; }
        public int InternationalCode { get; set; }
        public int AreaCode { get; set; }
        public int MobileLength { get; set; }
    }
}
