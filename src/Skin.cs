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
}
