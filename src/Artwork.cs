/*
 * Draws a fixed region of a source image inside a rounded clip path from Skin.Frame, with a
 * border, and swaps in frames from a CoverAnimation once one can be opened. A WinForms timer
 * drives playback, but the frame shown comes from a stopwatch's elapsed time, so late ticks skip
 * frames instead of slowing the animation. The parent, handle, visibility and owner-form resize
 * events all go through UpdatePlayback, which pauses both timer and stopwatch whenever the control
 * can't be seen. Loading is lazy on the first tick, and any load or read failure latches the
 * control back to the static image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Brarero
{
public class Artwork : Control
{
    readonly Image image;
    readonly Rectangle source;
    readonly System.Windows.Forms.Timer animationTimer = new System.Windows.Forms.Timer { Interval = 80 };
    readonly Stopwatch animationClock = new Stopwatch();
    CoverAnimation animation;
    Form owner;
    bool animationUnavailable;
    bool frameReady;
    bool previewFrame;

    public Artwork(Image image, Rectangle source)
    {
        this.image = image;
        this.source = source;
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        animationTimer.Tick += Animate;
    }

    protected override void OnParentChanged(EventArgs e)
    {
        // Unhook the previous form before attaching to the new one, so a reparented control is not
        // left listening to an old form's Resize.
        if (owner != null)
            owner.Resize -= OwnerResized;
        base.OnParentChanged(e);
        owner = FindForm();
        if (owner != null)
            owner.Resize += OwnerResized;
        UpdatePlayback();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A container that joins a form later raises no ParentChanged here, so the owner form is
        // looked up again once the handle exists.
        if (owner != null)
            owner.Resize -= OwnerResized;
        owner = FindForm();
        if (owner != null)
            owner.Resize += OwnerResized;
        UpdatePlayback();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        PausePlayback();
        base.OnHandleDestroyed(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdatePlayback();
    }

    void OwnerResized(object sender, EventArgs e)
    {
        UpdatePlayback();
    }

    void UpdatePlayback()
    {
        // Any one of these pauses playback: no handle, hidden, preview mode, failed animation, or
        // owner form minimized.
        if (IsDisposed || Disposing || !IsHandleCreated || !Visible || previewFrame || animationUnavailable ||
            owner != null && owner.WindowState == FormWindowState.Minimized)
        {
            PausePlayback();
            return;
        }
        // Start resumes the stopwatch rather than resetting it, so playback continues from the
        // paused position.
        animationClock.Start();
        animationTimer.Start();
    }

    void PausePlayback()
    {
        animationTimer.Stop();
        animationClock.Stop();
    }

    /// <summary>
    /// Returns true once an animation is held; a null result or a read exception sets
    /// animationUnavailable, so Open is not retried on later ticks.
    /// </summary>
    bool LoadAnimation()
    {
        if (animation != null)
            return true;
        if (animationUnavailable)
            return false;
        try
        {
            animation = CoverAnimation.Open();
            if (animation != null)
            {
                animationTimer.Interval = animation.Interval;
                return true;
            }
        }
        catch (InvalidDataException)
        {
        }
        catch (IOException)
        {
        }
        animationUnavailable = true;
        PausePlayback();
        return false;
    }

    bool DisplayFrame(int frame)
    {
        try
        {
            // Repaint only when SelectFrame returns true, or when no frame has been shown yet.
            if (animation.SelectFrame(frame) || !frameReady)
            {
                frameReady = true;
                Invalidate();
            }
            return true;
        }
        catch (InvalidDataException)
        {
        }
        catch (IOException)
        {
        }
        // A read error drops the animation for good and repaints, so OnPaint falls back to the
        // static image region.
        frameReady = false;
        animationUnavailable = true;
        animation.Dispose();
        animation = null;
        PausePlayback();
        Invalidate();
        return false;
    }

    void Animate(object sender, EventArgs e)
    {
        if (!LoadAnimation())
            return;
        // With Interval 80, 1000 ms elapsed and 10 frames, 1000 / 80 = 12 and 12 % 10 = 2.
        int nextFrame = (int)((animationClock.ElapsedMilliseconds / animation.Interval) % animation.FrameCount);
        DisplayFrame(nextFrame);
    }

    internal int PreviewFrameCount {
        get { return LoadAnimation() ? animation.FrameCount : 0; }
    }
    internal int PreviewFrameInterval {
        get { return LoadAnimation() ? animation.Interval : 0; }
    }
    internal int AnimationFrame {
        get { return animation == null ? -1 : animation.CurrentFrame; }
    }
    internal bool AnimationRunning {
        get { return animationTimer.Enabled; }
    }

    internal bool DisplayPreviewFrame(int frame)
    {
        // previewFrame is never cleared in this class, so timed playback stays paused after the
        // first preview.
        previewFrame = true;
        PausePlayback();
        return LoadAnimation() && frame >= 0 && frame < animation.FrameCount && DisplayFrame(frame);
    }

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The Opaque style and the empty OnPaintBackground mean this Clear is the only background
        // fill.
        g.Clear(Parent == null ? Skin.Background : Parent.BackColor);
        if (Width < 2 || Height < 2)
            return;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Skin.Frame(new Rectangle(0,0,Width-1,Height-1), 12f)) {
            GraphicsState state = g.Save(); g.SetClip(path);
            // frameReady is true only while animation holds a selected frame, because DisplayFrame
            // clears it before disposing the animation.
            if (frameReady) g.DrawImage(animation.Image, ClientRectangle);
            else g.DrawImage(image, ClientRectangle, source, GraphicsUnit.Pixel);
            g.Restore(state);
            using (Pen pen = new Pen(Skin.Border)) g.DrawPath(pen, path);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (owner != null)
                owner.Resize -= OwnerResized;
            if (animation != null)
                animation.Dispose();
            PausePlayback();
        }
        base.Dispose(disposing);
        // The timer is disposed after base.Dispose, following PausePlayback.
        if (disposing)
            animationTimer.Dispose();
    }
}
}
