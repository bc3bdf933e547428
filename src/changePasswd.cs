/*
 * Asks for a new password in two masked boxes. OK accepts it only when the first box is not empty
 * and both boxes match; it then keeps the text in RetPasswd and closes the dialog with OK. Cancel
 * closes through the button's own DialogResult and leaves RetPasswd null. The captions are loaded
 * after InitializeComponent has created the controls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EnterpriseInstaller
{
    /// <summary>
    /// Dialog that asks for a new password, typed twice
    /// </summary>
    internal class changePasswd : Form
    {
        #region Control declarations

        private Label lblInfo;
        private Label lblPasswd;
        private TextBox txtPasswd;
        private Label lblConfirm;
        private TextBox txtConfirm;
        private Button btnOK;
        private Button btnCancel;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Dialog code

        /// <summary>
        /// The new password, set when the dialog closes with OK
        /// </summary>
        public string RetPasswd { get; private set; }

        public changePasswd()
        {
            InitializeComponent();
            Text = ResourceStrings.LoadString("EI_PASSWD_CAP");
            lblInfo.Text = ResourceStrings.LoadString("EI_PASSWD_INFO");
            lblPasswd.Text = ResourceStrings.LoadString("EI_PASSWD_NEW");
            lblConfirm.Text = ResourceStrings.LoadString("EI_PASSWD_CONFIRM");
            btnOK.Text = ResourceStrings.LoadString("EI_BTN_OK");
            btnCancel.Text = ResourceStrings.LoadString("EI_BTN_CANCEL");
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // Emptiness is checked before the match, so two empty boxes report EI_MSG_PASSWD_EMPTY
            // rather than a mismatch.
            string message = txtPasswd.Text.Length == 0 ? "EI_MSG_PASSWD_EMPTY" :
                txtPasswd.Text != txtConfirm.Text ? "EI_MSG_PASSWD_MISMATCH" : null;
            if (message != null)
            {
                MessageBox.Show(this, ResourceStrings.LoadString(message), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // btnOK has no DialogResult of its own, so returning here keeps the dialog open;
                // Enter, through AcceptButton, takes this same path.
                return;
            }

            RetPasswd = txtPasswd.Text;
            // On a modal form this closes the dialog, and ShowDialog then returns OK with
            // RetPasswd already set.
            DialogResult = DialogResult.OK;
        }

        #endregion

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblInfo = new Label();
            this.lblPasswd = new Label();
            this.txtPasswd = new TextBox();
            this.lblConfirm = new Label();
            this.txtConfirm = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new Point(12, 12);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new Size(296, 32);
            this.lblInfo.TabIndex = 0;
            // 
            // lblPasswd
            // 
            this.lblPasswd.Location = new Point(12, 51);
            this.lblPasswd.Name = "lblPasswd";
            this.lblPasswd.Size = new Size(120, 20);
            this.lblPasswd.TabIndex = 1;
            // 
            // txtPasswd
            // 
            this.txtPasswd.Location = new Point(136, 48);
            this.txtPasswd.Name = "txtPasswd";
            this.txtPasswd.PasswordChar = '*';
            this.txtPasswd.Size = new Size(172, 21);
            this.txtPasswd.TabIndex = 2;
            // 
            // lblConfirm
            // 
            this.lblConfirm.Location = new Point(12, 79);
            this.lblConfirm.Name = "lblConfirm";
            this.lblConfirm.Size = new Size(120, 20);
            this.lblConfirm.TabIndex = 3;
            // 
            // txtConfirm
            // 
            this.txtConfirm.Location = new Point(136, 76);
            this.txtConfirm.Name = "txtConfirm";
            this.txtConfirm.PasswordChar = '*';
            this.txtConfirm.Size = new Size(172, 21);
            this.txtConfirm.TabIndex = 4;
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(128, 112);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(86, 24);
            this.btnOK.TabIndex = 5;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(222, 112);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(86, 24);
            this.btnCancel.TabIndex = 6;
            // 
            // changePasswd
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(320, 148);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.lblPasswd);
            this.Controls.Add(this.txtPasswd);
            this.Controls.Add(this.lblConfirm);
            this.Controls.Add(this.txtConfirm);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Font = new Font("Tahoma", 8.25F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "changePasswd";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
