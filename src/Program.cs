using System;
using System.Windows.Forms;

namespace ShatteredMindsTrainer
{
    public static class Program
    {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(CreateForm(args));
        }

        /// <summary>
        /// The window on the real backend. The first argument is the game folder, else the
        /// current directory.
        /// </summary>
        public static TrainerForm CreateForm(string[] args) {
            return new TrainerForm(new GameBackend(), args.Length > 0 ? args[0] : Environment.CurrentDirectory);
        }
    }
}
