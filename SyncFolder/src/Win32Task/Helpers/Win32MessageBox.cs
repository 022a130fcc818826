/*
 * Shows a borderless, always-on-top modal dialog with a title, a wrapping message and one or two
 * buttons, and reports which button closed it. The constructor lays the controls out at fixed
 * pixel positions on a 600 by 200 form. ShowMessageBox shows the dialog and returns Result, which
 * each button's click handler sets just before closing the form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SyncFolder.Win32Task.Helpers
{
    public class Win32MessageBox : Form
    {
        public enum Win32MessageBoxResult
        {
            None,
            PrimaryBttn,
            SecondaryBttn
        }

        /// <summary>
        /// Stays None when the form is closed without a button click.
        /// </summary>
        public Win32MessageBoxResult Result { get; set; }

        public Win32MessageBox(string title, string text, string primaryBttnText, string secondaryBttnText = null)
        {
            this.BackColor = Color.FromArgb(0, 87, 150);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(14);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(168, 132);
            this.Name = "MyMessageBox";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Size = new System.Drawing.Size(600, 200);            

            Label titleLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI Semilight", 18f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(20, 25),
                AutoSize = true,
            };
            Controls.Add(titleLabel);

            // A MaximumSize height of 0 lets AutoSize wrap the text at 540 pixels with no height
            // limit, while the form keeps its fixed size and the buttons stay at y 150.
            Label textLabel = new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 11f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(20, 75),
                MaximumSize = new Size(540, 0),
                AutoSize = true,
            };
            Controls.Add(textLabel);

            // On its own, the primary button takes the right-hand slot at x 440; with a secondary
            // button it moves left to 310 and the secondary takes 440.
            Button primaryBttn = new Button
            {
                Text = primaryBttnText,
                Font = new Font("Segoe UI", 11f),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(16, 103, 166),
                Location = string.IsNullOrEmpty(secondaryBttnText) ? new Point(440, 150) : new Point(310, 150),
                Margin = new Padding(3),
                Size = new Size(115, 36),
            };
            // Result is set before Close so it is already in place when ShowDialog returns inside
            // ShowMessageBox.
            primaryBttn.Click += (sender, e) =>
            {
                Result = Win32MessageBoxResult.PrimaryBttn;
                this.Close();
            };
            Controls.Add(primaryBttn);

            // A null or empty secondary text gives a single-button dialog.
            if (!string.IsNullOrEmpty(secondaryBttnText))
            {
                Button secondaryBttn = new Button
                {
                    Text = secondaryBttnText,
                    Font = new Font("Segoe UI", 12f),
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(16, 136, 228),
                    Location = new Point(440, 150),
                    Margin = new Padding(3),
                    Size = new Size(115, 36),
                };
                secondaryBttn.Click += (sender, e) =>
                {
                    Result = Win32MessageBoxResult.SecondaryBttn;
                    this.Close();
                };

                Controls.Add(secondaryBttn);
            }

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Blocks the calling thread until the form closes, then returns whatever Result holds.
        /// </summary>
        public Win32MessageBoxResult ShowMessageBox()
        {
            this.TopMost = true;
            ShowDialog();
            return Result;
        }
    }
}
