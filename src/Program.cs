using System;
using System.IO;
using System.Windows.Forms;
using LambdaGUI.Forms;
using LambdaGUI.Lambda;
using LambdaGUI.LambdaTokens.Parsing;
using TreeLanguage.Core;
using TreeLanguage.Core.LambdaEnvironment;

namespace LambdaGUI
{
    public static class Program
    {
        /// <summary>
        /// Loads the program FILE into a new project and opens the main window on it; a file that
        /// does not compile or type-check is reported and ends the program with code 1.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: LambdaGUI FILE");
                return 2;
            }

            LambdaProject project;
            try
            {
                project = LoadProject(File.ReadAllText(args[0]));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{args[0]}: {e.Message}");
                return 1;
            }

            Application.EnableVisualStyles();
            Application.Run(new MainForm(project));
            return 0;
        }

        public static LambdaProject LoadProject(string code)
        {
            var assignments = IndentLambdaCompiler.CompileAssignments(UserTermSource.Generator, code);
            return new LambdaProject(ConsoleEnvironment.Instance, UserTermSource.Generator, assignments);
        }
    }
}
