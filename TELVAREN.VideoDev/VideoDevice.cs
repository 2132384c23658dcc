/*
 * Abstract base for an enumerated capture device that holds an ID, name and path fixed at
 * construction. It declares property get and set overloads for absolute and relative values, which
 * platform subclasses implement. Disposal is left to each subclass.
 */
using System;
using DirectShowLib;

namespace TELVAREN.VideoDev
{
    public abstract class VideoDevice : IDisposable
    {
        #region Members

        private int _ID;
        private string _Name;
        private string _Path;

        #endregion

        #region Constructors

        public VideoDevice(int Id, string name, string path)
        {
            this._Path = path;
            this._ID = Id;
            this._Name = name;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The shorter overloads let subclasses choose a default value type; V4L2Device uses
        /// Absolute.
        /// </summary>
        public abstract int SetPropertyValue(Enums.PropertyValue propId, int val);
        public abstract int SetPropertyValue(Enums.PropertyValue propId, int val, ValueType type);
        public abstract int GetPropertyValue(Enums.PropertyValue propId, Enums.PropertyType propType);
        public abstract int GetPropertyValue(Enums.PropertyValue propId, Enums.PropertyType propType, ValueType type);
        public abstract object GetNativeDevice();

        public override string ToString()
        {
            // For example, ID 0, name "cam" and path "/dev/video0" give "ID: 0, Name: cam, Path:
            // /dev/video0".
            return "ID: " + this.ID.ToString() + ", Name: " + this.Name + ", Path: " + this.Path;
        }

        #endregion

        #region Properties

        public int ID
        {
            get
            {
                return this._ID;
            }
        }

        public string Name
        {
            get
            {
                return this._Name;
            }
        }

        public string Path
        {
            get
            {
                return this._Path;
            }
        }
        #endregion



        #region IDisposable Members

        public abstract void Dispose();

        #endregion
    }
}
