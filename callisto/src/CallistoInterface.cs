/*
 * Declares PleaseWaitDelegate, a delegate type in the callisto namespace that takes no arguments
 * and returns nothing.
 */
using System.Windows.Forms;
using System.Net.Sockets;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Media;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Security.Permissions;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Runtime.ExceptionServices;

namespace callisto
{
    public delegate void PleaseWaitDelegate();

}
