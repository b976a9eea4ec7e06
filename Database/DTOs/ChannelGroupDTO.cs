/*
 * Channel group row that raises change notification on IsNational and Priority, so views bound to
 * those two refresh when they change; chgrid and chgrname raise nothing. UpdateChannelGroupDTO is
 * a plain snapshot of a group, handed to the update query.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.ChannelGroupDTO
{
    public class ChannelGroupDTO : INotifyPropertyChanged
    {
        private bool _isNational; private int _priority;
        public int chgrid { get; set; }
        public string chgrname { get; set; } = "";
        /// <summary>
        /// The event is raised only on a real change, so assigning the value already held fires
        /// nothing.
        /// </summary>
        public bool IsNational { get => _isNational; set { if (_isNational != value) { _isNational = value; OnPropertyChanged(); } } }
        public int Priority { get => _priority; set { if (_priority != value) { _priority = value; OnPropertyChanged(); } } }
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
    public class UpdateChannelGroupDTO
    {
        /// <summary>
        /// Copies the four values at construction, so later edits to the source group are not seen
        /// by this snapshot.
        /// </summary>
        public UpdateChannelGroupDTO(ChannelGroupDTO g) { chgrid = g.chgrid; chgrname = g.chgrname; IsNational = g.IsNational; Priority = g.Priority; }
        public int chgrid { get; set; }
        public string chgrname { get; set; }
        public bool IsNational { get; set; }
        public int Priority { get; set; }
    }
}
