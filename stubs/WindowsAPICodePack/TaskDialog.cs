/*
 * Stand-in for the Win32 task dialog of the Windows API Code Pack (not served): a WinForms
 * message window with the caption, the instruction text, the icon and one button per standard
 * button asked for. Show blocks until a button is pressed (or the window is closed, which counts
 * as Cancel) and tells which.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// The members here are numbered 0 to 3, unlike the Code Pack's, which carry the Win32 resource
    /// values.
    /// </summary>
    public enum TaskDialogStandardIcon
    {
        None,
        Warning,
        Error,
        Information
    }

    [System.Flags]
    public enum TaskDialogStandardButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32
    }

    /// <summary>
    /// Members here run 0 to 6 in order. In the Code Pack each result has the value of the matching
    /// TaskDialogStandardButtons flag (Cancel is 8), so only the names carry over, not the numbers.
    /// </summary>
    public enum TaskDialogResult
    {
        None,
        Ok,
        Yes,
        No,
        Cancel,
        Retry,
        Close
    }

    public class TaskDialog
    {
        public string Caption { get; set; }
        public string InstructionText { get; set; }
        public TaskDialogStandardIcon Icon { get; set; }
        public TaskDialogStandardButtons StandardButtons { get; set; }

        public TaskDialogResult Show()
        {
            var result = TaskDialogResult.Cancel;
            using (var form = new Form { Text = Caption, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12) })
            {
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
                var text = new FlowLayoutPanel { AutoSize = true };
                var icon = IconOf(Icon);
                if (icon != null)
                    text.Controls.Add(new PictureBox { Image = icon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
                text.Controls.Add(new Label { Text = InstructionText, AutoSize = true, MaximumSize = new Size(420, 0) });
                var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
                foreach (var button in new[] { TaskDialogStandardButtons.Yes, TaskDialogStandardButtons.No, TaskDialogStandardButtons.Ok,
                    TaskDialogStandardButtons.Retry, TaskDialogStandardButtons.Cancel, TaskDialogStandardButtons.Close }.Where(b => StandardButtons.HasFlag(b)))
                {
                    var control = new Button { Text = button.ToString(), AutoSize = true };
                    control.Click += (s, e) => { result = (TaskDialogResult)System.Enum.Parse(typeof(TaskDialogResult), button.ToString()); form.Close(); };
                    buttons.Controls.Add(control);
                }
                layout.Controls.Add(text);
                layout.Controls.Add(buttons);
                form.Controls.Add(layout);
                form.ShowDialog();
            }
            return result;
        }

        private static Icon IconOf(TaskDialogStandardIcon icon)
        {
            switch (icon)
            {
                case TaskDialogStandardIcon.Warning:
                    return SystemIcons.Warning;
                case TaskDialogStandardIcon.Error:
                    return SystemIcons.Error;
                case TaskDialogStandardIcon.Information:
                    return SystemIcons.Information;
                default:
                    return null;
            }
        }
    }
}
