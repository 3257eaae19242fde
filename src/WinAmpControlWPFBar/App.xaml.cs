/*
 * Application class for the WPF control bar; its constructor adds nothing.
 */
using System.Windows;

namespace WinAmpControlWPFBar
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
