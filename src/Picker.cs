using System;
using System.Windows.Forms;

namespace Quavonix
{
    // `--pick-folder <title> [<folder>]`: the chosen folder goes to standard output as one line.
    internal static class Picker
    {
        public static int Run(string title, string folder)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = title })
            {
                if (folder != null)
                    dialog.SelectedPath = folder;
                if (dialog.ShowDialog() != DialogResult.OK)
                    return 1;
                Console.Out.WriteLine(dialog.SelectedPath);
                return 0;
            }
        }
    }
}
