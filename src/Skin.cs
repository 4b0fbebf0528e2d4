/*
 * NewsText shows multi-line text that scrolls with the wheel and keys; blank lines add a small
 * gap, lines starting "◆ " are drawn bold in gold with a diamond, and lines starting "• " get a
 * round dot. LayoutText serves two passes: a measuring pass that returns the content height, used
 * to clamp the scroll offset, and a painting pass that draws each wrapped line shifted up by that
 * offset. SkinProgress paints a rounded track and a fill in proportion to a 0–100 value, choosing
 * its colours from the parent's brightness. BoostSprite decodes base64 images into frames, cycles
 * them on a timer and draws them centred with crisp nearest-neighbour scaling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Brarero
{
public class NewsText : Control
{
    /// <summary>
    /// Pixels scrolled down, kept between 0 and the content height minus the control height.
    /// </summary>
    float offset;
    public NewsText() { SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.ResizeRedraw|
                                 ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); BackColor = Skin.Panel; TabStop = true; }
    public void ResetScroll() { offset = 0; Invalidate(); }
    /// <summary>
    /// Lines are stacked from the top, each at result - offset; when paint is false nothing is
    /// drawn and only the total height is found.
    /// </summary>
    float LayoutText(Graphics g, bool paint)
    {
        float result = 0;
        // With Font.Height 16, gap = max(3, 4.48) = 4.48 and itemGap = 14.4.
        float gap = Math.Max(3f, Font.Height * 0.28f);
        float itemGap = Font.Height * 0.9f;
        using (Font bulletFont = new Font(Font, FontStyle.Bold))
        using (SolidBrush brush = new SolidBrush(ForeColor))
        using (SolidBrush accent = new SolidBrush(Skin.Gold))
        using (StringFormat format = new StringFormat { FormatFlags = StringFormatFlags.LineLimit })
        {
            // Carriage returns are removed so CRLF text splits into the same lines as LF text.
            foreach (string raw in Text.Replace("\r", "").Split('\n')) {
                if (raw.Length == 0) { result += gap; continue; }
                bool bulleted = raw.StartsWith("◆ "), bullet = raw.StartsWith("• ");
                Font textFont = bulleted ? bulletFont : Font;
                // Both markers are two characters, symbol and space, and are cut from the drawn
                // text.
                string line = bulleted || bullet ? raw.Substring(2) : raw;
                float indent = bulleted || bullet ? itemGap : 0;
                // Leaves a 14-pixel right margin, clear of the scroll thumb, with a floor of 20
                // pixels on very narrow controls.
                float width = Math.Max(20, Width - 14 - indent);
                // The huge height lets MeasureString wrap to the full height of the line.
                float height = g.MeasureString(line, textFont, new SizeF(width, 100000), format).Height;
                if (paint) {
                    if (bulleted) Skin.Diamond(g, itemGap * 0.35f, result - offset + textFont.Height*0.5f, Math.Max(2f, Font.Height * 0.16f), Skin.Gold);
                    else if (bullet) g.FillEllipse(accent, itemGap * 0.28f, result - offset + textFont.Height * 0.45f,
                        Math.Max(2f, Font.Height * 0.16f), Math.Max(2f, Font.Height * 0.16f));
                    g.DrawString(line, textFont, bulleted ? accent : brush,
                                 new RectangleF(indent, result - offset, width, height + 1), format);
                }
                result += height + gap;
            }
        }
        return result;
    }
    /// <summary>
    /// Scroll runs outside painting, so it measures with a temporary Graphics.
    /// </summary>
    float ContentHeight() { using (Graphics g = CreateGraphics()) return LayoutText(g, false); }
    void Scroll(float delta)
    {
        // With content 500, Height 200 and offset 250 scrolled by 100, offset = min(300, 350) =
        // 300.
        offset = Math.Max(0, Math.Min(Math.Max(0, ContentHeight() - Height), offset + delta));
        Invalidate();
    }
    /// <summary>
    /// One wheel notch (Delta 120) moves three lines; a negative Delta scrolls down.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { Scroll(-e.Delta / 120f * Font.Height * 3); base.OnMouseWheel(e); }
    /// <summary>
    /// Taking focus on hover lets the wheel and keys reach this control without a click.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { Focus(); base.OnMouseEnter(e); }
    /// <summary>
    /// Returning true for arrows and Page Down/Up (Next/Prior) sends them to OnKeyDown instead of
    /// focus navigation.
    /// </summary>
    protected override bool IsInputKey(Keys k) { return k == Keys.Down || k == Keys.Up || k == Keys.Next || k == Keys.Prior || base.IsInputKey(k); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Next) Scroll(e.KeyCode == Keys.Down ? Font.Height : Height);
        if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Prior) Scroll(e.KeyCode == Keys.Up ? -Font.Height : -Height);
        base.OnKeyDown(e);
    }
    protected override void OnTextChanged(EventArgs e) { offset = 0; Invalidate(); base.OnTextChanged(e); }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        float full = LayoutText(e.Graphics, false);
        // Clamp again here because text or size may have changed since the last scroll.
        offset = Math.Max(0, Math.Min(offset, Math.Max(0, full - Height)));
        LayoutText(e.Graphics, true);
        if (full > Height) {
            // With Height 200 and full 800, the thumb is 50 tall and moves over the remaining 150
            // pixels as offset goes from 0 to 600.
            float thumb = Math.Max(12, Height * Height / full);
            using (SolidBrush brush = new SolidBrush(Skin.Border))
                e.Graphics.FillRectangle(brush, Width - 4, offset / (full - Height) * (Height - thumb), 3, thumb);
        }
    }
}

public class SkinProgress : Control
{
    /// <summary>
    /// Percent, clamped to 0–100 only when painting; a plain field, so setting it does not repaint.
    /// </summary>
    public int Value;
    public SkinProgress() { SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.ResizeRedraw|
                                    ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); BackColor = Skin.Background; }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Color backgroundColor = Parent == null ? BackColor : Parent.BackColor;
        g.Clear(backgroundColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Width < 2 || Height < 2)
            return;
        // Below this brightness the track and fill switch to colours meant for a dark parent.
        bool dark = backgroundColor.GetBrightness() < 0.45F;
        Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using (GraphicsPath frame = Skin.Frame(bounds, Height / 2.0F))
        using (SolidBrush track = new SolidBrush(dark ? Skin.AccentHover : Skin.PaperDim))
            g.FillPath(track, frame);
        // With Width 200 (bounds width 199) and Value 40, fillWidth = 79.6.
        float fillWidth = bounds.Width * Math.Max(0, Math.Min(100, Value)) / 100F;
        if (fillWidth > 0) {
            using (GraphicsPath fill = Skin.Frame(new RectangleF(0F, 0F, fillWidth, bounds.Height), Height / 2.0F))
            using (SolidBrush indicator = new SolidBrush(dark ? Skin.Parchment : Skin.Accent))
                g.FillPath(indicator, fill);
        }
    }
}
public sealed class BoostSprite : PictureBox
{
    /// <summary>
    /// WinForms timer, so Tick and the frame change run on the UI thread.
    /// </summary>
    readonly Timer animation = new Timer { Interval = 120 };
    readonly List<Image> frames = new List<Image>();
    int frame;

    public BoostSprite()
    {
        animation.Tick += delegate {
            // With one frame or none there is nothing to cycle.
            if (frames.Count > 1) {
                frame = (frame + 1) % frames.Count;
                Image = frames[frame];
                Invalidate();
            }
        };
    }
    public void SetFrames(string[] encoded)
    {
        // Stop the timer and clear Image before disposing the old frames, so nothing paints or
        // advances onto a disposed image.
        animation.Stop(); Image = null;
        foreach (Image image in frames) image.Dispose();
        frames.Clear(); frame = 0;
        if (encoded != null) {
            foreach (string value in encoded) {
                try {
                    // Image.FromStream needs its stream kept open, so each frame is copied into a
                    // standalone Bitmap and both are released.
                    using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(value)))
                    using (Image image = Image.FromStream(stream))
                        frames.Add(new Bitmap(image));
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
                catch (ExternalException) { }
            }
        }
        if (frames.Count > 0) Image = frames[0];
        if (frames.Count > 1) animation.Start();
        Invalidate();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) {
            animation.Dispose(); Image = null;
            foreach (Image image in frames) image.Dispose();
            frames.Clear();
        }
        base.Dispose(disposing);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // This replaces PictureBox's own sizing: scale to fit, and when enlarging only by whole
        // multiples so pixels stay square.
        if (Image == null) return;
        double scale = Math.Min(
            (double)ClientSize.Width / Image.Width,
            (double)ClientSize.Height / Image.Height);
        // For a 100x80 client and a 32x16 image, scale = min(3.125, 5) = 3.125 and becomes 3,
        // giving 96x48 drawn at (2, 16); scales below 1 stay fractional.
        if (scale >= 1.0) scale = Math.Floor(scale);
        int width = Math.Max(1, (int)(Image.Width * scale));
        int height = Math.Max(1, (int)(Image.Height * scale));
        // Nearest-neighbour with a half-pixel offset keeps hard pixel edges and avoids a
        // half-pixel shift.
        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        e.Graphics.DrawImage(Image, new Rectangle(
            (ClientSize.Width - width) / 2,
            (ClientSize.Height - height) / 2,
            width, height));
    }
}
/// <summary>
/// The launcher's dark-and-gold palette and the shapes that several controls share.
/// </summary>
public static class Skin
{
    public static readonly Color Background = Color.FromArgb(20, 17, 13);
    public static readonly Color Panel = Color.FromArgb(28, 24, 18);
    public static readonly Color Surface = Color.FromArgb(35, 30, 22);
    public static readonly Color PaperDim = Color.FromArgb(25, 22, 16);
    public static readonly Color PaperLight = Color.FromArgb(44, 37, 28);
    public static readonly Color Border = Color.FromArgb(94, 74, 44);
    public static readonly Color Gold = Color.FromArgb(217, 174, 85);
    public static readonly Color Accent = Color.FromArgb(168, 122, 47);
    public static readonly Color AccentHover = Color.FromArgb(74, 59, 36);
    public static readonly Color Parchment = Color.FromArgb(233, 203, 134);
    public static readonly Color Cream = Color.FromArgb(246, 231, 193);
    public static readonly Color Ink = Color.FromArgb(239, 228, 204);
    public static readonly Color Muted = Color.FromArgb(155, 141, 116);
    /// <summary>
    /// Fills a diamond centred on x, y whose half-diagonal is size.
    /// </summary>
    public static void Diamond(Graphics g, float x, float y, float size, Color color)
    {
        using (SolidBrush brush = new SolidBrush(color))
            g.FillPolygon(brush, new[] { new PointF(x, y - size), new PointF(x + size, y), new PointF(x, y + size), new PointF(x - size, y) });
    }
    public static GraphicsPath Frame(Rectangle bounds, float radius) { return Frame((RectangleF)bounds, radius); }
    /// <summary>
    /// A rounded rectangle; the corner diameter never exceeds the width or height, so thin bars
    /// become pills.
    /// </summary>
    public static GraphicsPath Frame(RectangleF bounds, float radius)
    {
        GraphicsPath path = new GraphicsPath();
        float d = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (d <= 0) { path.AddRectangle(bounds); return path; }
        path.AddArc(bounds.X, bounds.Y, d, d, 180, 90);
        path.AddArc(bounds.Right - d, bounds.Y, d, d, 270, 90);
        path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0, 90);
        path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }
    /// <summary>
    /// A divider in the border colour led by a small gold diamond.
    /// </summary>
    public static void Rule(Graphics g, Rectangle bounds)
    {
        using (SolidBrush brush = new SolidBrush(Border)) g.FillRectangle(brush, bounds);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Diamond(g, bounds.X + 3, bounds.Y + bounds.Height / 2f, 3, Gold);
    }
}

/// <summary>
/// Flat owner-drawn button. Primary is the large PLAY button, Outline marks the selected flag or
/// tab, Flag holds a language code and Glyph names a small symbol drawn before the text.
/// </summary>
public class SkinButton : Button
{
    public bool GoldBorder, Primary;
    public string Flag, Glyph;
    bool outline, hover, pressed;
    public bool Outline { get { return outline; } set { outline = value; Invalidate(); } }
    public SkinButton() { SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);
                          FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand; }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent == null ? Skin.Background : Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        Color fill = !Enabled ? (Primary ? Skin.AccentHover : Skin.PaperDim)
            : pressed ? (Primary ? ControlPaint.Dark(Skin.Accent, 0.1f) : Skin.Border)
            : hover ? (Primary ? ControlPaint.Light(Skin.Accent, 0.25f) : Skin.AccentHover)
            : Primary ? Skin.Accent : Skin.Surface;
        Color text = Enabled ? ForeColor : Skin.Muted;
        float width = outline ? 2f : 1f;
        using (GraphicsPath frame = Skin.Frame(new RectangleF(width / 2, width / 2, Width - width - 1, Height - width - 1), Primary ? Height / 6f : 5f))
        using (SolidBrush brush = new SolidBrush(fill))
        using (Pen pen = new Pen(outline ? Skin.Parchment : GoldBorder || Primary ? Skin.Gold : Skin.Border, width))
        {
            g.FillPath(brush, frame);
            g.DrawPath(pen, frame);
        }
        // The glyph and the text are centred together as one group.
        float size = Glyph == null ? 0 : Math.Min(Height * 0.5f, Width * 0.6f);
        float gap = Glyph != null && Text.Length > 0 ? size * 0.4f : 0;
        SizeF measured = Text.Length == 0 ? SizeF.Empty : g.MeasureString(Text, Font);
        float left = (Width - size - gap - measured.Width) / 2;
        if (Glyph != null) DrawGlyph(g, new RectangleF(left, (Height - size) / 2, size, size), text);
        using (SolidBrush brush = new SolidBrush(text))
            if (Text.Length > 0) g.DrawString(Text, Font, brush, left + size + gap, (Height - measured.Height) / 2);
    }
    void DrawGlyph(Graphics g, RectangleF r, Color color)
    {
        using (Pen pen = new Pen(color, Math.Max(1.2f, r.Width / 10)))
        using (SolidBrush brush = new SolidBrush(color))
        {
            if (Glyph == "world") {
                g.DrawEllipse(pen, r);
                g.DrawEllipse(pen, r.X + r.Width * 0.3f, r.Y, r.Width * 0.4f, r.Height);
                g.DrawLine(pen, r.X, r.Y + r.Height / 2, r.Right, r.Y + r.Height / 2);
            } else if (Glyph == "coins") {
                for (int i = 2; i >= 0; i--) {
                    RectangleF coin = new RectangleF(r.X, r.Y + i * r.Height * 0.22f, r.Width, r.Height * 0.4f);
                    using (SolidBrush back = new SolidBrush(Skin.Surface)) g.FillEllipse(back, coin);
                    g.DrawEllipse(pen, coin);
                }
            } else if (Glyph == "calendar") {
                g.DrawRectangle(pen, r.X, r.Y + r.Height * 0.12f, r.Width, r.Height * 0.88f);
                g.FillRectangle(brush, r.X, r.Y + r.Height * 0.12f, r.Width, r.Height * 0.22f);
                for (int i = 0; i < 6; i++) g.FillRectangle(brush, r.X + r.Width * (0.18f + i % 3 * 0.25f), r.Y + r.Height * (0.48f + i / 3 * 0.22f), r.Width * 0.14f, r.Height * 0.12f);
            } else if (Glyph == "discord") {
                using (GraphicsPath pad = Skin.Frame(new RectangleF(r.X, r.Y + r.Height * 0.15f, r.Width, r.Height * 0.7f), r.Height * 0.3f)) g.FillPath(brush, pad);
                using (SolidBrush eye = new SolidBrush(Primary ? Skin.Accent : Skin.Surface)) {
                    g.FillEllipse(eye, r.X + r.Width * 0.25f, r.Y + r.Height * 0.38f, r.Width * 0.16f, r.Height * 0.2f);
                    g.FillEllipse(eye, r.X + r.Width * 0.59f, r.Y + r.Height * 0.38f, r.Width * 0.16f, r.Height * 0.2f);
                }
            }
        }
    }
}

/// <summary>
/// A panel in the panel colour that can draw a gold rounded border.
/// </summary>
public class SkinPanel : Panel
{
    public bool GoldBorder;
    public SkinPanel() { SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true); BackColor = Skin.Panel; }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!GoldBorder) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath frame = Skin.Frame(new Rectangle(0, 0, Width - 1, Height - 1), 8f))
        using (Pen pen = new Pen(Skin.Gold)) e.Graphics.DrawPath(pen, frame);
    }
}

/// <summary>
/// Double-buffered grid, so refilling the 49 cells does not flicker.
/// </summary>
public class CalendarGrid : TableLayoutPanel
{
    public CalendarGrid() { DoubleBuffered = true; }
}

/// <summary>
/// One calendar cell: the day number from the first line of Text, then as many event names from
/// Events as fit, ending with "+N" and Overflow when some are left out; Today adds a gold frame.
/// </summary>
public class CalendarDay : Control
{
    public bool Today;
    public new CalendarEvent[] Events = new CalendarEvent[0];
    public string Overflow = "more";
    public CalendarDay() { SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.ResizeRedraw|
                                    ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); Cursor = Cursors.Hand; }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        float pad = Math.Max(2f, Font.Height * 0.25f), line = Font.Height + 1;
        using (Font bold = new Font(Font, FontStyle.Bold))
        using (SolidBrush brush = new SolidBrush(ForeColor))
        using (SolidBrush accent = new SolidBrush(Skin.Gold))
        using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
        {
            g.DrawString(Text.Split('\n')[0], bold, Today ? accent : brush, pad, pad);
            CalendarEvent[] items = Events ?? new CalendarEvent[0];
            int room = Math.Max(0, (int)((Height - pad * 2 - line) / line));
            // When not all names fit, the last line gives way to the overflow count.
            int shown = items.Length <= room ? items.Length : Math.Max(0, room - 1);
            for (int i = 0; i < shown; i++) {
                float y = pad + line * (i + 1);
                g.FillRectangle(accent, pad, y + 2, 2, line - 4);
                g.DrawString(items[i].name, Font, brush, new RectangleF(pad + 5, y, Width - pad * 2 - 5, line), format);
            }
            if (shown < items.Length && room > 0) g.DrawString("+" + (items.Length - shown) + " " + Overflow, Font, accent, new RectangleF(pad, pad + line * (shown + 1), Width - pad * 2, line), format);
        }
        if (Today) using (Pen pen = new Pen(Skin.Gold, 2)) g.DrawRectangle(pen, 1, 1, Width - 2, Height - 2);
    }
}

/// <summary>
/// The BrareroOT logo: a gold diamond emblem over the name.
/// </summary>
public class Brand : Control
{
    public Brand() { SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent == null ? Skin.Background : Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        float size = Height * 0.28f, x = Width / 2f, y = Height * 0.34f;
        Skin.Diamond(g, x, y, size, Skin.Gold);
        Skin.Diamond(g, x, y, size * 0.62f, Skin.Background);
        Skin.Diamond(g, x, y, size * 0.34f, Skin.Parchment);
        using (Font font = new Font("Georgia", Height * 0.17f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (SolidBrush brush = new SolidBrush(Skin.Cream))
        using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
            g.DrawString(AccessibleName ?? "BrareroOT", font, brush, new RectangleF(0, Height * 0.7f, Width, Height * 0.3f), format);
    }
}
}
