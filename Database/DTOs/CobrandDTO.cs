using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.CobrandDTO { public class CobrandDTO { } }
