/*
 * Draws a horizontal bar whose filled share follows Value between Minimum and Maximum, with a
 * centred label showing nothing, a percentage, the raw value or free text. Each property setter
 * stores its field and then triggers a repaint. OnPaint recomputes the fill width and rewrites the
 * label text, so the label changes only when the control paints.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace dBadge2_Download_Utility.ProgressBarModel
{
    public partial class ProgressBar : UserControl
{
    /// <summary>
    /// ENM_MIN and ENM_NONE share 0, and ENM_MAX equals ENM_TEXT at 3, so the ENM_NONE case in
    /// OnPaint also covers ENM_MIN.
    /// </summary>
    public enum ENumberMode { ENM_MIN = 0, ENM_NONE = 0, ENM_PERCENTAGE, ENM_NUMBER, ENM_TEXT, ENM_MAX = 3 };

    private int minimum = 0;
    private int maximum = 100;
    private int value = 0;
    private string progress_text = "";
    private ENumberMode numberMode = ENumberMode.ENM_PERCENTAGE;
    private Color barColour = SystemColors.GradientActiveCaption;

    public ProgressBar()
    {
        InitializeComponent();
        // Double buffering, with all painting done in WM_PAINT, avoids flicker between the two
        // fills, and ResizeRedraw repaints the whole bar when the control is resized.
        this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        this.ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Rectangle rect = this.ClientRectangle;
        rect.Inflate(-2, -2);

        ControlPaint.DrawBorder(
                   e.Graphics, rect,
                   SystemColors.ControlDarkDark, 1, ButtonBorderStyle.Solid,
                   SystemColors.ControlDarkDark, 1, ButtonBorderStyle.Solid,
                   SystemColors.ControlDarkDark, 1, ButtonBorderStyle.Solid,
                   SystemColors.ControlDarkDark, 1, ButtonBorderStyle.Solid);


        SolidBrush barBrush = new SolidBrush(barColour);
        SolidBrush backBrush = new SolidBrush(Control.DefaultBackColor);
        // The second inset leaves a one-pixel gap inside the border, so at the designer size of
        // 485 the fill area is 477 pixels wide.
        rect.Inflate(-2, -2);

        Rectangle rectLeft = rect;
        Rectangle rectRight = rect;

        // Example: value 50 in 0..100 gives perc 50 and w = (int)238.5 = 238, so the right 239
        // pixels get the default back colour and the label shows "50%".
        double perc = (value - minimum) * 100.0 / (maximum - minimum);
        int w = (int)(rect.Width * perc / 100.0);

        rectLeft.Width = w;
        rectRight.Width -= w;
        rectRight.X += w;

        e.Graphics.FillRectangle(barBrush, rectLeft);
        e.Graphics.FillRectangle(backBrush, rectRight);
        barBrush.Dispose();
        backBrush.Dispose();

        switch (numberMode)
        {
            case ENumberMode.ENM_NONE:
                    label.Text = "";
                break;

            case ENumberMode.ENM_PERCENTAGE:
                    // The cast truncates, so 99.9 is shown as "99%".
                    label.Text = ((int)perc).ToString() + "%";
                break;

            case ENumberMode.ENM_NUMBER:
                    label.Text = value.ToString();
                break;

            case ENumberMode.ENM_TEXT:
                    label.Text = progress_text;
                break;
        }
    }

public string ProgressText
{
    get { return progress_text; }
    set
    {
        progress_text = value;
        this.Refresh();
    }
}

public ENumberMode NumberMode
{
    get { return numberMode; }
    set
    {
        numberMode = value;
        this.Refresh();
    }
}

public int Minimum
{
    get { return minimum; }
    set
    {
        minimum = value;
        this.Refresh();
    }
}

public int Maximum
{
    get { return maximum; }
    set
    {
        maximum = value;
        this.Refresh();
    }
}

[System.ComponentModel.Description("Progress bar current value")]
[System.ComponentModel.Category("Default")]
[System.ComponentModel.Browsable(true)]
public int Value
{
    get { return value; }
    set
    {
        this.value = value;
            this.Refresh();
        }
}

[System.ComponentModel.Description("Progress bar foreground colour")]
[System.ComponentModel.Category("Default")]
[System.ComponentModel.Browsable(true)]
public Color BarColour 
{
    get { return barColour; }
    set 
    {
             barColour = value;
             // Invalidate queues a repaint, while the other setters call Refresh to repaint at
             // once.
             this.Invalidate();
    }
}
}
}
