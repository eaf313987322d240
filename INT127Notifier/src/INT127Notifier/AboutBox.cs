using System;
using System.Reflection;
using System.Windows.Forms;



namespace INT127Notifier
{
   /// <summary>
   /// The About box. Its designer also holds the tray menu's texts and the tooltip format, which
   /// NotifierContext copies from a box that is never shown (about = false). Only a box made with
   /// about = true fills in the product, version and copyright, to be shown.
   /// </summary>
   partial class AboutBox : Form
   {
      public AboutBox(bool about)
      {
         InitializeComponent();

         if (about)
         {
            Assembly assembly = Assembly.GetExecutingAssembly();
            labelProductName.Text = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            labelVersion.Text = String.Format("Version {0}", assembly.GetName().Version);
            labelCopyright.Text = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
         }
      }




      private void okButton_Click(object sender, EventArgs e)
      {
         Close();
      }
   }
}
