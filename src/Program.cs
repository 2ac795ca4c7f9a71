/*
 * Runs a tray-resident push-to-talk helper: one background thread polls the state of a single
 * virtual key about every 16 ms, and another serves a local HTTP endpoint on port 38123 where
 * browser pages subscribe to a server-sent event stream. When the key's pressed state flips,
 * PollKeyLoop swaps the tray icon and calls BroadcastSse, which writes to every held-open /events
 * response. A /set_vkey request changes which key is polled and rebroadcasts the config. The key
 * fields are read and written from both the poll thread and request threads, while sseLock guards
 * just the subscriber list.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Net;

namespace DalriTia
{
    public class Program
    {
        private const string APP_VERSION = "1.5.1";

        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Changed at runtime only by a /set_vkey request carrying a positive code; currentKeyName
        /// travels alongside it in config events.
        /// </summary>
        private static int currentVKey = 0x56; // Default Trigger Key is 'V'
        private static string currentKeyName = "V";
        /// <summary>
        /// Last reading seen by PollKeyLoop; an event goes out only when a new reading differs, so
        /// holding the key yields one event rather than one per poll.
        /// </summary>
        private static bool isPressed = false;

        private static HttpListener httpListener;
        /// <summary>
        /// Open /events responses kept after their first write; BroadcastSse drops any whose write
        /// fails.
        /// </summary>
        private static readonly List<HttpListenerResponse> sseSubscribers = new List<HttpListenerResponse>();
        private static readonly object sseLock = new object();
        /// <summary>
        /// Read from the AllowedOrigins app setting; a missing setting yields an empty array, so
        /// then only requests without an Origin header pass the check in ProcessHttpRequest.
        /// </summary>
        private static readonly string[] allowedOrigins = (ConfigurationManager.AppSettings["AllowedOrigins"] ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        private static NotifyIcon trayIcon;
        private static Icon iconGold;
        private static Icon iconGreen;

        private static Mutex mutex = null;

        [STAThread]
        public static void Main()
        {
            bool createdNew;
            // The mutex is created already owned, so a second launch sees createdNew false, shows
            // a notice and returns before any tray icon or listener exists.
            mutex = new Mutex(true, "JalroVo_PTT_Companion_SingleInstance_Mutex_2026", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("โปรแกรม JalroVo PTT Companion กำลังทำงานอยู่ที่มุมขวาล่างแล้วครับ!", "JalroVo Companion", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return; // Exit immediately!
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Initialize custom dynamic icons (Gold for idle, Emerald Green for active)
            try
            {
                // If drawing throws, both states share the stock application icon, so the tray
                // still appears but no longer shows key state.
                iconGold = CreateDynamicIcon(Color.FromArgb(217, 119, 6), Color.FromArgb(245, 158, 11), "B");
                iconGreen = CreateDynamicIcon(Color.FromArgb(5, 150, 105), Color.FromArgb(16, 185, 129), "V");
            }
            catch
            {
                iconGold = SystemIcons.Application;
                iconGreen = SystemIcons.Application;
            }

            // Build Right-Click Context Menu
            ContextMenu trayMenu = new ContextMenu();
            MenuItem titleItem = new MenuItem("🦖 JalroVo PTT Companion (v" + APP_VERSION + ")");
            titleItem.Enabled = false;
            trayMenu.MenuItems.Add(titleItem);
            trayMenu.MenuItems.Add("-");
            MenuItem statusItem = new MenuItem("สถานะ: พร้อมใช้งาน (Active)");
            statusItem.Enabled = false;
            trayMenu.MenuItems.Add(statusItem);
            trayMenu.MenuItems.Add("-");
            // Shutdown order: hide the tray icon so it does not linger, stop the listener so the
            // blocking GetContext in StartHttpServer throws and its loop ends, release the mutex
            // (this handler runs on the thread that created it) so a new instance can start, then
            // end the message loop.
            trayMenu.MenuItems.Add("ปิดโปรแกรม (Exit)", (s, e) =>
            {
                try
                {
                    if (trayIcon != null) trayIcon.Visible = false;
                }
                catch { }

                try
                {
                    if (httpListener != null && httpListener.IsListening)
                    {
                        httpListener.Stop();
                    }
                }
                catch { }

                try
                {
                    if (mutex != null) mutex.ReleaseMutex();
                }
                catch { }

                Application.Exit();
            });

            // Create Tray Icon
            trayIcon = new NotifyIcon();
            trayIcon.Text = "JalroVo PTT Companion (Active)";
            trayIcon.Icon = iconGold != null ? iconGold : SystemIcons.Application;
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;
            trayIcon.ShowBalloonTip(2500, "JalroVo PTT Companion", "โปรแกรมพร้อมใช้งานแล้ว! กดปุ่มในเกมเพื่อพูดได้ทันที", ToolTipIcon.Info);

            // Start Background Threads
            Thread httpThread = new Thread(StartHttpServer);
            // Both workers are background threads, so ending the message loop lets the process
            // exit without joining them.
            httpThread.IsBackground = true;
            httpThread.Start();

            Thread pollThread = new Thread(PollKeyLoop);
            pollThread.IsBackground = true;
            pollThread.Start();

            // Runs a message loop with no form; it returns only after Application.Exit from the
            // Exit menu item.
            Application.Run();
        }

        /// <summary>
        /// Draws a 32x32 badge: an outer disc from 2 to 30 px and an inner disc from 5 to 27 px,
        /// leaving a 3 px ring of primaryColor, with the symbol centered in white.
        /// </summary>
        private static Icon CreateDynamicIcon(Color primaryColor, Color innerColor, string symbol)
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);

                    using (Brush borderBrush = new SolidBrush(primaryColor))
                    {
                        g.FillEllipse(borderBrush, 2, 2, 28, 28);
                    }

                    using (Brush innerBrush = new SolidBrush(innerColor))
                    {
                        g.FillEllipse(innerBrush, 5, 5, 22, 22);
                    }

                    using (Font font = new Font("Arial", 11, FontStyle.Bold))
                    {
                        using (Brush textBrush = new SolidBrush(Color.White))
                        {
                            StringFormat format = new StringFormat();
                            format.Alignment = StringAlignment.Center;
                            format.LineAlignment = StringAlignment.Center;
                            g.DrawString(symbol, font, textBrush, new RectangleF(0, 0, 32, 32), format);
                        }
                    }

                    // GetHicon makes a separate icon handle, so the returned Icon stays usable
                    // after the using block disposes the bitmap.
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
        }

        private static void StartHttpServer()
        {
            try
            {
                httpListener = new HttpListener();
                // Both host names are registered so requests addressed to either one match a
                // prefix.
                httpListener.Prefixes.Add("http://127.0.0.1:38123/");
                httpListener.Prefixes.Add("http://localhost:38123/");
                httpListener.Start();

                // Each request goes to the thread pool so a long-lived /events response does not
                // block further accepts; once the listener stops, GetContext throws and the outer
                // catch ends the thread.
                while (httpListener.IsListening)
                {
                    HttpListenerContext context = httpListener.GetContext();
                    ThreadPool.QueueUserWorkItem(ProcessHttpRequest, context);
                }
            }
            catch { }
        }

        private static void ProcessHttpRequest(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            HttpListenerRequest req = context.Request;
            HttpListenerResponse res = context.Response;

            try
            {
                // A missing Origin header becomes "*" and skips the allow-list; any other origin
                // must equal an entry exactly (case-sensitive) or gets 403.
                string origin = req.Headers["Origin"] ?? "*";
                if (origin != "*" && Array.IndexOf(allowedOrigins, origin) < 0)
                {
                    res.StatusCode = 403;
                    res.Close();
                    return;
                }
                // The request's own origin is echoed back; the Private-Network header answers
                // browser preflights from pages reaching a loopback address.
                res.Headers.Add("Access-Control-Allow-Origin", origin);
                res.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                res.Headers.Add("Access-Control-Allow-Headers", "*");
                res.Headers.Add("Access-Control-Allow-Private-Network", "true");
                res.Headers.Add("Access-Control-Allow-Credentials", "true");

                // Preflight requests end here with 204, after the CORS headers have been set.
                if (req.HttpMethod == "OPTIONS")
                {
                    res.StatusCode = 204;
                    res.Close();
                    return;
                }

                // Routing uses prefix matches on the raw URL including its query, so /events?x=1
                // still reaches the stream branch.
                string path = req.RawUrl ?? "/";

                if (path.StartsWith("/events", StringComparison.OrdinalIgnoreCase))
                {
                    res.StatusCode = 200;
                    res.ContentType = "text/event-stream";
                    res.Headers.Add("Cache-Control", "no-cache");
                    res.Headers.Add("Connection", "keep-alive");

                    // The stream opens with the current config so a new subscriber learns the key
                    // without waiting for a change. The response is not closed, and it joins the
                    // list only after this write succeeds.
                    string configPayload = "data: {\"event\":\"config\",\"version\":\"" + APP_VERSION + "\",\"key\":\"" + currentKeyName + "\",\"vKey\":" + currentVKey + "}\n\n";
                    byte[] configBuffer = Encoding.UTF8.GetBytes(configPayload);
                    res.OutputStream.Write(configBuffer, 0, configBuffer.Length);
                    res.OutputStream.Flush();

                    lock (sseLock)
                    {
                        sseSubscribers.Add(res);
                    }
                }
                else if (path.StartsWith("/set_vkey", StringComparison.OrdinalIgnoreCase))
                {
                    string keyName = req.QueryString["key"];
                    string vKeyStr = req.QueryString["vKey"];

                    if (!string.IsNullOrEmpty(keyName) && !string.IsNullOrEmpty(vKeyStr))
                    {
                        int parsedKey = 0;
                        // Example: vKey=0x56 parses the digits "56" as hex to 86, and vKey=86 also
                        // gives 86. A non-numeric decimal leaves parsedKey at 0 and the change is
                        // skipped, while bad hex after 0x throws into the outer catch, which
                        // closes the response.
                        if (vKeyStr.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        {
                            parsedKey = Convert.ToInt32(vKeyStr.Substring(2), 16);
                        }
                        else
                        {
                            int.TryParse(vKeyStr, out parsedKey);
                        }

                        if (parsedKey > 0)
                        {
                            // PollKeyLoop picks up the new code on its next pass; the upper-cased
                            // name is only reported in events.
                            currentKeyName = keyName.ToUpper();
                            currentVKey = parsedKey;

                            string configPayload = "{\"event\":\"config\",\"version\":\"" + APP_VERSION + "\",\"key\":\"" + currentKeyName + "\",\"vKey\":" + currentVKey + "}";
                            BroadcastSse(configPayload);
                        }
                    }

                    // The reply is the same whether or not the key was changed.
                    byte[] jsonBytes = Encoding.UTF8.GetBytes("{\"ok\":true}");
                    res.ContentType = "application/json";
                    res.StatusCode = 200;
                    res.OutputStream.Write(jsonBytes, 0, jsonBytes.Length);
                    res.Close();
                }
                else
                {
                    // Any other path returns a status object a page can use to detect that the
                    // companion is running.
                    byte[] jsonBytes = Encoding.UTF8.GetBytes("{\"status\":\"active\",\"app\":\"JalroVo PTT Companion\",\"version\":\"" + APP_VERSION + "\"}");
                    res.ContentType = "application/json";
                    res.StatusCode = 200;
                    res.OutputStream.Write(jsonBytes, 0, jsonBytes.Length);
                    res.Close();
                }
            }
            catch
            {
                try { res.Close(); } catch { }
            }
        }

        private static void BroadcastSse(string jsonPayload)
        {
            // The blank line after the data field ends one SSE event.
            string sseString = "data: " + jsonPayload + "\n\n";
            byte[] buffer = Encoding.UTF8.GetBytes(sseString);

            lock (sseLock)
            {
                // Walks backwards so RemoveAt on a failed subscriber does not shift entries still
                // to be visited. Writes happen inside the lock, so a new subscriber cannot be
                // added mid-broadcast.
                for (int i = sseSubscribers.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        sseSubscribers[i].OutputStream.Write(buffer, 0, buffer.Length);
                        sseSubscribers[i].OutputStream.Flush();
                    }
                    catch
                    {
                        try { sseSubscribers[i].Close(); } catch { }
                        sseSubscribers.RemoveAt(i);
                    }
                }
            }
        }

        private static void PollKeyLoop()
        {
            while (true)
            {
                try
                {
                    // The high bit 0x8000 is set while the key is down; as a short this makes the
                    // value negative, and the mask still catches it after promotion to int.
                    short state = GetAsyncKeyState(currentVKey);
                    bool active = ((state & 0x8000) != 0);

                    if (active != isPressed)
                    {
                        isPressed = active;

                        if (trayIcon != null)
                        {
                            try
                            {
                                // Failures here are ignored so a tray error never stops key
                                // polling or the broadcast below.
                                trayIcon.Icon = isPressed ? iconGreen : iconGold;
                            }
                            catch { }
                        }

                        string jsonPayload = "{\"event\":\"ptt_state\",\"isPressed\":" + (isPressed ? "true" : "false") + "}";
                        BroadcastSse(jsonPayload);
                    }
                }
                catch { }

                // Sleeping 16 ms gives about 60 readings per second, bounding press latency while
                // keeping the loop light.
                Thread.Sleep(16);
            }
        }
    }
}
