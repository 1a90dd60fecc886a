/*
 * Shows one project's console filling the window and opens editors for the elements it names. The
 * constructor builds the sync context and runner first, then a LambdaConsole that uses them along
 * with the project's EnvManager and a context factory. It then registers an editor container for
 * the EnvManager with Editors. Edit sends elements to Editors, which gets its forms from
 * CreateEditorForm. Editors is disposed when the form closes.
 */
using System.Drawing;
using System.Windows.Forms;
using LambdaGUI.Lambda;
using LambdaGUI.Utils;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;

namespace LambdaGUI.Forms
{
    /// <summary>
    /// The main window: the console of one project, and the editor of the contexts it creates,
    /// opening a token editor for an assignment and a JSON editor for a database entry.
    /// </summary>
    public class MainForm : Form, ITopElementEditor
    {
        private readonly LambdaProject Project;
        private readonly IConverter Converter = new LambdaConverter();
        private readonly EditorManager Editors = new EditorManager();
        private readonly UILambdaRunner Runner;

        public LambdaConsole Console { get; }

        public ISyncContext SyncContext { get; }

        public MainForm(LambdaProject project)
        {
            Project = project;
            Text = "LambdaGUI";
            ClientSize = new Size(800, 500);
            // Runner must be assigned before the console initializer below, which copies the
            // Runner field; built any later, the console would get null.
            SyncContext = new ControlSyncContext(this);
            Runner = new UILambdaRunner(this);
            Console = new LambdaConsole
            {
                Dock = DockStyle.Fill,
                Runner = Runner,
                CodeManager = project.EnvManager,
                CreateContext = CreateContext
            };
            Controls.Add(Console);
            Editors.Add(project.EnvManager, new EditorContainer(CreateEditorForm));
            FormClosed += (s, e) => Editors.Dispose();
        }

        private IConsoleContext CreateContext() => new ConsoleContext(Console, Project, this, Converter);

        /// <summary>
        /// Name stays null for elements that are not INamedTopElement. A
        /// DatabaseElement&lt;MemoryDatabaseItem&gt; gets a JSON editor on Project.MemoryDatabase;
        /// every other element gets a TopElementEditor over Project.Assignments.
        /// </summary>
        private IEditorForm CreateEditorForm(object element)
        {
            var name = (element as INamedTopElement)?.Name;
            if (element is DatabaseElement<MemoryDatabaseItem>)
                return new MemoryDatabaseItemEditor(Project.MemoryDatabase).CreateEditorForm(DockCloseMode.Close, name, null);
            return new TopElementEditor { EnvPage = Project.Assignments, Runner = Runner }.CreateEditorForm(DockCloseMode.Close, name, null);
        }

        /// <summary>
        /// Passes the element to the editor manager set up in the constructor.
        /// </summary>
        public void Edit(INamedTopElement element) => Editors.Edit(element);
    }
}
