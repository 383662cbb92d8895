/*
 * Runs delegates on this window's thread, returning null instead of calling BeginInvoke or Invoke
 * when the handle isn't created or the form is disposed.
 */
using System;
using System.Windows.Forms;

namespace Elmefen.Steward.Windows
{
    public class Form : System.Windows.Forms.Form
    {
        public IAsyncResult TryBeginInvoke(MethodInvoker method, params object[] args)
        {
            // Callers must check for null, which means nothing ran.
            if (!IsHandleCreated)
                return null;
            if (!IsDisposed)
                return BeginInvoke(method, args);
            return null;
        }
        public object TryInvoke(MethodInvoker method, params object[] args)
        {
            if (!IsHandleCreated)
                return null;
            if (!IsDisposed)
                return Invoke(method, args);
            return null;
        }
    }
}
