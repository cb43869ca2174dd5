/*
 * Wraps stored application instances for display in the main window's tree, grouped under named
 * headings. InstanceGroup holds a heading name and its list of wrappers, and shows the name
 * through ToString. InstanceDisplay pairs an instance with an optional load error: a non-empty
 * error marks the wrapper as failed, and the server and folder flags read the instance's cached
 * settings. UpdateDisplay raises a change for DisplayString so that bound views read the name
 * again.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

using Alnotor.Infrastructure.Configuration;


namespace Alnotor.Infrastructure.Forms
{
    public class InstanceGroup
    {
        public InstanceGroup()
        {
            // Starts non-null so callers can add to it without a check, although an object
            // initializer may replace the whole list.
            AppInstances = new List<InstanceDisplay>();
        }

        public string Name { get; set; }

        public List<InstanceDisplay> AppInstances { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class InstanceDisplay : INotifyPropertyChanged
    {
        public InstanceDisplay(AppInstance inst, string error)
        {
            _inst = inst;
            // Null or empty means the settings loaded, and any other text is shown as the reason
            // for the failure.
            _errorStr = error;
        }

        private AppInstance _inst = null;
        private string _errorStr = "";

        public AppInstance Instance
        {
            get { return _inst; }
            set { _inst = value; }
        }

        public bool IsServer
        {
            get { return _inst.CacheSettings.ServerMode; }
        }

        public bool IsFolder
        {
            // Device mode is counted as folder mode here.
            get { return _inst.CacheSettings.FolderMode || _inst.CacheSettings.DeviceMode; }
        }

        public bool IsError
        { 
            get { return (!string.IsNullOrEmpty(_errorStr)); } 
        }

        public string ErrorString
        { 
            get { return _errorStr; } 
        }
        
        public string DisplayString
        {
            get { return Instance.Name; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public void UpdateDisplay()
        {
            // Only the name is announced, and the other properties are not raised again.
            OnPropertyChanged("DisplayString");
        }

        /// <summary>
        /// Equality is by Instance.Id, so a wrapper rebuilt for the same instance counts as equal
        /// and has the same hash code. Wrappers with a null Instance are never equal, not even to
        /// themselves.
        /// </summary>
        public override bool Equals(object obj)
        {
            InstanceDisplay id = obj as InstanceDisplay;
            if (id == null) return false;
            if (Instance == null || id.Instance == null) return false;
            if (Instance.Id == id.Instance.Id) return true;
            return false;
        }

        public override int GetHashCode()
        {
            // A null Instance or Id gives a hash of 0 instead of throwing.
            if (Instance == null || Instance.Id == null) return 0;
            return Instance.Id.GetHashCode();
        }
    }
}
