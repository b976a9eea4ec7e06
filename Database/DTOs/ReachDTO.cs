using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.ReachDTO { public class ReachDTO { } }
