namespace AllaTor
{
    /// <summary>
    /// What the Windows Forms template generates for newer frameworks; on net48 it is written by hand.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
