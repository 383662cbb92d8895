/*
 * Hosts a web page in an embedded browser and bridges it to a pedometer device. Page script calls
 * the form's public OnPedometer methods, and the form answers by calling named script functions
 * through OnPedometerInvoke. A device arrives either as a custom window message or through a
 * background WMI scan of serial ports. Both paths end in OnPedometerLoad or OnPedometerUnload,
 * which update the shared Session.Pedometer state and start server registration or unregistration.
 * Thread-pool loops started in OnLoad and OnShown poll the server, refresh the battery display,
 * open the entrance page and check for upgrades, and several of them wait until Session.Cookie
 * holds a cookie. Synchronization reads the device's data slots on a dedicated thread, uploads
 * them as JSON and then clears slots 1 to 14, while closing or minimizing hides the window to the
 * tray instead of exiting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Elmefen.Steward.Windows.Properties;
using Trace = Elmefen.Steward.Windows.Upgrader.Trace;

namespace Elmefen.Steward.Windows
{
    /// <summary>
    /// Every public method is reachable from page script, because OnLoad sets this form as the
    /// browser's ObjectForScripting. Most of them report back by calling script functions by name
    /// (OnPedometerDetected, OnPedometerSetUserError and so on), so renaming a method or a script
    /// name on either side breaks the page's contract with the form.
    /// </summary>
    public class FrmMain : Form
    {
        /// <summary>
        /// This event starts signaled, so the first OnPedometerReset can take it with a
        /// zero-timeout WaitOne. Because it resets automatically, that same wait clears it, and
        /// every later reset is refused with (017) until the worker's finally block sets it again.
        /// </summary>
        private readonly AutoResetEvent _PedometerResetEvent = new AutoResetEvent(true);
        /// <summary>
        /// This is the same one-run-at-a-time gate for OnPedometerSynchronize. It is taken with a
        /// zero wait and released in the sync thread's finally block, so it is released even on the
        /// early returns.
        /// </summary>
        private readonly AutoResetEvent _PedometerSynchronizeEvent = new AutoResetEvent(true);
        /// <summary>
        /// This flag is set on the first minimize, so the tray balloon appears only once. The
        /// upgrade path also sets it before exiting, so a minimize during that exit shows no
        /// balloon either.
        /// </summary>
        private bool _PedometerBackgroundRequested;
        /// <summary>
        /// OnPedometerTerminate sets this flag from page script, and the sync thread checks it
        /// before each slot. The sync thread clears it when it starts, so a request left over from
        /// an earlier run does not cancel a new one.
        /// </summary>
        private bool _PedometerTerminationRequested;
        /// <summary>
        /// This flag is true once the device clock has been set from server time, either during
        /// registration or at the start of a synchronize. OnPedometerLoad and OnPedometerUnload
        /// clear it, so every newly attached device gets its time set again before its data is
        /// read.
        /// </summary>
        private bool _PedometerTimeSynchronized;
        /// <summary>
        /// The tray icon is the way back to the window after it is minimized. During
        /// synchronization its image is swapped every second.
        /// </summary>
        private NotifyIcon NtfyMain;
        private ContextMenuStrip CtxmMain;
        private ToolStripMenuItem CtxmMain_Exit;
        private ToolStripMenuItem CtxmMain_Help;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripStatusLabel TsslVersion;
        /// <summary>
        /// This label shows the battery percentage and image that OnPedometerPaint computes, or
        /// "--" when no device is present or the read fails.
        /// </summary>
        private ToolStripStatusLabel TsslBattery;
        /// <summary>
        /// This browser is the target of every OnPedometerInvoke call. Its Document can still be
        /// null while a page is loading, which OnPedometerInvoke checks before calling script.
        /// </summary>
        private WebBrowser BrswMain;
        private IContainer components = null;

        public FrmMain()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The method returns early when a handle already exists. If base creation throws, it calls
        /// RecreateHandle instead of letting the exception escape, so the form still gets a window
        /// to receive messages 2813 and 2814.
        /// </summary>
        protected override void CreateHandle()
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    return;
                }
                base.CreateHandle();
            }
            catch
            {
                this.RecreateHandle();
            }
        }

        /// <summary>
        /// Messages 2813 and 2814 carry a device handle in LParam and are consumed here instead of
        /// going to default processing. 2813 loads that device and 2814 unloads it, and every other
        /// message falls through to the base handler.
        /// </summary>
        protected override void DefWndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case 2813:
                    OnPedometerLoad(m);
                    return;
                case 2814:
                    OnPedometerUnload(m);
                    return;
            }
            base.DefWndProc(ref m);
        }


        /// <summary>
        /// This reverses what OnSizeChanged did on minimize: it puts the form back in the taskbar,
        /// restores a normal size and forces it to the foreground. The tray click and the
        /// Session.SingleObject wait in OnShown both reach it through Activate.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Taskbar visibility is also the signal that the upgrade worker in OnShown waits for
            // before showing its prompt.
            if (!ShowInTaskbar)
            {
                ShowInTaskbar = true;
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            User32.SetForegroundWindow(Handle);
        }

        /// <summary>
        /// Only a close started by the user is turned into a minimize. Closes for other reasons,
        /// such as Application.Exit from the tray menu or the upgrader, go ahead normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.CloseReason != CloseReason.UserClosing)
            {
                return;
            }
            e.Cancel = true;
            // Minimizing then runs OnSizeChanged, which removes the window from the taskbar and
            // leaves only the tray icon.
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// This runs after every handle creation, including one made by RecreateHandle, so
        /// XixSpe1.Initialize always receives the handle the form currently owns.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Trace.WriteLine("    Pedometer Initialize : Status = Running.");
            Trace.WriteLine("    Pedometer Initialize : Handle = {0}.", Handle);
            XixSpe1.Initialize(Handle);
            Trace.WriteLine("    Pedometer Initialize : Status = Successful (0).");
        }

        /// <summary>
        /// Beyond the browser setup, this starts four thread-pool workers: a serial-port scan every
        /// two seconds, a one-off navigation to the entrance page, a battery refresh about every 61
        /// seconds, and a server poll about every 61 seconds. Only the entrance navigation ends;
        /// the other three loop for the life of the process.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Assigning the form here makes its public methods callable from the page's script.
            BrswMain.ObjectForScripting = this;
            // The loading page stays shown until the second worker below navigates to the entrance
            // page, which happens only after a cookie exists.
            BrswMain.Navigate(HttpDomainEx.Loading);
            // This worker scans serial ports every 2 seconds. Each port whose description matches
            // is turned into a handle by negating its COM number, so a negative handle marks a
            // serial-port device, while a handle delivered by window message 2813 is used exactly
            // as it arrives.
            ThreadPool.QueueUserWorkItem(delegate(object _)
                                             {
                                                 while (true)
                                                 {
                                                     const string usbFriendlyName = "USB CDC Serial Port";
                                                     // The WQL LIKE '%…' pattern keeps ports whose
                                                     // description ends with the friendly name. The loop
                                                     // below checks again, case-insensitively, that the
                                                     // description contains it.
                                                     var query = new SelectQuery("SELECT Name,Description,DeviceID FROM Win32_SerialPort where Description like '%" + usbFriendlyName + "'");
                                                     var mos = new ManagementObjectSearcher(query);
                                                     bool isDeviceIdFromRegistry = false;
                                                     foreach (ManagementObject mo in mos.Get())
                                                     {
                                                         object fname = mo["Description"];
                                                         // A missing description is skipped, which avoids
                                                         // calling ToString on null.
                                                         if (fname == null || !fname.ToString().ToUpper().Contains(usbFriendlyName.ToUpper()))
                                                         {
                                                             continue;
                                                         }
                                                         // The flag is set before the COM number is parsed. A
                                                         // matching port whose DeviceID has no COM number
                                                         // therefore still counts as present and prevents the
                                                         // unload below.
                                                         isDeviceIdFromRegistry = true;
                                                         string deviceId = mo["DeviceID"].ToString();
                                                         // The match is case-insensitive and takes the digits
                                                         // after "com", so "COM12" gives group 1 = "12".
                                                         Match match = Regex.Match(deviceId, "(?i:Com([0-9]+))");
                                                         if (!match.Success)
                                                         {
                                                             continue;
                                                         }
                                                         // For example, COM7 becomes handle -7.
                                                         // OnPedometerSynchronize relies on this sign to
                                                         // choose how slot data is decoded.
                                                         var device = (IntPtr) (-int.Parse(match.Result("$1")));
                                                         // A port that is already loaded is skipped, so the
                                                         // same device is not reloaded every 2 seconds.
                                                         if (Session.Pedometer.Handle == device)
                                                         {
                                                             continue;
                                                         }
                                                         var message = new Message {LParam = device};
                                                         // Invoke blocks this worker until OnPedometerLoad
                                                         // finishes on the UI thread, which owns the controls
                                                         // and the browser that the load touches.
                                                         Invoke(new MethodInvoker(() => OnPedometerLoad(message)));
                                                     }
                                                     // Unloading happens only when no matching port is
                                                     // listed at all and the loaded device is a
                                                     // serial-port one (negative handle). A device loaded
                                                     // through window message 2813 keeps a positive
                                                     // handle and is never unloaded here.
                                                     if (!isDeviceIdFromRegistry)
                                                     {
                                                         if (Session.Pedometer.Handle.ToInt32() < 0)
                                                         {
                                                             var message = new Message
                                                                               {
                                                                                   LParam = Session.Pedometer.Handle
                                                                               };
                                                             Invoke(new MethodInvoker(() => OnPedometerUnload(message)));
                                                         }
                                                     }
                                                     // The 2-second pause sets how quickly plugging or
                                                     // unplugging a port is noticed.
                                                     Thread.Sleep(2*1000);
                                                 }
                                             });

            // This worker waits for a cookie, then for device registration, and finally posts the
            // version and user id to the entrance page inside the browser.
            ThreadPool.QueueUserWorkItem(delegate(object _)
                                             {
                                                 while (Session.Cookie.Count == 0)
                                                 {
                                                     Thread.Sleep(1*200);
                                                 }
                                                 // With a device loaded, the worker waits until
                                                 // registration has set IsRegistered. When no device
                                                 // is loaded (Id 0), it stops waiting at once.
                                                 while (!Session.Pedometer.IsRegistered)
                                                 {
                                                     if (Session.Pedometer.Id == 0)
                                                     {
                                                         break;
                                                     }
                                                     Thread.Sleep(1*200);
                                                 }
                                                 var sb = new StringBuilder();
                                                 sb.AppendFormat("version={0}&", Session.Version);
                                                 if (!String.IsNullOrEmpty(Session.User.Id))
                                                 {
                                                     sb.AppendFormat("UID={0}", Session.User.Id);
                                                 }
                                                 byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                                                 sb = new StringBuilder();
                                                 // This is the raw header block that
                                                 // WebBrowser.Navigate sends with the POST data, so
                                                 // the server reads the body as form fields.
                                                 sb.AppendFormat("Content-Type: {0}\r\n", "application/x-www-form-urlencoded");
                                                 // The navigation goes through TryBeginInvoke because
                                                 // the browser belongs to the UI thread, not to this
                                                 // pool thread.
                                                 this.TryBeginInvoke(delegate { BrswMain.Navigate(HttpDomainEx.Entrance, null, bytes, sb.ToString()); });
                                             });
            // This loop refreshes the battery display. Sixty one-second sleeps plus the trailing
            // one-second sleep give about 61 seconds between paints, and an exception is traced
            // and followed by a 1-second wait before the next try.
            ThreadPool.QueueUserWorkItem(delegate(object _)
                                             {
                                                 while (true)
                                                 {
                                                     try
                                                     {
                                                         // OnPedometerPaint reads the device and sets
                                                         // status-strip controls, so it must run on the UI
                                                         // thread.
                                                         this.TryInvoke(OnPedometerPaint);
                                                         for (int i = 0; i < 60; i++)
                                                         {
                                                             Thread.Sleep(1*1000);
                                                         }
                                                     }
                                                     catch (Exception exception)
                                                     {
                                                         Trace.WriteLine("         Pedometer Paint : {0}{1}.", exception.Message, exception.StackTrace);
                                                     }
                                                     Thread.Sleep(1*1000);
                                                 }
                                             });

            // This worker sends a GET to the polling address with the session cookies every 61
            // seconds or so, with a 5-second timeout. The response is closed unread, and any
            // failure is traced under the "Pedometer Paint" label and retried after 1 second.
            ThreadPool.QueueUserWorkItem(delegate(object _)
                                             {
                                                 while (Session.Cookie.Count == 0)
                                                 {
                                                     Thread.Sleep(1*200);
                                                 }
                                                 while (true)
                                                 {
                                                     try
                                                     {
                                                         var wr = (HttpWebRequest) WebRequest.Create(HttpDomainEx.Polling);
                                                         wr.CookieContainer = Session.Cookie;
                                                         wr.Timeout = 5*1000;
                                                         // Closing the response at once releases the
                                                         // connection; only whether the request succeeds
                                                         // matters.
                                                         wr.GetResponse().Close();
                                                         for (int i = 0; i < 60; i++)
                                                         {
                                                             Thread.Sleep(1*1000);
                                                         }
                                                     }
                                                     catch (Exception exception)
                                                     {
                                                         Trace.WriteLine("         Pedometer Paint : {0}{1}.", exception.Message, exception.StackTrace);
                                                     }
                                                     Thread.Sleep(1*1000);
                                                 }
                                             });

            TsslVersion.Text = String.Format("v {0}", Session.Version);
        }

        /// <summary>
        /// After the first show, this starts an upgrade check on a pool thread and registers an
        /// endless wait that brings the window forward whenever Session.SingleObject is signaled.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ThreadPool.QueueUserWorkItem(delegate(object _)
                                             {
                                                 Trace.WriteLine("     Application Upgrade : Stauts = Running.");
                                                 try
                                                 {
                                                     string response;
                                                     using (var wc = new WebClient())
                                                     {
                                                         // The version response must be a JSON object with
                                                         // "code", "version" and "force" fields. Any
                                                         // download, parse or conversion failure lands in the
                                                         // catch and is only traced.
                                                         response = wc.DownloadString(HttpDomainEx.Version);
                                                     }
                                                     JObject data = (JObject) JsonConvert.DeserializeObject(response);
                                                     // A nonzero code ends the check without telling the
                                                     // user.
                                                     if (Convert.ToInt32(data["code"].ToString()) != 0)
                                                     {
                                                         return;
                                                     }
                                                     if (Session.Version >= new Version(data["version"].ToString()))
                                                     {
                                                         return;
                                                     }
                                                     // The prompt waits, polling every 500 ms, until the
                                                     // window is back in the taskbar. While the form sits
                                                     // minimized in the tray, no dialog appears.
                                                     while (!ShowInTaskbar)
                                                     {
                                                         Thread.Sleep(1000/2);
                                                     }
                                                     // The default is No, so if the dialog never runs the
                                                     // check ends quietly.
                                                     DialogResult result = DialogResult.No;
                                                     this.TryInvoke(delegate
                                                                   {
                                                                       // When "force" is 1, the user sees a single OK box
                                                                       // saying the version is too old and an update will
                                                                       // be downloaded. OK is not No, so the upgrade always
                                                                       // proceeds in that case; otherwise the user is asked
                                                                       // Yes/No whether to update now.
                                                                       if (Convert.ToInt32(data["force"].ToString()) == 1)
                                                                       {
                                                                           result = MessageBox.Show(this, "健康管家版本过旧，即将下载更新", "更新提示");
                                                                       }
                                                                       else
                                                                       {
                                                                           result = MessageBox.Show(this, "健康管家有新版本，是否现在更新？", "更新提示", MessageBoxButtons.YesNo);
                                                                       }
                                                                   }
                                                         );
                                                     if (result == DialogResult.No)
                                                     {
                                                         return;
                                                     }
                                                     this.TryBeginInvoke(delegate
                                                                        {
                                                                            // The flag is set before exiting, so a minimize
                                                                            // triggered during shutdown does not show the tray
                                                                            // balloon.
                                                                            _PedometerBackgroundRequested = true;
                                                                            // The upgrader executable is looked up next to the
                                                                            // application's own executable.
                                                                            string upgrader = Path.Combine(Application.StartupPath, "健康管家升级器.exe");
                                                                            if (File.Exists(upgrader))
                                                                            {
                                                                                Process.Start(upgrader);
                                                                                // Application.Exit closes the form with a non-user
                                                                                // close reason, so OnFormClosing lets it close
                                                                                // instead of minimizing.
                                                                                Application.Exit();
                                                                            }
                                                                            else
                                                                            {
                                                                                // If the upgrader file is missing, the user is told
                                                                                // so and the application keeps running on the old
                                                                                // version.
                                                                                MessageBox.Show(this, "健康管家升级器不存在", "更新提示");
                                                                            }
                                                                        }
                                                         );
                                                 }
                                                 catch (Exception exception)
                                                 {
                                                     Trace.WriteLine("     Application Upgrade : {0}{1}.", exception.Message, exception.StackTrace);
                                                 }
                                             });
            // With a timeout of -1 and executeOnlyOnce false, the wait never expires and fires on
            // every signal. Each signal queues Activate onto the form, which runs OnActivated and
            // restores the window.
            ThreadPool.RegisterWaitForSingleObject(Session.SingleObject, (o, t) => this.TryBeginInvoke(Activate), null, -1, false);
        }

        /// <summary>
        /// Minimizing hides the form from the taskbar, leaving only the tray icon. The first time,
        /// a 500 ms balloon tells the user how to bring the window back.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Restoring or resizing the window does nothing here; OnActivated handles the way
            // back.
            if (WindowState != FormWindowState.Minimized)
            {
                return;
            }
            try
            {
                // Changing ShowInTaskbar recreates the window handle, which can throw
                // Win32Exception. In that case the user is warned of an unknown system error and
                // the application restarts.
                ShowInTaskbar = false;
            }
            catch (Win32Exception exception)
            {
                MessageBox.Show(this, "系统未知错误，即将重新运行", "错误提示");
                Trace.WriteLine("   Application Exception : {0}{1}.", exception.Message, exception.StackTrace);
                Application.Restart();
            }
            // The balloon appears only once per run, and not at all after the upgrade path has set
            // the flag.
            if (_PedometerBackgroundRequested)
            {
                return;
            }
            _PedometerBackgroundRequested = true;
            NtfyMain.ShowBalloonTip(500, "健康管家", "双击托盘图标可以激活健康管家", ToolTipIcon.Info);
        }

        /// <summary>
        /// Clears the device's data slots 0 to 14 on a pool thread. The page gets OnPedometerReset
        /// on success and OnPedometerResetError with a numbered message otherwise. The zero-wait
        /// gate makes a second call during a running reset fail at once with (017).
        /// </summary>
        public void OnPedometerReset()
        {
            Trace.WriteLine("         Pedometer Reset : Status = Running.");
            // With no device loaded (Id 0), the method reports (016), asking the user to reinsert
            // the device.
            if (Session.Pedometer.Id == 0)
            {
                OnPedometerInvoke("OnPedometerResetError", "(016) 没有检测到设备，请尝试重新插入设备");
                Trace.WriteLine("         Pedometer Reset : Status = Unsuccessful (017).");
                return;
            }
            if (!_PedometerResetEvent.WaitOne(0, false))
            {
                OnPedometerInvoke("OnPedometerResetError", "(017) 正在处理中，请稍等");
                Trace.WriteLine("         Pedometer Reset : Status = Unsuccessful (017).");
                return;
            }
            // The XixSpe calls run off the UI thread. Their results return through TryBeginInvoke,
            // because OnPedometerInvoke touches the browser document.
            ThreadPool.QueueUserWorkItem(delegate(object _)
                                             {
                                                 try
                                                 {
                                                     int i = 0;
                                                     // There are 15 calls, for slot indexes 0 to 14. The
                                                     // first failure reports (018), traces the failing
                                                     // index, for example "18:3", and stops, leaving
                                                     // later slots untouched.
                                                     while (i < 15)
                                                     {
                                                         if (!XixSpe.Reset(Session.Pedometer.Handle, (byte) i))
                                                         {
                                                             this.TryBeginInvoke(delegate
                                                                 {
                                                                     OnPedometerInvoke("OnPedometerResetError", "(018) 写入设备信息失败，请尝试重新插入设备");
                                                                 });
                                                             Trace.WriteLine("         Pedometer Reset : Status = Unsuccessful (18:{0}).", i);
                                                             return;
                                                         }
                                                         i++;
                                                     }
                                                     this.TryBeginInvoke(delegate
                                                         {
                                                             OnPedometerInvoke("OnPedometerReset");
                                                         });
                                                     Trace.WriteLine("         Pedometer Reset : Status = Successful (0).");
                                                 }
                                                 catch (Exception exception)
                                                 {
                                                     this.TryBeginInvoke(delegate
                                                         {
                                                             OnPedometerInvoke("OnPedometerResetError", "(019) 写入设备信息失败，请尝试重新插入设备");
                                                         });
                                                     Trace.WriteLine("         Pedometer Reset : {0}{1}.", exception.Message, exception.StackTrace);
                                                 }
                                                 finally
                                                 {
                                                     // The gate is released in finally, so a failed or
                                                     // throwing reset still lets the next reset run.
                                                     _PedometerResetEvent.Set();
                                                 }
                                             });
        }

        /// <summary>
        /// Reports the current device state to the page. With no device it calls both
        /// OnPedometerUndetected and OnPedometerUnregistered. With a device it calls
        /// OnPedometerDetected with the id as text, followed by either OnPedometerRegistered or
        /// OnPedometerUnregistered depending on IsRegistered.
        /// </summary>
        public void OnPedometerDetect()
        {
            Trace.WriteLine("        Pedometer Detect : Status = Running.");
            if (Session.Pedometer.Id == 0)
            {
                OnPedometerInvoke("OnPedometerUndetected");
                OnPedometerInvoke("OnPedometerUnregistered");
                Trace.WriteLine("        Pedometer Detect : Result = Undetected.");
            }
            else
            {
                OnPedometerInvoke("OnPedometerDetected", Session.Pedometer.Id.ToString());
                if (Session.Pedometer.IsRegistered)
                {
                    OnPedometerInvoke("OnPedometerRegistered");
                }
                else
                {
                    OnPedometerInvoke("OnPedometerUnregistered");
                }
                Trace.WriteLine("        Pedometer Detect : Result = Detected.");
            }
            Trace.WriteLine("        Pedometer Detect : Status = Successful (0).");
        }

        /// <summary>
        /// Compares an id supplied by the page with the loaded device's id. There are three
        /// outcomes: MatchError (032) when no device is loaded, OnPedometerUnmatched when the ids
        /// differ, and OnPedometerMatched when they are equal.
        /// </summary>
        public void OnPedometerMatch(long id)
        {
            Trace.WriteLine("         Pedometer Match : Status = Running.");
            Trace.WriteLine("         Pedometer Match : Id = {0}.", id);
            if (Session.Pedometer.Id == 0)
            {
                OnPedometerInvoke("OnPedometerMatchError", "(032) 没有检测到设备，请尝试重新插入设备");
                Trace.WriteLine("         Pedometer Match : Status = Unsuccessful (032).");
                return;
            }
            if (Session.Pedometer.Id != id)
            {
                OnPedometerInvoke("OnPedometerUnmatched");
                Trace.WriteLine("         Pedometer Match : Status = Unsuccessful (033).");
                return;
            }
            OnPedometerInvoke("OnPedometerMatched");
            Trace.WriteLine("         Pedometer Match : Status = Successful (0).");
        }

        /// <summary>
        /// Opens "&lt;HttpDomain.Default&gt;ClientAuth?UID=&lt;user id&gt;" through the shell,
        /// which normally means the default browser. The two parts are joined without any
        /// separator, so HttpDomain.Default has to end where the path can begin.
        /// </summary>
        public void OnPedometerGraph()
        {
            Trace.WriteLine("         Pedometer Graph : Status = Running.");
            Process.Start(String.Format("{0}ClientAuth?UID={1}", HttpDomain.Default, Session.User.Id));
            Trace.WriteLine("         Pedometer Graph : Status = Successful (0).");
        }

        /// <summary>
        /// Reads the device's user record into Session.User first, so any field this method does
        /// not set keeps the device's value. It then overwrites six fields and writes the record
        /// back. The errors are (048) for no device, (049) for a failed read and (050) for a failed
        /// write; after a failed write, Session.User still holds the new values.
        /// </summary>
        public void OnPedometerSetUser(byte gender, byte age, byte height, byte weight, byte step, int goal)
        {
            Trace.WriteLine("      Pedometer Set User : Status = Running.");
            Trace.WriteLine("      Pedometer Set User : Goal = {0}.", goal);
            if (Session.Pedometer.Id == 0)
            {
                OnPedometerInvoke("OnPedometerSetUserError", "(048) 没有检测到设备，请尝试重新插入设备");
                Trace.WriteLine("      Pedometer Set User : Status = Unsuccessful (048).");
                return;
            }
            if (!XixSpe.GetUser(Session.Pedometer.Handle, Session.User))
            {
                OnPedometerInvoke("OnPedometerSetUserError", "(049) 读取设备信息失败，请尝试重新插入设备");
                Trace.WriteLine("      Pedometer Set User : Status = Unsuccessful (049).");
                return;
            }
            Session.User.Gender = gender;
            Session.User.Age = age;
            Session.User.Height = height;
            Session.User.Weight = weight;
            Session.User.Step = step;
            Session.User.Goal = goal;
            if (XixSpe.SetUser(Session.Pedometer.Handle, Session.User))
            {
                OnPedometerInvoke("OnPedometerSetUser");
                Trace.WriteLine("      Pedometer Set User : Status = Successful (0).");
                return;
            }
            OnPedometerInvoke("OnPedometerSetUserError", "(050) 写入设备信息失败，请尝试重新插入设备");
            Trace.WriteLine("      Pedometer Set User : Status = Unsuccessful (050).");
        }

        /// <summary>
        /// Each bound packs the hour in bits 8 to 15 and the minute in the low byte, so 0x0816 is
        /// traced as 08:22. The values go to XixSpe.SetZone unchanged. A failed write calls
        /// OnPedometerUnsetZone rather than an error function.
        /// </summary>
        public void OnPedometerSetZone(int from, int to)
        {
            Trace.WriteLine("      Pedometer Set Zone : Status = Running.");
            // The shift is applied before the mask, so the first value printed is (from >> 8) &
            // 0xff.
            Trace.WriteLine("      Pedometer Set Zone : From = {0:D2}:{1:D2}.", from >> 8 & 0xff, from & 0xff);
            Trace.WriteLine("      Pedometer Set Zone : To = {0:D2}:{1:D2}.", to >> 8 & 0xff, to & 0xff);
            if (Session.Pedometer.Id == 0)
            {
                OnPedometerInvoke("OnPedometerSetZoneError", "(064) 没有检测到设备，请尝试重新插入设备");
                Trace.WriteLine("      Pedometer Set Zone : Status = Unsuccessful (064).");
                return;
            }
            if (XixSpe.SetZone(Session.Pedometer.Handle, from, to))
            {
                OnPedometerInvoke("OnPedometerSetZone");
                Trace.WriteLine("      Pedometer Set Zone : Status = Successful (0).");
                return;
            }
            OnPedometerInvoke("OnPedometerUnsetZone");
            Trace.WriteLine("      Pedometer Set Zone : Status = Unsuccessful (065).");
        }

        /// <summary>
        /// Synchronizes on a dedicated background thread in four steps. It sets the device clock
        /// once per load, reads the 16-byte slot map, and turns each used slot into JSON day
        /// entries. It then posts them with the user and device ids and, if the server answers code
        /// 0, clears slots 1 to 14. Progress, errors and completion go back to the page through
        /// TryBeginInvoke.
        /// </summary>
        public void OnPedometerSynchronize()
        {
            Trace.WriteLine("   Pedometer Synchronize : Status = Running.");
            if (Session.Pedometer.Id == 0)
            {
                OnPedometerInvoke("OnPedometerSynchronizeError", "(080) 没有检测到设备，请尝试重新插入设备");
                Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (080).");
                return;
            }
            // A second call while a synchronize is still running is refused with a message asking
            // the user to wait (081).
            if (!_PedometerSynchronizeEvent.WaitOne(0, false))
            {
                OnPedometerInvoke("OnPedometerSynchronizeError", "正在处理中，请稍等");
                Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (081).");
                return;
            }
            // A real Thread is used here rather than a pool item because the icon animation
            // watches this thread's ThreadState to know when the sync has ended. IsBackground
            // keeps the thread from holding the process open.
            new Thread(delegate(object _)
                           {
                               var synchronizer = Thread.CurrentThread;
                               ThreadPool.QueueUserWorkItem(delegate(object __)
                                                                {
                                                                    int status = 0;
                                                                    // The tray icon alternates between two images once a
                                                                    // second until the sync thread reaches Stopped, then
                                                                    // goes back to the normal icon. The Invoke calls
                                                                    // block this worker until each icon change is done
                                                                    // on the UI thread.
                                                                    while (synchronizer.ThreadState != System.Threading.ThreadState.Stopped)
                                                                    {
                                                                        if (status == 0)
                                                                        {
                                                                            Invoke(new MethodInvoker(delegate { NtfyMain.Icon = Resources.SynchronizingA; }));
                                                                        }
                                                                        else
                                                                        {
                                                                            Invoke(new MethodInvoker(delegate { NtfyMain.Icon = Resources.SynchronizingB; }));
                                                                        }
                                                                        Thread.Sleep(1*1000);
                                                                        // XOR with 1 toggles status between 0 and 1 on each
                                                                        // pass, which drives the alternation.
                                                                        status ^= 1;
                                                                    }
                                                                    Invoke(new MethodInvoker(delegate { NtfyMain.Icon = Resources.Normal; }));
                                                                }
                               );
                               // Clears any cancel request left over from before this run started.
                               if (_PedometerTerminationRequested)
                               {
                                   _PedometerTerminationRequested = false;
                               }
                               try
                               {
                                   string response;
                                   JObject data;
                                   // Server time is fetched and written to the device only when
                                   // neither registration nor an earlier synchronize in this load
                                   // has already done it.
                                   if (!_PedometerTimeSynchronized)
                                   {
                                       using (var wc = new WebClient())
                                       {
                                           response = wc.DownloadString(HttpDomainEx.Time);
                                       }
                                       Trace.WriteLine("   Pedometer Synchronize : Response = {0}.", response);
                                       data = (JObject) JsonConvert.DeserializeObject(response);
                                       if (Convert.ToInt32(((JValue) data["code"]).Value) == 0)
                                       {
                                           if (XixSpe.SetTime(Session.Pedometer.Handle, DateTime.Parse(data["time"].ToString())))
                                           {
                                               _PedometerTimeSynchronized = true;
                                           }
                                       }
                                   }
                                   // This covers both a nonzero server code and a failed device
                                   // write. Returning here still runs finally, so the gate is
                                   // released.
                                   if (!_PedometerTimeSynchronized)
                                   {
                                       this.TryBeginInvoke(delegate
                                           {
                                               OnPedometerInvoke("OnPedometerSynchronizeError", "(082) 写入设备信息失败，请尝试重新插入设备");
                                           });
                                       Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (082).");
                                       return;
                                   }
                                   // The map holds 16 bytes, one per slot. A byte equal to 0x01 is
                                   // traced as '1', and any other value as '0'.
                                   var selection = new byte[0x10];
                                   if (!XixSpe.GetData(Session.Pedometer.Handle, ref selection))
                                   {
                                       this.TryBeginInvoke(delegate
                                           {
                                               OnPedometerInvoke("OnPedometerSynchronizeError", "(083) 读取设备数据失败，请尝试重新插入设备");
                                           });
                                       Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (083).");
                                       return;
                                   }
                                   // For example, "1010000000000000" means slots 0 and 2 are
                                   // marked.
                                   var builder = new StringBuilder();
                                   foreach (byte b in selection)
                                   {
                                       builder.Append(b == 0x01 ? '1' : '0');
                                   }
                                   Trace.WriteLine("   Pedometer Synchronize : Data = {0}.", builder);
                                   var array = new JArray();
                                   for (int i = 0; i < selection.Length; i++)
                                   {
                                       // Cancellation is checked only between slots, so the slot
                                       // being read when the request arrives is finished first.
                                       if (_PedometerTerminationRequested)
                                       {
                                           this.TryBeginInvoke(delegate
                                               {
                                                   OnPedometerInvoke("OnPedometerSynchronizeError", "(084) 同步已取消");
                                               });
                                           Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (084).");
                                           return;
                                       }
                                       // A map byte of zero skips the slot. Any other nonzero
                                       // value is read, even though the trace shows it as '0'.
                                       if (selection[i] == 0)
                                       {
                                           continue;
                                       }
                                       // Progress rises by 6 for each slot index, so slot 15
                                       // reports 90. It is sent only for slots that are actually
                                       // read.
                                       int percent = 6*i;
                                       this.TryBeginInvoke(delegate { OnPedometerInvoke("OnPedometerSynchronizing", percent); });
                                       // The buffer is 0xb40 = 2880 bytes, which is 1440 minutes
                                       // of two bytes each, the same layout the day buffers below
                                       // use.
                                       var slotData = new byte[0xb40];
                                       DateTime date = new DateTime();
                                       if (!XixSpe.GetData(Session.Pedometer.Handle, (byte) i, ref date, ref slotData))
                                       {
                                           this.TryBeginInvoke(delegate
                                               {
                                                   OnPedometerInvoke("OnPedometerSynchronizeError", "(085) 读取设备信息失败，请尝试重新插入设备");
                                               });
                                           Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (85:{0}).", i);
                                           return;
                                       }
                                       // A positive handle (a device from window message 2813)
                                       // returns a finished day buffer, which becomes one log
                                       // entry dated by the device. A non-positive handle (a
                                       // serial-port device) returns records that are regrouped by
                                       // day below.
                                       if (Session.Pedometer.Handle.ToInt32() > 0)
                                       {
                                           Trace.WriteLine("   Pedometer Synchronize : Date = {0:yyyy-MM-dd}.", date);
                                           builder = new StringBuilder();
                                           // 2880 bytes become 5760 hex characters, which the loop
                                           // below traces as 48 lines of 120 characters each.
                                           for (int k = 0; k < slotData.Length; k++)
                                           {
                                               builder.AppendFormat("{0:X2}", slotData[k]);
                                           }
                                           int line = 0;
                                           for (int k = 0;
                                                k < builder.Length;
                                                k += 120)
                                           {
                                               Trace.WriteLine("   Pedometer Synchronize : Data[{0:D2}] = {1}.", line++, builder.ToString(k, 120));
                                           }
                                           // Each log entry is an object
                                           // {"Date":"yyyy-MM-dd","Data":"<hex>"}, plus "Step" for
                                           // slot 0.
                                           var log = new JObject();
                                           log.Add(new JProperty("Date", date.ToString("yyyy-MM-dd")));
                                           log.Add(new JProperty("Data", builder.ToString()));
                                           // Only slot 0 is given the device's total step count. A
                                           // failed read there aborts the whole sync with (086),
                                           // and nothing is uploaded.
                                           if (i == 0)
                                           {
                                               var pedometerData = new Exercise();
                                               if (!XixSpe.GetExerciseA(Session.Pedometer.Handle, 0, pedometerData))
                                               {
                                                   this.TryBeginInvoke(delegate
                                                       {
                                                           OnPedometerInvoke("OnPedometerSynchronizeError", "(086) 读取设备信息失败，请尝试重新插入设备");
                                                       });
                                                   Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (086).");
                                                   return;
                                               }
                                               Trace.WriteLine("   Pedometer Synchronize : Step = {0}.", pedometerData.TotalSteps);
                                               log.Add(new JProperty("Step", pedometerData.TotalSteps));
                                           }
                                           array.Add(log);
                                           continue;
                                       }
                                       // Sorting by timestamp makes the days come out in order. A
                                       // repeated timestamp keeps the first value seen.
                                       var dictionary = new SortedDictionary<DateTime, int>();
                                       // Records are 21 bytes (0x15) apart, starting at offset 3.
                                       // Each record is read up to byte index+8, and the loop
                                       // stops once index+17 reaches the buffer length.
                                       for (int index = 3; index + 0x11 < slotData.Length; index += 0x15)
                                       {
                                           // Bytes 1 to 4 of the record form a little-endian
                                           // seconds count. For example, 10 0E 00 00 is 3600,
                                           // which lands one hour after the base time below.
                                           int intSec = (slotData[index + 4] << 24) | (slotData[index + 3] << 16) | (slotData[index + 2] << 8) | slotData[index + 1];
                                           // This echoes the same time to the console; the next
                                           // line computes it again for use.
                                           Console.WriteLine(new DateTime(1970, 1, 1, 8, 0, 0).AddSeconds(intSec));
                                           // Seconds are added to a fixed base of 1970-01-01
                                           // 08:00:00.
                                           var dt = new DateTime(1970, 1, 1, 8, 0, 0).AddSeconds(intSec);
                                           if (dictionary.ContainsKey(dt))
                                           {
                                               continue;
                                           }
                                           // Bytes 5 to 8 of the record form the little-endian
                                           // value stored for that minute.
                                           dictionary.Add(dt, (slotData[index + 8] << 24) | (slotData[index + 7] << 16) | (slotData[index + 6] << 8) | slotData[index + 5]);
                                       }
                                       // The MaxValue key sorts last and belongs to no real day.
                                       // When the loop reaches it, it flushes the final real day,
                                       // and the sentinel's own bucket is never emitted. If no
                                       // records were read, the sentinel alone sets the day and
                                       // nothing is emitted.
                                       dictionary.Add(DateTime.MaxValue, 0);
                                       // MinValue marks "no day chosen yet", so the first entry
                                       // picks the day.
                                       DateTime day = DateTime.MinValue;
                                       var dayData = new byte[0xb40];
                                       foreach (var entry in dictionary)
                                       {
                                           if (day == DateTime.MinValue)
                                           {
                                               day = entry.Key.Date;
                                           }
                                           // The value lands in the slot for its minute of the
                                           // day, two bytes per minute. For example, 13:45 gives
                                           // (13*60+45)*2 = 1650.
                                           int offset = ((entry.Key.Hour*60) + entry.Key.Minute) << 1;
                                           // The two bytes are stored high byte first. A value of
                                           // 500 (0x01F4) becomes 0x01, 0xF4; any bits above the
                                           // low 16 are dropped.
                                           if (entry.Key.Date == day.Date)
                                           {
                                               dayData[offset] = (byte) (entry.Value >> 8);
                                               dayData[offset + 1] = (byte) entry.Value;
                                               continue;
                                           }
                                           // When the date changes, the finished day is emitted as
                                           // hex, and a fresh buffer is started holding the
                                           // current entry.
                                           builder = new StringBuilder();
                                           for (int k = 0; k < dayData.Length; k++)
                                           {
                                               builder.AppendFormat("{0:X2}", dayData[k]);
                                           }
                                           var log = new JObject();
                                           log.Add(new JProperty("Date", day.ToString("yyyy-MM-dd")));
                                           log.Add(new JProperty("Data", builder.ToString()));
                                           // For slot 0, the device's total step count is attached
                                           // to every day that slot produces.
                                           if (i == 0)
                                           {
                                               var pedometerData = new Exercise();
                                               if (!XixSpe.GetExerciseA(Session.Pedometer.Handle, 0, pedometerData))
                                               {
                                                   this.TryBeginInvoke(delegate
                                                       {
                                                           OnPedometerInvoke("OnPedometerSynchronizeError", "(086) 读取设备信息失败，请尝试重新插入设备");
                                                       });
                                                   Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (086).");
                                                   return;
                                               }
                                               Trace.WriteLine("   Pedometer Synchronize : Step = {0}.", pedometerData.TotalSteps);
                                               log.Add(new JProperty("Step", pedometerData.TotalSteps));
                                           }
                                           array.Add(log);
                                           dayData = new byte[0xb40];
                                           day = entry.Key.Date;
                                           dayData[offset] = (byte) (entry.Value >> 8);
                                           dayData[offset + 1] = (byte) entry.Value;
                                       }
                                   }
                                   // The upload waits until a cookie exists, since the request
                                   // relies on Session.Cookie.
                                   while (Session.Cookie.Count == 0)
                                   {
                                       Thread.Sleep(1*200);
                                   }
                                   var wr = (HttpWebRequest) WebRequest.Create(HttpDomainEx.Synchronize);
                                   wr.CookieContainer = Session.Cookie;
                                   wr.ContentType = "application/x-www-form-urlencoded";
                                   wr.Method = "Post";
                                   // The timeout is 30 seconds; a timeout throws, ends in the
                                   // catch and reports (089).
                                   wr.Timeout = 30*1000;
                                   builder = new StringBuilder();
                                   // The log field carries the JArray's JSON text, followed by
                                   // syncTime (whole Unix seconds in UTC), a fixed charge of 72,
                                   // the user id and the device id.
                                   builder.AppendFormat("log={0}&", array);
                                   builder.AppendFormat("syncTime={0:F0}&", (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds);
                                   builder.AppendFormat("charge={0}&", 72);
                                   builder.AppendFormat("UID={0}&", Session.User.Id);
                                   builder.AppendFormat("DID={0}", Session.Pedometer.Id);
                                   // The fields are sent exactly as built, encoded as ASCII.
                                   byte[] buffer = Encoding.ASCII.GetBytes(builder.ToString());
                                   using (var bw = new BinaryWriter(wr.GetRequestStream()))
                                   {
                                       bw.Write(buffer, 0, buffer.Length);
                                   }
                                   using (var webResponse = wr.GetResponse())
                                   {
                                       Stream stream = webResponse.GetResponseStream();
                                       // A null response stream ends the sync with a trace only;
                                       // the page receives no message.
                                       if (stream == null)
                                       {
                                           Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (087).");
                                           return;
                                       }
                                       using (var sr = new StreamReader(stream))
                                       {
                                           response = sr.ReadToEnd();
                                       }
                                   }
                                   Trace.WriteLine("   Pedometer Synchronize : Response = {0}.", response);
                                   data = (JObject) JsonConvert.DeserializeObject(response);
                                   // A nonzero server code reports (088) and leaves the device
                                   // slots uncleared, so the same data can be sent again.
                                   if (Convert.ToInt32(((JValue) data["code"]).Value) != 0)
                                   {
                                       this.TryBeginInvoke(delegate
                                           {
                                               OnPedometerInvoke("OnPedometerSynchronizeError", "(088) 同步数据失败，请稍后再次尝试");
                                           });
                                       Trace.WriteLine("   Pedometer Synchronize : Status = Unsuccessful (088).");
                                       return;
                                   }
                                   // After a confirmed upload, slots 1 to 14 are cleared and slot
                                   // 0 is left in place. The return values of these calls are not
                                   // checked.
                                   for (int j = 1; j < 15; j++)
                                   {
                                       XixSpe.Reset(Session.Pedometer.Handle, (byte) j);
                                   }
                                   this.TryBeginInvoke(delegate
                                       {
                                           OnPedometerInvoke("OnPedometerSynchronized");
                                       });
                                   Trace.WriteLine("   Pedometer Synchronize : Status = Successful (0).");
                               }
                               catch (Exception exception)
                               {
                                   this.TryBeginInvoke(delegate
                                       {
                                           OnPedometerInvoke("OnPedometerSynchronizeError", "(089) 同步数据失败，请稍后再次尝试");
                                       });
                                   Trace.WriteLine("   Pedometer Synchronize : {0}{1}.", exception.Message, exception.StackTrace);
                               }
                               finally
                               {
                                   // Releasing the gate in finally covers every early return and
                                   // every exception above.
                                   _PedometerSynchronizeEvent.Set();
                               }
                           })
                    {
                        IsBackground = true
                    }.Start();
        }

        /// <summary>
        /// This only sets the flag, and the method returns at once. The running synchronize sees it
        /// before its next slot and stops with (084); with no synchronize running, the next one
        /// clears it when it starts.
        /// </summary>
        public void OnPedometerTerminate()
        {
            Trace.WriteLine("     Pedometer Terminate : Status = Running.");
            _PedometerTerminationRequested = true;
            Trace.WriteLine("     Pedometer Terminate : Status = Successful (0).");
        }

        /// <summary>
        /// Sends the remembered user ids to the page as a count plus array text, for example 2 and
        /// ["a","b",], with a comma after every id. When the list is empty, no script function is
        /// called.
        /// </summary>
        public void OnPedometerUserEnumerate()
        {
            Trace.WriteLine("Pedometer User Enumerate : Status = Running.");
            int count = Session.UsersId.Count;
            if (count > 0)
            {
                var sb = new StringBuilder("[");
                foreach (string id in Session.UsersId)
                {
                    sb.AppendFormat("\"{0}\",", id);
                }
                sb.Append("]");
                OnPedometerInvoke("OnPedometerUserEnumerated", count, sb.ToString());
            }
            Trace.WriteLine("Pedometer User Enumerate : Status = Successful (0).");
        }

        /// <summary>
        /// Stores the trimmed id as the session user. It tells the page whether that id is already
        /// remembered (OnPedometerUserRemembered) or could be remembered
        /// (OnPedometerUserRememberable).
        /// </summary>
        public void OnPedometerUserLogin(string id)
        {
            Trace.WriteLine("    Pedometer User Login : Status = Running.");
            Trace.WriteLine("    Pedometer User Login : Id = {0}.", id);
            Session.User.Id = id.Trim();
            if (Session.UsersId.Contains(Session.User.Id))
            {
                OnPedometerInvoke("OnPedometerUserRemembered");
            }
            else
            {
                OnPedometerInvoke("OnPedometerUserRememberable");
            }
            Trace.WriteLine("    Pedometer User Login : Status = Successful (0).");
        }

        /// <summary>
        /// Clears the session user's id and body settings. The remembered ids in Session.UsersId
        /// are left untouched.
        /// </summary>
        public void OnPedometerUserLogout()
        {
            Trace.WriteLine("   Pedometer User Logout : Status = Running.");
            Session.User.Id = "";
            Session.User.Gender = 0;
            Session.User.Age = 0;
            Session.User.Height = 0;
            Session.User.Weight = 0;
            Session.User.Step = 0;
            Session.User.Goal = 0;
            Trace.WriteLine("   Pedometer User Logout : Status = Successful (0).");
        }

        /// <summary>
        /// Opens the help address through the shell, just as the tray menu's Help item does.
        /// </summary>
        public void OnPedometerUserAgree()
        {
            Process.Start(HttpDomain.Help.ToString());
        }

        /// <summary>
        /// Moves the current user to the front of the remembered list, removes later copies of that
        /// id and keeps at most three entries. An empty user id, as left by logout, reports (096),
        /// saying the session timed out and the user should log in again.
        /// </summary>
        public void OnPedometerUserRemember()
        {
            Trace.WriteLine(" Pedometer User Remember : Status = Running.");
            if (Session.User.Id == "")
            {
                OnPedometerInvoke("OnPedometerUserRememberError", "(096) 会话超时，请重新登录");
                Trace.WriteLine(" Pedometer User Remember : Status = Unsuccessful (096).");
                return;
            }
            // For example, [a,b,c] remembering b becomes [b,a,b,c]; the loop removes the second b,
            // giving [b,a,c]. Remembering d gives [d,a,b,c], and then c is dropped, giving
            // [d,a,b].
            Session.UsersId.Insert(0, Session.User.Id);
            for (int i = 1; i < Session.UsersId.Count; i++)
            {
                if (Session.User.Id == Session.UsersId[i])
                {
                    // Stepping i back after RemoveAt makes the next pass look at the element that
                    // moved into this index.
                    Session.UsersId.RemoveAt(i--);
                }
                // Any entry still at index 3 or beyond is removed, which caps the list at three
                // ids.
                if (i >= 3)
                {
                    Session.UsersId.RemoveAt(i--);
                }
            }
            OnPedometerInvoke("OnPedometerUserRemembered");
            Trace.WriteLine(" Pedometer User Remember : Status = Successful (0).");
        }

        /// <summary>
        /// Remove deletes only the first occurrence of the trimmed id. An id not in the list calls
        /// OnPedometerUserUnforget.
        /// </summary>
        public void OnPedometerUserForget(string id)
        {
            Trace.WriteLine("   Pedometer User Forget : Status = Running.");
            if (Session.UsersId.Remove(id.Trim()))
            {
                OnPedometerInvoke("OnPedometerUserForgot");
                Trace.WriteLine("   Pedometer User Forget : Status = Successful (0).");
            }
            else
            {
                OnPedometerInvoke("OnPedometerUserUnforget");
                Trace.WriteLine("   Pedometer User Forget : Status = Unsuccessful (112).");
            }
        }

        /// <summary>
        /// Lets page script write its own lines into the same trace log.
        /// </summary>
        public void OnPedometerTrace(string message)
        {
            Trace.WriteLine("         Pedometer Trace : {0}.", message);
        }

        /// <summary>
        /// Handles a device arrival from window message 2813 or from the serial-port scan, with the
        /// device handle in LParam. If the id cannot be read, nothing changes. Otherwise it records
        /// the new device as unregistered with an unset clock, refreshes the battery display, tells
        /// the page, starts registration and shows a 1000 ms (0x3e8) balloon with the id.
        /// </summary>
        private void OnPedometerLoad(Message m)
        {
            Trace.WriteLine("          Pedometer Load : Status = Running.");
            Trace.WriteLine("          Pedometer Load : Handle = {0}.", m.LParam);
            long id = 0;
            if (!XixSpe.GetId(m.LParam, ref id))
            {
                Trace.WriteLine("          Pedometer Load : Status = Unsuccessful (128).");
                return;
            }
            Trace.WriteLine("          Pedometer Load : Id = {0}.", id);
            // The id is stored before OnPedometerRegister runs, because that method refuses to
            // start when Id is 0 and its worker keeps retrying only while Id still equals this id.
            Session.Pedometer.Id = id;
            Session.Pedometer.Handle = m.LParam;
            Session.Pedometer.IsRegistered = false;
            // Clearing this flag makes the next registration or synchronize set the new device's
            // clock.
            _PedometerTimeSynchronized = false;
            OnPedometerPaint();
            OnPedometerDetect();
            OnPedometerRegister(id);
            NtfyMain.ShowBalloonTip(0x3e8, " 健康管家", String.Format("检测到设备 : {0}", id), ToolTipIcon.Info);
            Trace.WriteLine("          Pedometer Load : Status = Successful (0).");
        }

        /// <summary>
        /// Handles a device removal. The method ignores the request when no device is loaded or
        /// when LParam is not the loaded handle, so a stale message for another device changes
        /// nothing. It then clears the device state, starts unregistration, tells the page and
        /// shows a removal balloon.
        /// </summary>
        private void OnPedometerUnload(Message m)
        {
            Trace.WriteLine("        Pedometer Unload : Status = Running.");
            if (Session.Pedometer.Id == 0)
            {
                Trace.WriteLine("        Pedometer Unload : Status = Unsuccessful (144).");
                return;
            }
            if (Session.Pedometer.Handle != m.LParam)
            {
                Trace.WriteLine("        Pedometer Unload : Status = Unsuccessful (145).");
                return;
            }
            // The id is copied before Id is cleared, so it can still be passed to
            // OnPedometerUnregister and shown in the balloon.
            long id = Session.Pedometer.Id;
            Session.Pedometer.Id = 0;
            Session.Pedometer.Handle = IntPtr.Zero;
            Session.Pedometer.IsRegistered = false;
            _PedometerTimeSynchronized = false;
            // This call must come after Id is cleared, because OnPedometerUnregister returns early
            // while the same id is still loaded.
            OnPedometerUnregister(id);
            OnPedometerDetect();
            OnPedometerPaint();
            NtfyMain.ShowBalloonTip(0x3e8, " 健康管家", String.Format("设备已移除 : {0}", id), ToolTipIcon.Info);
            Trace.WriteLine("        Pedometer Unload : Status = Successful (0).");
        }

        /// <summary>
        /// Registers the device id with the server on a pool thread, posting "CDID=&lt;id&gt;" with
        /// the session cookies. On code 0, the device clock is set from the "content" field.
        /// IsRegistered becomes true once any response body is parsed, whatever its code.
        /// </summary>
        private void OnPedometerRegister(long id)
        {
            Trace.WriteLine("      Pedometer Register : Status = Running.");
            if (Session.Pedometer.Id == 0)
            {
                // A missing device reports through the page's reset error function with code
                // (160).
                OnPedometerInvoke("OnPedometerResetError", "(160) 没有检测到设备，请尝试重新插入设备");
                Trace.WriteLine("      Pedometer Register : Status = Unsuccessful (160).");
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate(object e)
                                             {
                                                 while (Session.Cookie.Count == 0)
                                                 {
                                                     Thread.Sleep(1*200);
                                                 }
                                                 // The loop keeps going only while the same device
                                                 // stays loaded, so unplugging it, or loading another
                                                 // one, stops the retries.
                                                 while (Session.Pedometer.Id == id)
                                                 {
                                                     try
                                                     {
                                                         var wr = (HttpWebRequest) WebRequest.Create(HttpDomainEx.Register);
                                                         wr.CookieContainer = Session.Cookie;
                                                         wr.ContentType = "application/x-www-form-urlencoded";
                                                         wr.Method = "Post";
                                                         wr.Timeout = 10*1000;
                                                         using (var sw = new StreamWriter(wr.GetRequestStream()))
                                                         {
                                                             // This uses the StreamWriter format overload, so the
                                                             // body is exactly "CDID=" followed by the id.
                                                             sw.Write("CDID={0}", Session.Pedometer.Id);
                                                         }
                                                         using (WebResponse response = wr.GetResponse())
                                                         {
                                                             Stream stream = response.GetResponseStream();
                                                             if (stream == null)
                                                             {
                                                                 Trace.WriteLine("      Pedometer Register : Status = Unsuccessful (161).");
                                                                 return;
                                                             }
                                                             string responseText;
                                                             using (var sr = new StreamReader(stream))
                                                             {
                                                                 responseText = sr.ReadToEnd();
                                                             }
                                                             Trace.WriteLine("      Pedometer Register : Response = {0}.", responseText);
                                                             var data = (JObject) JsonConvert.DeserializeObject(responseText);
                                                             if (Convert.ToInt32(((JValue) data["code"]).Value) == 0)
                                                             {
                                                                 if (XixSpe.SetTime(Session.Pedometer.Handle, DateTime.Parse(data["content"].ToString())))
                                                                 {
                                                                     _PedometerTimeSynchronized = true;
                                                                 }
                                                             }
                                                             // Setting this also releases the entrance worker in
                                                             // OnLoad, which waits for registration while a
                                                             // device is loaded.
                                                             Session.Pedometer.IsRegistered = true;
                                                             this.TryBeginInvoke(delegate { OnPedometerInvoke("OnPedometerRegistered"); });
                                                         }
                                                         Trace.WriteLine("      Pedometer Register : Status = Successful (0).");
                                                         break;
                                                     }
                                                     catch (WebException exception)
                                                     {
                                                         this.TryBeginInvoke(delegate { OnPedometerInvoke("OnPedometerRegisterError", "(162) 注册设备失败，请尝试重新插入设备"); });
                                                         Trace.WriteLine("      Pedometer Register : {0}{1}.", exception.Message, exception.StackTrace);
                                                         // Only a timeout leads to another attempt, which
                                                         // starts at once after the page has been told about
                                                         // the error. Any other web failure ends
                                                         // registration.
                                                         if (exception.Status != WebExceptionStatus.Timeout)
                                                         {
                                                             break;
                                                         }
                                                     }
                                                     catch (Exception exception)
                                                     {
                                                         this.TryBeginInvoke(delegate { OnPedometerInvoke("OnPedometerRegisterError", "(163) 注册设备失败，请尝试重新插入设备"); });
                                                         Trace.WriteLine("    Pedometer Register : {0}{1}.", exception.Message, exception.StackTrace);
                                                         // Any other failure, such as a bad response or a
                                                         // failed parse, reports (163) and stops without
                                                         // retrying.
                                                         break;
                                                     }
                                                 }
                                             });
        }

        /// <summary>
        /// Tells the server the device is gone, on a pool thread, with an empty POST and the
        /// session cookies. It does nothing when the same id has been loaded again. The retries
        /// stop if that device comes back. IsRegistered is cleared at the end, whichever way the
        /// loop exits.
        /// </summary>
        private void OnPedometerUnregister(long id)
        {
            Trace.WriteLine("    Pedometer Unregister : Status = Running.");
            // The id is still the loaded device here, for example after a quick reinsert, so
            // nothing is sent.
            if (Session.Pedometer.Id == id)
            {
                Trace.WriteLine("      Pedometer Register : Status = Unsuccessful (176).");
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate(object e)
                                             {
                                                 while (Session.Cookie.Count == 0)
                                                 {
                                                     Thread.Sleep(1*200);
                                                 }
                                                 // The loop ends if the same device is reattached
                                                 // while retries are still running.
                                                 while (Session.Pedometer.Id != id)
                                                 {
                                                     try
                                                     {
                                                         var wr = (HttpWebRequest) WebRequest.Create(HttpDomainEx.Unregister);
                                                         wr.CookieContainer = Session.Cookie;
                                                         wr.Method = "Post";
                                                         wr.Timeout = 10*1000;
                                                         // Without keep-alive, the connection closes after
                                                         // this single request.
                                                         wr.KeepAlive = false;
                                                         using (WebResponse response = wr.GetResponse())
                                                         {
                                                             Stream stream = response.GetResponseStream();
                                                             if (stream == null)
                                                             {
                                                                 Trace.WriteLine("    Pedometer Unregister : Status = Unsuccessful (177).");
                                                                 return;
                                                             }
                                                             using (var sr = new StreamReader(stream))
                                                             {
                                                                 Trace.WriteLine("    Pedometer Unregister : Response = {0}.", sr.ReadToEnd());
                                                             }
                                                         }
                                                         this.TryBeginInvoke(delegate { OnPedometerInvoke("OnPedometerUnregistered"); });
                                                         Trace.WriteLine("    Pedometer Unregister : Status = Successful (0).");
                                                         break;
                                                     }
                                                     catch (WebException exception)
                                                     {
                                                         Trace.WriteLine("    Pedometer Unregister : {0}{1}.", exception.Message, exception.StackTrace);
                                                         // As in registration, only a timeout is retried; any
                                                         // other web failure ends the loop.
                                                         if (exception.Status != WebExceptionStatus.Timeout)
                                                         {
                                                             break;
                                                         }
                                                     }
                                                     catch (Exception exception)
                                                     {
                                                         // A non-web exception is traced, and the loop then
                                                         // tries again at once.
                                                         Trace.WriteLine("    Pedometer Unregister : {0}{1}.", exception.Message, exception.StackTrace);
                                                     }
                                                 }
                                                 Session.Pedometer.IsRegistered = false;
                                             });
        }

        /// <summary>
        /// Updates the battery label from the device. It shows "--" with no image when no device is
        /// loaded or the read fails; otherwise it shows a percentage and one of five images named
        /// BatteryA to BatteryE.
        /// </summary>
        private void OnPedometerPaint()
        {
            Trace.WriteLine("         Pedometer Paint : Status = Running.");
            if (Session.Pedometer.Id == 0)
            {
                TsslBattery.Text = @"--";
                TsslBattery.Image = null;
            }
            else
            {
                var data = new Exercise();
                if (XixSpe.GetExerciseB(Session.Pedometer.Handle, 0, data))
                {
                    Trace.WriteLine("         Pedometer Paint : Battery = {0:P2}.", data.Battery);
                    // Battery is a fraction; for example, 0.63 × 5 = 3.15 floors to 3, so 'A' + 3
                    // = 'D' selects "BatteryD".
                    int level = (int) Math.Floor((data.Battery*5));
                    // Min caps the index at 4, so a full reading of 1.0 (level 5) still selects
                    // "BatteryE".
                    int tag = 'A' + Math.Min(4, level);
                    string name = String.Format("Battery{0}", (char) tag);
                    // The text is also capped, so a reading above 1 shows "100%".
                    TsslBattery.Text = Math.Min(1d, data.Battery).ToString("P0");
                    // GetObject returns null for a missing resource name, which leaves the label
                    // with text only.
                    TsslBattery.Image = (Image) Resources.ResourceManager.GetObject(name);
                }
                else
                {
                    Trace.WriteLine("         Pedometer Paint : Status = Unsuccessful (192).");
                    TsslBattery.Text = @"--";
                    TsslBattery.Image = null;
                }
            }
            Trace.WriteLine("         Pedometer Paint : Status = Successful (0).");
        }

        /// <summary>
        /// Every reply to the page passes through here. The method traces the script name and each
        /// argument, then calls the page's global function of that name with the arguments. It must
        /// run on the UI thread, which is why the workers reach it through TryBeginInvoke or
        /// Invoke.
        /// </summary>
        private void OnPedometerInvoke(string script, params object[] args)
        {
            Trace.WriteLine("        Pedometer Invoke : Status = Running.");
            Trace.WriteLine("        Pedometer Invoke : Script = {0}.", script);
            for (int i = 0; i < args.Length; i++)
            {
                Trace.WriteLine("        Pedometer Invoke : Parameter[{0}] = {1}.", i, args[i]);
            }
            // The document is null before any page has loaded; the call is then skipped and traced
            // as (9).
            HtmlDocument document = BrswMain.Document;
            if (document == null)
            {
                Trace.WriteLine("        Pedometer Invoke : Status = Unuccessful (9).");
                return;
            }
            document.InvokeScript(script, args);
            Trace.WriteLine("        Pedometer Invoke : Status = Successful (0).");
        }

        /// <summary>
        /// A left click on the tray icon brings the window back; right clicks are left to the
        /// context menu.
        /// </summary>
        private void NtfyMain_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            // These steps are the reverse of OnSizeChanged's minimize handling; Activate then runs
            // OnActivated, which also forces the window to the foreground.
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Opens the help address through the shell.
        /// </summary>
        private void CtxmMain_Help_Click(object sender, EventArgs e)
        {
            Process.Start(HttpDomain.Help.ToString());
        }

        /// <summary>
        /// Application.Exit closes the form with a non-user close reason, so OnFormClosing does not
        /// turn it into a minimize and the process can end.
        /// </summary>
        private void CtxmMain_Exit_Click(object sender, EventArgs e)
        {
            Trace.WriteLine("        Application Exit : Status = Running.");
            Application.Exit();
            Trace.WriteLine("        Application Exit : Status = Successful (0).");
        }

        /// <summary>
        /// The designer container owns the tray icon and its context menu. Disposing it removes the
        /// icon from the notification area.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is created only in InitializeComponent, hence the null check.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed-size, non-maximizable window. A scriptless-chrome browser fills the
        /// client area, with a three-label status strip at the bottom: a stretching text label, the
        /// battery label and the version label. It also creates the visible tray icon, whose left
        /// click and Help/Exit menu are wired to the handlers above.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof (FrmMain));
            BrswMain = new WebBrowser();
            NtfyMain = new NotifyIcon(components);
            CtxmMain = new ContextMenuStrip(components);
            CtxmMain_Help = new ToolStripMenuItem();
            CtxmMain_Exit = new ToolStripMenuItem();
            statusStrip1 = new StatusStrip();
            toolStripStatusLabel1 = new ToolStripStatusLabel();
            TsslBattery = new ToolStripStatusLabel();
            TsslVersion = new ToolStripStatusLabel();
            CtxmMain.SuspendLayout();
            statusStrip1.SuspendLayout();
            SuspendLayout();
            BrswMain.Dock = DockStyle.Fill;
            BrswMain.IsWebBrowserContextMenuEnabled = false;
            BrswMain.Location = new Point(0, 0);
            BrswMain.MinimumSize = new Size(20, 20);
            BrswMain.Name = "BrswMain";
            BrswMain.ScrollBarsEnabled = false;
            BrswMain.Size = new Size(649, 481);
            BrswMain.TabIndex = 0;
            BrswMain.WebBrowserShortcutsEnabled = false;
            NtfyMain.ContextMenuStrip = CtxmMain;
            NtfyMain.Icon = ((Icon) (resources.GetObject("NtfyMain.Icon")));
            NtfyMain.Text = "健康管家";
            NtfyMain.Visible = true;
            NtfyMain.MouseClick += NtfyMain_MouseClick;
            CtxmMain.Items.AddRange(new ToolStripItem[]
                                        {
                                            CtxmMain_Help,
                                            CtxmMain_Exit
                                        });
            CtxmMain.Name = "contextMenuStrip";
            CtxmMain.Size = new Size(153, 70);
            CtxmMain_Help.MergeIndex = 1;
            CtxmMain_Help.Name = "CtxmMain_Help";
            CtxmMain_Help.Size = new Size(152, 22);
            CtxmMain_Help.Text = "帮助(&H)";
            CtxmMain_Help.Click += CtxmMain_Help_Click;
            CtxmMain_Exit.Name = "CtxmMain_Exit";
            CtxmMain_Exit.Size = new Size(152, 22);
            CtxmMain_Exit.Text = "退出(&X)";
            CtxmMain_Exit.Click += CtxmMain_Exit_Click;
            statusStrip1.AutoSize = false;
            statusStrip1.Items.AddRange(new ToolStripItem[]
                                            {
                                                toolStripStatusLabel1,
                                                TsslBattery,
                                                TsslVersion
                                            });
            statusStrip1.Location = new Point(0, 451);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(649, 30);
            statusStrip1.SizingGrip = false;
            statusStrip1.TabIndex = 1;
            statusStrip1.Text = "statusStrip1";
            toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            toolStripStatusLabel1.Size = new Size(553, 25);
            toolStripStatusLabel1.Spring = true;
            toolStripStatusLabel1.Text = "CopyRight © 2013 示例公司™ ( 微信客服: example-service )";
            toolStripStatusLabel1.TextAlign = ContentAlignment.MiddleLeft;
            TsslBattery.ImageScaling = ToolStripItemImageScaling.None;
            TsslBattery.Margin = new Padding(3, 3, 5, 2);
            TsslBattery.Name = "TsslBattery";
            TsslBattery.Size = new Size(18, 25);
            TsslBattery.Text = @"--";
            TsslBattery.TextImageRelation = TextImageRelation.TextBeforeImage;
            TsslVersion.Name = "TsslVersion";
            TsslVersion.Size = new Size(55, 25);
            TsslVersion.Text = @"v 1.0.0.0";
            AutoScaleMode = AutoScaleMode.None;
            AutoScroll = true;
            AutoSize = true;
            ClientSize = new Size(649, 481);
            Controls.Add(statusStrip1);
            Controls.Add(BrswMain);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = ((Icon) (resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            Name = "FrmMain";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "健康管家客户端";
            CtxmMain.ResumeLayout(false);
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
