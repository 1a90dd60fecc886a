/*
 * A control that shows a memory-database entry's text for editing and saves it back as typed data.
 * Setting Element loads DatabaseItem.Text into the box and enables the controls; ReadOnly only
 * turns off the Save button. On Save, the box's text is parsed as JSON of the entry's
 * UniversalType and written to a new Database.Add entry under the same name. The public
 * parameterless constructor exists only for the designer. Both public constructors run the private
 * one first, which builds the controls and leaves them disabled.
 */
using TreeLanguage.Core.Cache;

using LambdaGUI.Utils;

using System.ComponentModel;
using System.Windows.Forms;

using WinForms;
using System;

namespace LambdaGUI.Forms
{
    public class MemoryDatabaseItemEditor : UserControl, IEditor
    {
        /// <summary>
        /// Stays null unless designer-generated code fills it; Dispose checks for that.
        /// </summary>
        private IContainer components = null;

        private DatabaseElement<MemoryDatabaseItem> _Element;

        private bool _ReadOnly;

        object IEditor.DataSource
        {
            get { return Element; }
            // Only a DatabaseElement<MemoryDatabaseItem> is accepted here; a value of any other
            // type throws ArgumentException and leaves the editor unchanged.
            set { Element = Utilities.Union.ElseThrow<DatabaseElement<MemoryDatabaseItem>>(Utilities.Maybe.WhenAs<DatabaseElement<MemoryDatabaseItem>>(value), () => new ArgumentException("DataSource must be a DatabaseElement<MemoryDatabaseItem>.")); }
        }

        public DatabaseElement<MemoryDatabaseItem> Element
        {
            get { return _Element; }
            set { SetElement(value); }
        }

        public bool ReadOnly
        {
            get { return _ReadOnly; }
            // Only the Save button reacts to this. The text box stays enabled and editable while
            // ReadOnly is true.
            set { _ReadOnly = value; UpdateAbilities(); }
        }

        /// <summary>
        /// Left null by the designer constructor.
        /// </summary>
        private readonly LambdaDatabase<MemoryDatabaseItem> Database;

        /// <summary>
        /// The unused Void parameter keeps this shared setup apart from the public parameterless
        /// constructor, so both public constructors can chain to it.
        /// </summary>
        private MemoryDatabaseItemEditor(Utilities.Void _)
        {
            InitializeComponent();

            toolStrip1.Renderer = FlatToolStripRenderer.Instance;

            // Both controls start disabled because no element is loaded yet.
            saveButton.Enabled = false;
            richTextBox.Enabled = false;
        }

        public MemoryDatabaseItemEditor() : this(Utilities.Void.Instance)
        {
            // UsageMode is Designtime only while the designer creates the control, so at run time
            // this constructor always throws.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                throw new InvalidOperationException("This constructor can only be used in design mode.");
            }
        }

        public MemoryDatabaseItemEditor(LambdaDatabase<MemoryDatabaseItem> database) : this(Utilities.Void.Instance)
        {
            Database = database;
        }

        private void UpdateAbilities()
        {
            saveButton.Enabled = !ReadOnly && _Element != null;
        }

        private void SetElement(DatabaseElement<MemoryDatabaseItem> value)
        {
            // Assigning the element that is already loaded does nothing, so unsaved text in the
            // box is kept.
            if (_Element != value)
            {
                _Element = value;

                if (_Element != null)
                {
                    richTextBox.Text = _Element.DatabaseItem.Text;
                }
                else
                {
                    richTextBox.Text = "";
                }

                // This is the same rule as UpdateAbilities: Save needs an element and must not be
                // read-only. The box needs only an element.
                saveButton.Enabled = _Element != null && !ReadOnly;
                richTextBox.Enabled = _Element != null;
            }
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Saving writes the box's current text, not the DatabaseItem.Text it was loaded
                // from. _Element itself is not replaced afterwards. Parse and write errors, and
                // errors from Add, are all shown in a message box.
                using (var writer = Database.Add(_Element.Name, _Element.UniversalType).CreateWriter())
                {
                    UniversalDataReader.WriteTo(new JSONDataReader(richTextBox.Text, _Element.UniversalType), writer);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The rich text box is added before toolStrip1. WinForms lays out docking from the last
        /// control to the first, so the toolbar takes the top and the box fills the space below it.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MemoryDatabaseItemEditor));
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.saveButton = new System.Windows.Forms.ToolStripButton();
            this.richTextBox = new System.Windows.Forms.RichTextBox();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();

            this.toolStrip1.Items.AddRange(new ToolStripItem[] {
                this.saveButton
            });

            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(704, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            // 
            // saveButton
            // 
            this.saveButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.saveButton.Image = ((System.Drawing.Image)(resources.GetObject("saveButton.Image")));
            this.saveButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(35, 22);
            this.saveButton.Text = "Save";
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // richTextBox
            // 
            this.richTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox.Location = new System.Drawing.Point(0, 25);
            this.richTextBox.Name = "richTextBox";
            this.richTextBox.Size = new System.Drawing.Size(704, 450);
            this.richTextBox.TabIndex = 1;
            this.richTextBox.Text = "";
            // 
            // MemoryDatabaseItemEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.richTextBox);
            this.Controls.Add(this.toolStrip1);
            this.Name = "MemoryDatabaseItemEditor";
            this.Size = new System.Drawing.Size(704, 475);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// These fields are all created in InitializeComponent, so they are set before the
        /// constructors use them.
        /// </summary>
        private ToolStripButton saveButton;
        private ToolStrip toolStrip1;
        private RichTextBox richTextBox;
    }
}
