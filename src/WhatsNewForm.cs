/*
 * A fixed-size dialog announcing a newer version of a program and showing its notes read-only.
 * Update or Enter closes it with DialogResult.Yes, Later or Escape closes it with No, and Auto
 * reports the checkbox.
 */
namespace RalreVik
{
    using System.Drawing;
    using System.Windows.Forms;

    public class WhatsNewForm : Form
    {
        public WhatsNewForm(string name, string installedVersion, string newVersion, string notes)
        {
            InitializeComponent();

            lHeader.Text = string.Format("Доступна новая версия программы {0}.\nУстановлена версия {1}, новая версия {2}.", name, installedVersion, newVersion);
            tbNotes.Text = notes;
        }

        public bool Auto
        {
            get { return cbAuto.Checked; }
        }

        private Label lHeader;
        private TextBox tbNotes;
        private CheckBox cbAuto;
        private Button bUpdate;
        private Button bLater;

        private void InitializeComponent()
        {
            this.lHeader = new Label();
            this.tbNotes = new TextBox();
            this.cbAuto = new CheckBox();
            this.bUpdate = new Button();
            this.bLater = new Button();
            this.SuspendLayout();
            // 
            // lHeader
            // 
            this.lHeader.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lHeader.Location = new Point(12, 9);
            this.lHeader.Name = "lHeader";
            this.lHeader.Size = new Size(560, 50);
            this.lHeader.TabIndex = 0;
            // 
            // tbNotes
            // 
            this.tbNotes.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.tbNotes.Location = new Point(12, 62);
            this.tbNotes.Multiline = true;
            this.tbNotes.Name = "tbNotes";
            this.tbNotes.ReadOnly = true;
            this.tbNotes.ScrollBars = ScrollBars.Vertical;
            this.tbNotes.Size = new Size(560, 250);
            this.tbNotes.TabIndex = 1;
            this.tbNotes.TabStop = false;
            // 
            // cbAuto
            // 
            this.cbAuto.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.cbAuto.AutoSize = true;
            this.cbAuto.Location = new Point(12, 327);
            this.cbAuto.Name = "cbAuto";
            this.cbAuto.TabIndex = 2;
            this.cbAuto.Text = "обновлять автоматически";
            this.cbAuto.UseVisualStyleBackColor = true;
            // 
            // bUpdate
            // 
            this.bUpdate.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.bUpdate.DialogResult = DialogResult.Yes;
            this.bUpdate.Location = new Point(384, 322);
            this.bUpdate.Name = "bUpdate";
            this.bUpdate.Size = new Size(91, 27);
            this.bUpdate.TabIndex = 3;
            this.bUpdate.Text = "Обновить";
            this.bUpdate.UseVisualStyleBackColor = true;
            // 
            // bLater
            // 
            this.bLater.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.bLater.DialogResult = DialogResult.No;
            this.bLater.Location = new Point(481, 322);
            this.bLater.Name = "bLater";
            this.bLater.Size = new Size(91, 27);
            this.bLater.TabIndex = 4;
            this.bLater.Text = "Позже";
            this.bLater.UseVisualStyleBackColor = true;
            // 
            // WhatsNewForm
            // 
            this.AcceptButton = this.bUpdate;
            this.CancelButton = this.bLater;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(584, 361);
            this.Controls.Add(this.bLater);
            this.Controls.Add(this.bUpdate);
            this.Controls.Add(this.cbAuto);
            this.Controls.Add(this.tbNotes);
            this.Controls.Add(this.lHeader);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WhatsNewForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Доступно обновление";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
