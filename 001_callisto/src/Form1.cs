using System;
using System.Windows.Forms;

namespace callisto
{
    /// <summary>
    /// The main window.
    /// </summary>
    class Form1 : Form
    {
        public Form1()
        {
            throw new NotImplementedException();
        }
    }
}
