/*
 * A fixed-size Windows Forms launcher that checks the game client's files against a patch
 * manifest, downloads and repairs the files that differ, and starts the game once nothing is
 * pending. Every button action and the first check on showing go through Run, which lets one
 * action at a time run, turns failures into status text and re-enables the buttons afterwards.
 * Check loads the remote manifest, falls back to the local one when the server fails, and fills
 * the pending list. Repair runs Check again and then passes that same list and manifest to the
 * engine. The busy, online, ready and pending fields carry the results between the actions, and
 * the closing token lets closing the form cancel engine work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorsaDex.RanLauncher
{
    public sealed class LauncherForm : Form
    {
        /// <summary>
        /// Owns the engine and disposes it in Dispose.
        /// </summary>
        readonly PatchEngine engine;
        PatchManifest manifest;
        /// <summary>
        /// busy is true while Run has an action in progress, online is true only when the last
        /// Check loaded the remote manifest, and ready is true only when the last check or repair
        /// left nothing pending.
        /// </summary>
        bool busy, online, ready;
        /// <summary>
        /// The files the last Check found missing or different; Repair hands this exact list to the
        /// download step.
        /// </summary>
        List<PatchFile> pending = new();
        /// <summary>
        /// Cancelled when the form closes, so every engine call given its token can stop early.
        /// </summary>
        readonly CancellationTokenSource closing = new();
        readonly Label state = new(), current = new(), detail = new(), version = new(), connection = new();
        readonly AccentProgress progress = new();
        readonly ThemeButton check = new(), update = new(), repair = new(), retry = new(), play = new();
        readonly LauncherSurface surface = new();
        public LauncherForm(string root)
        {
            engine = new PatchEngine(root);
            Text = "DorsaDex RAN Launcher • 1.0.2";
            // Scaling is off because every control below is placed at fixed pixel positions that
            // match the card painted by LauncherSurface.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1040, 660);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(242, 246, 251);
            ForeColor = LauncherPalette.Ink;
            Font = new Font("Leelawadee UI", 11f);
            // A missing or unreadable icon file is ignored and the window keeps the default icon.
            try { Icon = new Icon(Path.Combine(root, "RAN.ico")); } catch { }
            surface.Dock = DockStyle.Fill;
            Controls.Add(surface);
            AddLabel(surface, "LAUNCHER  1.0.2", 159, 26, 240, 24, 10.0f, Color.FromArgb(172, 192, 206), true);
            var website = MakeButton("เว็บไซต์  ↗", new Rectangle(707, 19, 124, 36), false);
            website.BackColor = LauncherPalette.Navy;
            website.ForeColor = Color.White;
            website.Font = new Font(Font.FontFamily, 10f, FontStyle.Bold);
            website.Click += (_, __) => OpenUrl("https://game-portal.example");
            var register = MakeButton("สมัครสมาชิก  ↗", new Rectangle(846, 17, 170, 40), true);
            register.Font = new Font(Font.FontFamily, 11f, FontStyle.Bold);
            register.Click += (_, __) => OpenUrl("https://game-portal.example/Register");
            AddLabel(surface, "เตรียมพร้อมเข้าเกม", 64, 405, 470, 41, 21.0f, LauncherPalette.Ink, true);
            connection.SetBounds(543, 415, 143, 24);
            connection.Font = new Font(Font.FontFamily, 9f);
            connection.TextAlign = ContentAlignment.MiddleCenter;
            connection.BackColor = Color.White;
            surface.Controls.Add(connection);
            state.SetBounds(48, 456, 638, 29);
            state.Font = new Font(Font.FontFamily, 14.0f, FontStyle.Bold);
            state.Text = "กำลังอ่านข้อมูล Client...";
            state.BackColor = Color.White;
            surface.Controls.Add(state);
            current.SetBounds(48, 491, 638, 25);
            current.Font = new Font(Font.FontFamily, 10.0f);
            current.AutoEllipsis = true;
            current.ForeColor = LauncherPalette.Muted;
            current.BackColor = Color.White;
            surface.Controls.Add(current);
            progress.SetBounds(48, 526, 638, 9);
            surface.Controls.Add(progress);
            detail.SetBounds(48, 545, 638, 23);
            detail.Font = new Font(Font.FontFamily, 9f);
            detail.ForeColor = LauncherPalette.Muted;
            detail.BackColor = Color.White;
            surface.Controls.Add(detail);
            SetupButton(check, "ตรวจอัปเดต", new Rectangle(48, 582, 178, 33), false);
            // A quick check that compares files without the full hash pass.
            check.Click += async (_, __) => await Run(() => Check(true));
            SetupButton(repair, "ซ่อมไฟล์", new Rectangle(241, 582, 178, 33), false);
            // Repair and Retry run the same full-hash repair.
            repair.Click += async (_, __) => await Run(() => Repair());
            SetupButton(retry, "ลองใหม่", new Rectangle(434, 582, 178, 33), false);
            retry.Click += async (_, __) => await Run(() => Repair());
            retry.Visible = false;
            SetupButton(update, "ดาวน์โหลดอัปเดต  ↓", new Rectangle(735, 427, 259, 44), false);
            update.ForeColor = LauncherPalette.PinkDark;
            // Download compares without the full hash and then downloads whatever is pending.
            update.Click += async (_, __) => await Run(() => Repair(false));
            SetupButton(play, "เริ่มเล่นเลย  ›", new Rectangle(735, 489, 259, 76), true);
            play.Font = new Font(Font.FontFamily, 20f, FontStyle.Bold);
            // Starting the game goes through Run so that the not-ready error appears in the status
            // labels rather than as an unhandled exception.
            play.Click += async (_, __) => await Run(() => { PlayReady(); return Task.CompletedTask; });
            AddLabel(surface, "ตรวจไฟล์ครบก่อนเริ่มเกม", 735, 581, 259, 27, 10.0f, LauncherPalette.Muted, false);
            version.SetBounds(28, 636, 984, 19);
            version.ForeColor = LauncherPalette.Muted;
            version.Font = new Font(Font.FontFamily, 9.0f);
            version.BackColor = surface.BackColor;
            surface.Controls.Add(version);
            FormClosing += (_, __) => closing.Cancel();
            // The first check starts once the window is visible, so the user sees its progress.
            Shown += async (_, __) => await Run(() => Check(true));
            // Before the first check busy, online and ready are all false and pending is empty, so
            // Download and Play start disabled.
            RefreshButtons();
        }
        void SetupButton(ThemeButton b, string text, Rectangle rect, bool primary)
        {
            b.Text = text;
            b.Bounds = rect;
            b.Font = new Font(Font.FontFamily, 10f, FontStyle.Bold);
            // ForeColor is set before Primary because the Primary setter only overrides it to
            // white and never restores it.
            b.ForeColor = LauncherPalette.Ink;
            b.Primary = primary;
            surface.Controls.Add(b);
        }
        Button MakeButton(string text, Rectangle rect, bool primary)
        {
            var b = new ThemeButton();
            SetupButton(b, text, rect, primary);
            return b;
        }
        static void AddLabel(Control parent, string text, int x, int y, int w, int h, float size, Color color, bool bold)
        {
            parent.Controls.Add(new Label { Text = text, Bounds = new Rectangle(x, y, w, h), ForeColor = color, BackColor = Color.Transparent, Font = new Font("Leelawadee UI", size, bold ? FontStyle.Bold : FontStyle.Regular) });
        }
        static void OpenUrl(string address)
        {
            try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
            catch { MessageBox.Show("เปิด Browser ไม่สำเร็จ", "RAN DorsaDex"); }
        }
        /// <summary>
        /// Each call makes a new Progress that posts back to the UI thread it was created on, so
        /// label updates are safe from engine threads.
        /// </summary>
        IProgress<PatchProgress> Reporter() => new Progress<PatchProgress>(p =>
        {
            // Progress callbacks are posted to the UI thread and can arrive after the form is
            // gone, or after the work ended and its result is shown.
            if (IsDisposed || !busy) return;
            state.Text = p.Message;
            current.Text = p.File;
            // Current and Total give a percentage, for example 5,242,880 of 20,971,520 gives 25,
            // and a zero Total gives 0 instead of dividing by zero.
            progress.Value = p.Total > 0 ? (int)Math.Clamp(p.Current * 100.0 / p.Total, 0, 100) : 0;
            // The check phase is recognised by its exact message text and shows file counts; any
            // other phase shows megabytes, for example 5,242,880 bytes shows as 5.0.
            detail.Text = p.Message == "กำลังตรวจไฟล์" ? $"{p.Done:N0} / {p.Count:N0} ไฟล์" : $"{p.Current / 1024.0 / 1024.0:N1} / {p.Total / 1024.0 / 1024.0:N1} MB  •  {p.Done:N0}/{p.Count:N0} ไฟล์";
        });
        void PlayReady()
        {
            // InvalidDataException makes Run show this text as it stands.
            if (!ready) throw new InvalidDataException("กรุณาตรวจหรือซ่อมไฟล์ให้ครบก่อนเข้าเกม");
            engine.Play();
            // Closing after launch also cancels the closing token.
            Close();
        }
        async Task Check(bool remote, bool fullHash = false)
        {
            // Both flags are cleared first, so a check that throws leaves the form not ready and
            // offline.
            ready = false;
            online = false;
            if (remote)
            {
                // Only HttpRequestException and a timeout-style cancellation that is not caused by
                // closing fall back to the local manifest; cancellation from closing and any other
                // error go up to Run.
                try { manifest = await engine.LoadRemoteAsync(closing.Token); online = true; }
                catch (HttpRequestException) { manifest = engine.LoadLocal(); state.Text = "Patch Server ยังติดต่อไม่ได้"; current.Text = "ตรวจด้วย Manifest ในชุด Client นี้"; }
                catch (TaskCanceledException) when (!closing.IsCancellationRequested) { manifest = engine.LoadLocal(); state.Text = "Patch Server ตอบช้า"; }
            }
            // Loads the local manifest only when no manifest is held yet.
            manifest ??= engine.LoadLocal();
            pending = await engine.CheckAsync(manifest, Reporter(), closing.Token, fullHash);
            ready = pending.Count == 0;
            state.Text = ready ? "READY • ไฟล์เกมพร้อมเล่น" : $"มี {pending.Count:N0} ไฟล์ที่ต้องอัปเดตหรือซ่อม";
            current.Text = online ? "ตรวจจาก HTTPS Patch Server แล้ว" : "โหมดออฟไลน์ — ยังไม่ได้ตรวจเวอร์ชันล่าสุด";
            // Adds the sizes of all pending files and shows them in megabytes.
            detail.Text = ready ? "ไฟล์หลักครบและผลตรวจ SHA256 ใช้ได้" : $"ดาวน์โหลดประมาณ {pending.Sum(f => f.Size) / 1024.0 / 1024.0:N1} MB";
            version.Text = "CLIENT " + manifest.Version + "  •  " + (online ? "ONLINE" : "OFFLINE");
            progress.Value = 100;
            // Offline results offer Retry, which runs a full repair against the server.
            retry.Visible = !online;
        }
        /// <summary>
        /// Defaults to a full hash check; the Download button passes false.
        /// </summary>
        async Task Repair(bool fullHash = true)
        {
            ready = false;
            // Refuses to touch files while the game process is running.
            if (PatchEngine.GameRunning()) throw new IOException("กรุณาปิดเกมก่อนอัปเดตหรือซ่อมไฟล์");
            await Check(true, fullHash);
            // Check may have set ready when nothing is pending, but readiness waits until the
            // update step below has finished.
            ready = false;
            // Downloading needs the remote manifest, so a local fallback stops the repair here.
            if (!online) throw new HttpRequestException("Patch Server ยังไม่พร้อม");
            await engine.UpdateAsync(pending, Reporter(), closing.Token);
            // The manifest is saved only after every pending file was updated; if UpdateAsync
            // throws, it is not saved and ready stays false.
            engine.SaveManifest(manifest);
            pending.Clear();
            ready = true;
            state.Text = "READY • อัปเดตครบ พร้อมเล่น";
            current.Text = "ไฟล์ที่ดาวน์โหลดผ่านการตรวจขนาดและ SHA256";
            progress.Value = 100;
            retry.Visible = false;
        }
        async Task Run(Func<Task> action)
        {
            // A second click while an action runs is ignored instead of queued.
            if (busy) return;
            busy = true;
            RefreshButtons();
            try { await action(); }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { ready = false; }
            catch (Exception e)
            {
                ready = false;
                // The form may have been closed while the action awaited, so its controls are left
                // alone.
                if (IsDisposed) return;
                state.Text = "ทำรายการยังไม่สำเร็จ";
                // Each exception type maps to its own message, tested in this order; an
                // IOException such as the game-running error shows its own text.
                current.Text = e is HttpRequestException ? "ติดต่อ HTTPS Patch Server ไม่ได้ กรุณาลองใหม่" : e is UnauthorizedAccessException ? "เขียนไฟล์ไม่ได้ กรุณาแตก Client ในโฟลเดอร์ที่คุณมีสิทธิ์ใช้งาน" : e is IOException || e is InvalidDataException ? e.Message : e is System.ComponentModel.Win32Exception ? "เปิดเกมไม่สำเร็จ: " + e.Message : "อ่านข้อมูลไม่สำเร็จ กรุณาลองใหม่";
                retry.Visible = true;
            }
            finally
            {
                busy = false;
                // Buttons reflect busy, online, ready and pending as they stand at this point;
                // they are refreshed only at the start and end of Run.
                if (!IsDisposed) RefreshButtons();
            }
        }
        void RefreshButtons()
        {
            check.Enabled = !busy;
            repair.Enabled = !busy;
            retry.Enabled = !busy;
            update.Enabled = !busy && online && pending.Count > 0;
            // Whether the game is running is read only on each refresh, not watched in between.
            play.Enabled = !busy && ready && !PatchEngine.GameRunning();
            connection.Text = busy ? "กำลังตรวจไฟล์" : online ? "PATCH เชื่อมต่อแล้ว" : "PATCH ออฟไลน์";
            connection.ForeColor = online ? Color.FromArgb(11, 135, 93) : LauncherPalette.Muted;
            state.ForeColor = ready ? Color.FromArgb(11, 135, 93) : LauncherPalette.Ink;
        }
        protected override void Dispose(bool disposing)
        {
            // The IsDisposed guard keeps a repeated Dispose from cancelling and disposing the
            // token source and the engine twice.
            if (disposing && !IsDisposed) { closing.Cancel(); closing.Dispose(); engine.Dispose(); }
            base.Dispose(disposing);
        }
    }
    static class LauncherPalette
    {
        public static readonly Color Ink = Color.FromArgb(21, 30, 48);
        public static readonly Color Muted = Color.FromArgb(100, 114, 134);
        public static readonly Color Navy = Color.FromArgb(32, 62, 112);
        public static readonly Color PinkDark = Color.FromArgb(200, 38, 110);
    }
    public sealed class ThemeButton : Button
    {
        public ThemeButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = Color.FromArgb(214, 223, 234);
            BackColor = Color.White;
        }
        // A primary button is filled with the accent colour and has white text.
        public bool Primary
        {
            get;
            set
            {
                field = value;
                // Setting false restores the white background but leaves ForeColor as it was.
                BackColor = value ? LauncherPalette.PinkDark : Color.White;
                if (value) ForeColor = Color.White;
            }
        }
    }
    public sealed class AccentProgress : Control
    {
        public AccentProgress()
        {
            DoubleBuffered = true;
        }
        // Percent filled, 0 to 100.
        public int Value
        {
            get;
            // Each set repaints the bar.
            set { field = value; Invalidate(); }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(226, 232, 240));
            using var fill = new SolidBrush(LauncherPalette.PinkDark);
            // Integer arithmetic: a 638-pixel bar at 25 fills 159 pixels. The value is used as
            // given, and the form's reporter clamps it to 0–100.
            e.Graphics.FillRectangle(fill, 0, 0, Width * Value / 100, Height);
        }
    }
    public sealed class LauncherSurface : Panel
    {
        public LauncherSurface()
        {
            DoubleBuffered = true;
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The header band behind the launcher label and the portal buttons. The logo and the
            // banner below the header have no art, so they stay blank.
            using (var header = new SolidBrush(LauncherPalette.Ink)) g.FillRectangle(header, 0, 0, Width, 76);
            // The white card behind the status labels, the progress bar and the action buttons.
            using var card = new GraphicsPath();
            // The card spans x 32 to 1008 and y 390 to 626, enclosing the status labels and
            // buttons placed by the form.
            var r = new Rectangle(32, 390, 976, 236);
            // Four 90-degree arcs of 24-pixel diameter, drawn clockwise from the top-left, round
            // the corners; CloseFigure joins them with straight edges.
            card.AddArc(r.Left, r.Top, 24, 24, 180, 90);
            card.AddArc(r.Right - 24, r.Top, 24, 24, 270, 90);
            card.AddArc(r.Right - 24, r.Bottom - 24, 24, 24, 0, 90);
            card.AddArc(r.Left, r.Bottom - 24, 24, 24, 90, 90);
            card.CloseFigure();
            g.FillPath(Brushes.White, card);
        }
    }
}
