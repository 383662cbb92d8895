/*
 * Holds a pedometer's numeric id, a native handle and whether it is registered; the values are
 * independent and unchecked.
 */
using System;

namespace Elmefen.Steward.Windows
{
    class Pedometer
    {
        private Int64 _Id;
        public Int64 Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        private IntPtr _Handle;
        public IntPtr Handle
        {
            get { return _Handle; }
            set { _Handle = value; }
        }
        /// <summary>
        /// Starts false until a caller sets it.
        /// </summary>
        private Boolean _IsRegistered = false;
        public Boolean IsRegistered
        {
            get { return _IsRegistered; }
            set { _IsRegistered = value; }
        }
    }
}
