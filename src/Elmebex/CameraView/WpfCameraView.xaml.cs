/*
 * Dialog that collects a view name, an optional lens, a detail level and a display style for a
 * camera. The constructor fills the lens list and sets defaults, and OK or Cancel sets
 * DialogResult. Callers then read the choices through the Get methods, which map the Name of each
 * selected list item to a Revit enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;

namespace Elmebex.CameraView
{
    /// <summary>
    /// Interaction logic for WpfCameraView.xaml
    /// </summary>
    public partial class WpfCameraView : Window
    {
        string cameraName;

        public WpfCameraView(string _cameraName, List<String> lensNames)
        {
            InitializeComponent();
            // Preselecting the first items keeps SelectedItem non-null, which GetDetailLevel and
            // GetDisplayStyle rely on when they read item.Name.
            lstDetail.SelectedIndex = 0;
            lstStyle.SelectedIndex = 0;

            this.Height = 460;
            this.Width = 220;

            cameraName = _cameraName;

            // With no lenses, the combo box stays empty and disabled, so GetLensName returns null.
            if (lensNames.Any())
            {
                // fill cboLens with the lens names
                foreach (String lensName in lensNames)
                {
                    this.cboLens.Items.Add(lensName);
                }

                this.cboLens.SelectedIndex = 0;
                this.cboLens.IsEnabled = true;
            }
            else // disable
            {
                this.cboLens.IsEnabled = false;
            }
        }

        public string GetLensName()
        {
            // When items exist, the constructor has already selected index 0, so SelectedItem is
            // set.
            if (cboLens.Items.Count > 0)
            {
                return cboLens.SelectedItem.ToString();
            }

            return null;
        }

        public string GetName()
        {
            // An empty box falls back to the camera name, " - " and today's short date in the
            // current culture's format.
            if (txtName.Text == "")
            {
                return cameraName + " - " + DateTime.Today.ToShortDateString();
            }
            else
            {
                return txtName.Text;
            }
        }

        public ViewDetailLevel GetDetailLevel()
        {
            ViewDetailLevel VDL;
            System.Windows.Controls.ListBoxItem item = this.lstDetail.SelectedItem as System.Windows.Controls.ListBoxItem;
            // Matches the Name of the selected ListBoxItem, and any other name throws
            // NotImplementedException.
            if (item.Name == "coarse")
                VDL = ViewDetailLevel.Coarse;
            else if (item.Name == "medium")
                VDL = ViewDetailLevel.Medium;
            else if (item.Name == "fine")
                VDL = ViewDetailLevel.Fine;
            else
                throw new NotImplementedException("invalid view detail level");

            return VDL;
        }

        public DisplayStyle GetDisplayStyle()
        {
            DisplayStyle DS;
            System.Windows.Controls.ListBoxItem item = this.lstStyle.SelectedItem as System.Windows.Controls.ListBoxItem;
            // The names map as wireframe to Wireframe, hiddenline to HLR and shaded to
            // ShadingWithEdges, and any other name throws.
            if (item.Name == "wireframe")
                DS = DisplayStyle.Wireframe;
            else if (item.Name == "hiddenline")
                DS = DisplayStyle.HLR;
            else if (item.Name == "shaded")
                DS = DisplayStyle.ShadingWithEdges;
            else
                throw new NotImplementedException("invalid display style");

            return DS;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
