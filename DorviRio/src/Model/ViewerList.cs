/*
 * Holds one grid row's machine name and id; each setter stores the value, then raises
 * PropertyChanged, even when the value is unchanged, so bound cells refresh.
 */
using System.ComponentModel;
namespace DorviRio.Model
{
    /// <summary>
    /// Represents the list of viewerList that shows in gridview
    /// </summary>
    public class ViewerList : INotifyPropertyChanged
    {
        private string machine_name;

        private string machine_id;

        public string MachineName
        {
            get { return machine_name; }
            set
            {
                machine_name = value;
                // The string must match the property name exactly, or bound views won't refresh.
                OnPropertyChanged("MachineName");
            }
        }

        public string MachineId
        {
            get { return machine_id; }
            set
            {
                machine_id = value;
                OnPropertyChanged("MachineId");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so raising is skipped.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
