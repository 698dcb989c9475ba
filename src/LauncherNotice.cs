/*
 * Reports a notice to the trace callback, then either appends it as one JSON line to
 * notices.ndjson under the profile root in QA runs, or shows a tray balloon. The balloon path
 * blocks for up to 20 seconds so that a click can start the executable with "--open licenses".
 * Errors are only traced.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Notification-area balloon; clicking it reopens the launcher on its licenses page.
// In QA runs the notice is only recorded to a file.
internal static class LauncherNotice {
  internal static void Show(LauncherEnvironment env, string kind, string title, string text, Action<string> trace) {
    trace("notice " + kind + " | " + title + " | " + text);
    if (env.Qa) {
      try {
        var t = new Dictionary<string,object>(); t["utc"] = DateTime.UtcNow.ToString("o"); t["kind"] = kind; t["title"] = title; t["text"] = text;
        Directory.CreateDirectory(env.ProfileRoot);
        // A BOM-free encoding plus the newline keeps each notice on its own parseable line.
        File.AppendAllText(Path.Combine(env.ProfileRoot, "notices.ndjson"), Js.Serializer.Serialize(t) + "\n", new UTF8Encoding(false));
      } catch (Exception e) { trace("notice record failed " + e.Message); }
      return;
    }
    try {
      using (var icon = new NotifyIcon()) {
        icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        icon.Text = "PELTAVAN";
        bool clicked = false;
        EventHandler onClick = delegate(object sender, EventArgs e) {
          // Both BalloonTipClicked and Click use this handler, so the flag keeps one click from
          // starting two processes.
          if (clicked) return; clicked = true;
          try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--open licenses") { UseShellExecute = false }); } catch (Exception) { }
        };
        icon.BalloonTipClicked += onClick; icon.Click += onClick;
        icon.Visible = true;
        icon.ShowBalloonTip(15000, title, text, ToolTipIcon.Warning);
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        // The call blocks the thread, so DoEvents must pump messages or the click events would
        // never be delivered.
        while (DateTime.UtcNow < deadline && !clicked) { Application.DoEvents(); Thread.Sleep(100); }
        icon.Visible = false;
      }
    } catch (Exception e) { trace("notice failed " + e.Message); }
  }
}
