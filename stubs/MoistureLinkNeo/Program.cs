// Stand-in for the installed program MoistureLinkNeo.exe (a separate product, not in this
// repository): it only opens one window saying so, so that the setup has a payload to install
// and a program to start after installing.
using System;
using System.Windows.Forms;

namespace MoistureLinkNeo
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var form = new Form { Text = "MoistureLink Neo", Width = 420, Height = 160 };
            form.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "这是 MoistureLink Neo 的替身程序：\r\n真正的程序不在本仓库中。" });
            Application.Run(form);
        }
    }
}
