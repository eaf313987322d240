namespace INT127Notifier
{
   partial class AboutBox
   {
      /// <summary>
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components = null;

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      #region Windows Form Designer generated code

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         this.components = new System.ComponentModel.Container();
         this.labelProductName = new System.Windows.Forms.Label();
         this.labelVersion = new System.Windows.Forms.Label();
         this.labelCopyright = new System.Windows.Forms.Label();
         this.okButton = new System.Windows.Forms.Button();
         this.NotifierIconText = new System.Windows.Forms.Label();
         this.AboutContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
         this.CurrentMacMenuItemLabel = new System.Windows.Forms.ToolStripMenuItem();
         this.CurrentMacMenuItem = new System.Windows.Forms.ToolStripMenuItem();
         this.EnablePassThroughToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
         this.AboutQuavazoDockManagerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
         this.AboutContextMenu.SuspendLayout();
         this.SuspendLayout();
         // 
         // labelProductName
         // 
         this.labelProductName.Location = new System.Drawing.Point(12, 9);
         this.labelProductName.Name = "labelProductName";
         this.labelProductName.Size = new System.Drawing.Size(300, 17);
         this.labelProductName.TabIndex = 0;
         this.labelProductName.Text = "Product Name";
         // 
         // labelVersion
         // 
         this.labelVersion.Location = new System.Drawing.Point(12, 32);
         this.labelVersion.Name = "labelVersion";
         this.labelVersion.Size = new System.Drawing.Size(300, 17);
         this.labelVersion.TabIndex = 1;
         this.labelVersion.Text = "Version";
         // 
         // labelCopyright
         // 
         this.labelCopyright.Location = new System.Drawing.Point(12, 55);
         this.labelCopyright.Name = "labelCopyright";
         this.labelCopyright.Size = new System.Drawing.Size(300, 17);
         this.labelCopyright.TabIndex = 2;
         this.labelCopyright.Text = "Copyright";
         // 
         // okButton
         // 
         this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
         this.okButton.Location = new System.Drawing.Point(237, 84);
         this.okButton.Name = "okButton";
         this.okButton.Size = new System.Drawing.Size(75, 23);
         this.okButton.TabIndex = 3;
         this.okButton.Text = "&OK";
         this.okButton.Click += new System.EventHandler(this.okButton_Click);
         // 
         // NotifierIconText
         // 
         this.NotifierIconText.Location = new System.Drawing.Point(12, 84);
         this.NotifierIconText.Name = "NotifierIconText";
         this.NotifierIconText.Size = new System.Drawing.Size(200, 30);
         this.NotifierIconText.TabIndex = 4;
         this.NotifierIconText.Text = "Quavazo Dock Utility\nPass-Through MAC: {0}";
         this.NotifierIconText.Visible = false;
         // 
         // AboutContextMenu
         // 
         this.AboutContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.CurrentMacMenuItemLabel,
            this.CurrentMacMenuItem,
            this.EnablePassThroughToolStripMenuItem,
            this.AboutQuavazoDockManagerToolStripMenuItem});
         this.AboutContextMenu.Name = "AboutContextMenu";
         this.AboutContextMenu.Size = new System.Drawing.Size(249, 92);
         // 
         // CurrentMacMenuItemLabel
         // 
         this.CurrentMacMenuItemLabel.Enabled = false;
         this.CurrentMacMenuItemLabel.Name = "CurrentMacMenuItemLabel";
         this.CurrentMacMenuItemLabel.Size = new System.Drawing.Size(248, 22);
         this.CurrentMacMenuItemLabel.Text = "Current MAC Address:";
         // 
         // CurrentMacMenuItem
         // 
         this.CurrentMacMenuItem.Enabled = false;
         this.CurrentMacMenuItem.Name = "CurrentMacMenuItem";
         this.CurrentMacMenuItem.Size = new System.Drawing.Size(248, 22);
         this.CurrentMacMenuItem.Text = "XX:XX:XX:XX:XX:XX";
         // 
         // EnablePassThroughToolStripMenuItem
         // 
         this.EnablePassThroughToolStripMenuItem.Name = "EnablePassThroughToolStripMenuItem";
         this.EnablePassThroughToolStripMenuItem.Size = new System.Drawing.Size(248, 22);
         this.EnablePassThroughToolStripMenuItem.Text = "Enable Pass-Through";
         // 
         // AboutQuavazoDockManagerToolStripMenuItem
         // 
         this.AboutQuavazoDockManagerToolStripMenuItem.Name = "AboutQuavazoDockManagerToolStripMenuItem";
         this.AboutQuavazoDockManagerToolStripMenuItem.Size = new System.Drawing.Size(248, 22);
         this.AboutQuavazoDockManagerToolStripMenuItem.Text = "About Quavazo Dock Utility...";
         // 
         // AboutBox
         // 
         this.AcceptButton = this.okButton;
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(324, 119);
         this.Controls.Add(this.NotifierIconText);
         this.Controls.Add(this.okButton);
         this.Controls.Add(this.labelCopyright);
         this.Controls.Add(this.labelVersion);
         this.Controls.Add(this.labelProductName);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "AboutBox";
         this.ShowIcon = false;
         this.ShowInTaskbar = false;
         this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
         this.Text = "About Quavazo Dock Utility";
         this.AboutContextMenu.ResumeLayout(false);
         this.ResumeLayout(false);

      }

      #endregion

      private System.Windows.Forms.Label labelProductName;
      private System.Windows.Forms.Label labelVersion;
      private System.Windows.Forms.Label labelCopyright;
      private System.Windows.Forms.Button okButton;
      internal System.Windows.Forms.Label NotifierIconText;
      internal System.Windows.Forms.ContextMenuStrip AboutContextMenu;
      internal System.Windows.Forms.ToolStripMenuItem CurrentMacMenuItemLabel;
      internal System.Windows.Forms.ToolStripMenuItem CurrentMacMenuItem;
      internal System.Windows.Forms.ToolStripMenuItem EnablePassThroughToolStripMenuItem;
      internal System.Windows.Forms.ToolStripMenuItem AboutQuavazoDockManagerToolStripMenuItem;
   }
}
