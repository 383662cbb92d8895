/*
 * Wraps BeginInvoke and Invoke so a call is skipped, returning null, when the window handle does
 * not exist yet or the form is disposed.
 */
using System;
using System.Windows.Forms;

namespace Elmefen.Steward.Windows.Upgrader
{
    public class Form : System.Windows.Forms.Form
    {
        public IAsyncResult TryBeginInvoke(Delegate method, params Object[] args)
        {
            if (IsHandleCreated == false) { return null; }
            if (IsDisposed == false) { return BeginInvoke(method, args); }
            return null;
        }

        public Object TryInvoke(Delegate method, params Object[] args)
        {
            if (IsHandleCreated == false) { return null; }
            // Blocks until the UI thread runs the delegate, so null may be its result or mean the
            // call was skipped.
            if (IsDisposed == false) { return Invoke(method, args); }
            return null;
        }

    }
}
