using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.BrandDTO
{
    public class BrandDTO
    {
        public BrandDTO() { }
        public BrandDTO(int brbrand, string brand) { this.brbrand = brbrand; this.brand = brand; }
        public int brbrand { get; set; }
        public string brand { get; set; } = "";
    }
}
