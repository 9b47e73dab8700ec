/*
 * Modal Eto.Forms dialog that asks for one field name and one replacement value for rows of a
 * given category. The constructor fills the dropdown from a fixed per-category field list,
 * preselects the first entry, and lays out two labelled rows plus right-aligned OK and Cancel
 * buttons. OK copies the choice and the typed text into public properties, keeps the dialog open
 * while either is empty, and otherwise closes with DialogResult.Ok; Cancel closes with
 * DialogResult.Cancel. Callers read SelectedField and NewValue only after an Ok result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;

namespace DalviZo.UI
{
    /// <summary>
    /// Simple dialog for bulk editing a single field value.
    /// Shows a dropdown to select the field and a text box for the new value.
    /// </summary>
    public class BulkEditDialog : Dialog<DialogResult>
    {
        private DropDown _fieldDropDown;
        private TextBox _valueTextBox;
        private Button _okButton;
        private Button _cancelButton;

        /// <summary>
        /// Both properties are assigned on every OK click before validation, so after a Cancel they
        /// can still hold values from an earlier rejected OK click; read them only when the result
        /// is Ok.
        /// </summary>
        public string SelectedField { get; private set; }
        public string NewValue { get; private set; }

        /// <summary>
        /// The category string picks the dropdown contents through GetEditableFields; an
        /// unrecognised or null category falls to the default two-field list.
        /// </summary>
        public BulkEditDialog(string category)
        {
            Title = "Bulk Edit - Edit Selected Rows";
            ClientSize = new Size(400, 200);
            Resizable = false;

            // Create field dropdown
            _fieldDropDown = new DropDown();
            var editableFields = GetEditableFields(category);
            _fieldDropDown.DataStore = editableFields;
            // Every list GetEditableFields returns has at least two entries, so the first field is
            // always preselected and the OK check on SelectedField only fails if this guard ever
            // skips.
            if (editableFields.Count() > 0)
            {
                _fieldDropDown.SelectedIndex = 0;
            }

            // Create value text box
            _valueTextBox = new TextBox
            {
                PlaceholderText = "Enter new value..."
            };

            // Create buttons
            _okButton = new Button { Text = "OK" };
            _okButton.Click += OkButton_Click;

            _cancelButton = new Button { Text = "Cancel" };
            _cancelButton.Click += CancelButton_Click;

            // Create layout
            var layout = new DynamicLayout();
            // Padding of 10 frames the whole form, and spacing of 5 separates the stacked rows and
            // the controls within each row.
            layout.BeginVertical(padding: new Padding(10), spacing: new Size(5, 5));

            // Title label
            layout.Add(new Label 
            { 
                Text = "Select the field you want to edit:",
                Font = new Font(SystemFont.Bold)
            });

            // Field selection
            layout.BeginHorizontal();
            layout.Add(new Label { Text = "Field:", VerticalAlignment = VerticalAlignment.Center, Width = 80 });
            layout.Add(_fieldDropDown, xscale: true);
            layout.EndHorizontal();

            // Value input
            layout.Add(new Label 
            { 
                Text = "Enter the new value:",
                Font = new Font(SystemFont.Bold)
            });

            layout.BeginHorizontal();
            layout.Add(new Label { Text = "Value:", VerticalAlignment = VerticalAlignment.Center, Width = 80 });
            layout.Add(_valueTextBox, xscale: true);
            layout.EndHorizontal();

            // Buttons
            layout.AddSpace();
            var buttonLayout = new DynamicLayout();
            buttonLayout.BeginHorizontal();
            // A null cell with xscale takes up the spare width, pushing OK and Cancel to the right
            // edge.
            buttonLayout.Add(null, xscale: true);
            buttonLayout.Add(_okButton);
            buttonLayout.Add(_cancelButton);
            buttonLayout.EndHorizontal();
            layout.Add(buttonLayout);

            layout.EndVertical();
            Content = layout;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // SelectedValue is the string item picked from the DataStore list; the cast yields
            // null when nothing is selected.
            SelectedField = _fieldDropDown.SelectedValue as string;
            NewValue = _valueTextBox.Text;

            // Returning without calling Close leaves the dialog open so the user can correct the
            // input.
            if (string.IsNullOrEmpty(SelectedField))
            {
                MessageBox.Show("Please select a field.", MessageBoxType.Warning);
                return;
            }

            // Only null or empty text is rejected: a value of spaces passes, and no trimming or
            // type check is done here, so a numeric field such as Rotation receives the raw typed
            // text.
            if (string.IsNullOrEmpty(NewValue))
            {
                MessageBox.Show("Please enter a value.", MessageBoxType.Warning);
                return;
            }

            // The result passed to Close is what the caller gets back from showing the dialog.
            Close(DialogResult.Ok);
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close(DialogResult.Cancel);
        }

        /// <summary>
        /// The category is matched exactly and case-sensitively, so "column" gets the default list
        /// rather than the Column list; each call builds a new list.
        /// </summary>
        private List<string> GetEditableFields(string category)
        {
            // Default editable fields for unknown categories
            var allEditableFields = new List<string> { "Type_ID", "Is_Void" };

            switch (category)
            {
                case "Column":
                    return new List<string> { "Floor", "Grid_Intersection", "Type_ID", "Rotation", "Offset_X", "Offset_Y", "Offset_Base", "Offset_Top", "Is_Void" };

                case "MainBeam":
                    return new List<string> { "Floor", "Type_ID", "Offset_Start_X", "Offset_Start_Y", "Offset_Start_Z", "Offset_End_X", "Offset_End_Y", "Offset_End_Z", "Rotation", "Is_Void" };

                case "Wall":
                    return new List<string> { "Floor", "Type_ID", "Offset_Start_X", "Offset_Start_Y", "Offset_Start_Z", "Offset_End_X", "Offset_End_Y", "Offset_End_Z", "Is_Void" };

                case "SecondaryBeam":
                    return new List<string> { "Floor", "Area_Code", "Type_ID", "Direction", "Division", "Slab_Type_ID", "Offset_Start_Z", "Offset_End_Z", "Rotation", "Is_Void" };

                case "Slab":
                    return new List<string> { "Floor", "Area_Code", "Type_ID", "Offset_Z", "Is_Void" };

                case "CantileverBeam":
                    return new List<string> { "Floor", "Type", "Direction", "Length", "Type_ID", "Offset_Start_X", "Offset_Start_Y", "Offset_Start_Z", "Offset_End_X", "Offset_End_Y", "Offset_End_Z", "Rotation", "Is_Void" };

                case "CantileverSlab":
                    return new List<string> { "Floor", "Direction", "Length", "Type_ID", "Offset_Z", "Is_Void" };

                case "Brace":
                    return new List<string> { "Floor", "Type_ID", "Type", "Offset_Start_X", "Offset_Start_Y", "Offset_Start_Z", "Offset_End_X", "Offset_End_Y", "Offset_End_Z", "Rotation", "Is_Void" };

                case "Post":
                    return new List<string> { "Floor", "Grid_Intersection", "Type_ID", "Position_X", "Position_Y", "Rotation", "Offset_Base", "Offset_Top", "Is_Void" };

                // The Catalog, Grids, Levels and Global lists carry neither Floor nor Is_Void,
                // unlike the element categories above.
                case "Catalog":
                    return new List<string> { "Type_ID", "Category", "Shape_Type", "Width", "Depth", "Material", "Revit_Family" };

                case "Grids":
                    return new List<string> { "Axis", "Label", "Distance"};

                case "Levels":
                    return new List<string> { "Name", "Label", "Distance"};

                case "Global":
                    return new List<string> { "Project_Name", "Project_Number" };

                default:
                    return allEditableFields;
            }
        }
    }
}
