using System;

namespace HostExample
{
    /// <summary>
    /// Does what CorelDRAW does for the add-in: it has an application with an open document and
    /// hands that application to a new LauncherControl shown in one of its windows. Every menu
    /// job of the control runs the policy check first, as in the host.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var corel = new Corel.Interop.VGCore.Application(24);
            corel.CreateDocument();
            var window = new System.Windows.Window
            {
                Title = "HostExample",
                Width = 260,
                Height = 90,
                Content = new NorlaTec.LauncherControl(corel)
            };
            new System.Windows.Application().Run(window);
        }
    }
}
