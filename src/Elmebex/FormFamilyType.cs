using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Elmebex
{
    /// <summary>
    /// Lists the family type names of a type catalog with check boxes.
    /// </summary>
    public class FormFamilyType : Form
    {
        private readonly CheckedListBox lstTypes = new CheckedListBox();

        public FormFamilyType(List<string> typeNames)
        {
            Text = "Select family types";
            Width = 360;
            Height = 420;
            StartPosition = FormStartPosition.CenterScreen;

            lstTypes.Dock = DockStyle.Fill;
            lstTypes.CheckOnClick = true;
            lstTypes.Items.AddRange(typeNames.ToArray());

            var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOK);

            Controls.Add(lstTypes);
            Controls.Add(buttons);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// The checked type names, in list order.
        /// </summary>
        public List<string> getTypeName()
        {
            return lstTypes.CheckedItems.Cast<string>().ToList();
        }
    }
}
