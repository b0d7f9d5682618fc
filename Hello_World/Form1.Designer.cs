using System.ComponentModel;
using System.Windows.Forms;

namespace Hello_World
{
    public partial class Form1 : Form
    {

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "Form1";
        }

        private System.ComponentModel.IContainer components = null;
    }
}
