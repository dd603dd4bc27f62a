/*
 * A WPF dialog that edits one Revit family instance through its parameters: pan, tilt, rotation
 * and focal length for the selected lens, several on/off flags, the family type and a lens option.
 * Each edit is written in its own Revit transaction, and most edits then call UpdateView.
 * UpdateView builds or reuses a 3D view through Utils.MakeView, exports it as a JPG to the temp
 * folder and shows that file as the preview. The angle and zoom fields and the shared view field
 * carry state between handlers. When a lens radio button is available, "Lens N " is put in front
 * of the parameter names, and CloseUI deletes the view when the dialog ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using DisplayStyle = Autodesk.Revit.DB.DisplayStyle;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;
using UIApplication = Autodesk.Revit.UI.UIApplication;

namespace Elmebex.OptionSelector
{
    public partial class Window1
    {
        /// <summary>
        /// Step sizes for each button click. The angle steps are in degrees and go through
        /// Utils.DegreesToRadians before being added. The zoom step is added to the Focal Length
        /// value as it is.
        /// </summary>
        private double panIncrementDegrees = 10.0;
        private double tiltIncrementDegrees = 10.0;
        private double rotationIncrementDegrees = 10.0;
        private double zoomIncrement = 1;
        private FamilyInstance fi;

        /// <summary>
        /// Current values for the active lens, as read by Utils.GetParamDouble and written back by
        /// SetParamDouble. Text boxes show the three angles after Utils.RadiansToDegrees and show
        /// zoom as it is.
        /// </summary>
        private double tilt;
        private double rotation;
        private double pan;
        private double zoom;

        /// <summary>
        /// The preview view. Utils.MakeView creates it on the first successful refresh, later
        /// refreshes pass it back in, and CloseUI deletes it.
        /// </summary>
        private View3D view;
        private static readonly string tiltParamName = "Tilt Desired";
        private static readonly string panParamName = "Pan Desired";
        private static readonly string rotParamName = "Rotation Desired";
        private static readonly string zoomParamName = "Focal Length";
        /// <summary>
        /// Holds the list of choices, one per line; each line starts with an integer id that is
        /// parsed when the line is selected.
        /// </summary>
        const string LENS_OPTIONS_PARAM_NAME = "Lens Option (Hover Over Value to See Options)";
        /// <summary>
        /// The "?" is replaced by the lens prefix in GetDesiredLensOptionName.
        /// </summary>
        const string DESIRED_LENS_OPTION_PARAM_NAME = "Desired ?Option";
        /// <summary>
        /// Passed as PixelSize of the exported preview image.
        /// </summary>
        const int ImagePixelSize = 1000;

        public Window1(FamilyInstance _fi, List<string> lensNames)
        {
            InitializeComponent();
            fi = _fi;

            // These reads use the unprefixed names; rdoLens_Checked later reloads the values with
            // the lens prefix.
            zoom = Utils.GetParamDouble(fi, zoomParamName);
            pan = Utils.GetParamDouble(fi, panParamName);
            tilt = Utils.GetParamDouble(fi, tiltParamName);
            rotation = Utils.GetParamDouble(fi, rotParamName);

            // The hallway box can't be changed when the instance has no such parameter.
            if (fi.LookupParameter(Utils.hallwayName) == null)
            {
                chkHallway.IsEnabled = false;
            }

            if (!lensNames.Any())
            {
                lblLens.IsEnabled = false;
            }

            // Only Lens 1 is checked by default. GetLens checks only whether rdoLens1 is enabled,
            // so if "Lens 1" is absent from the list, no lens prefix is used even when other lens
            // buttons are enabled.
            if (lensNames.Contains("Lens 1"))
            {
                rdoLens1.IsEnabled = true;
                rdoLens1.IsChecked = true;
            }
            if (lensNames.Contains("Lens 2"))
            {
                rdoLens2.IsEnabled = true;
            }
            if (lensNames.Contains("Lens 3"))
            {
                rdoLens3.IsEnabled = true;
            }
            if (lensNames.Contains("Lens 4"))
            {
                rdoLens4.IsEnabled = true;
            }
            if (lensNames.Contains("Lens 5"))
            {
                rdoLens5.IsEnabled = true;
            }

            // This must run before the text boxes are filled, because CheckTilt and CheckRotation
            // may clamp negative values to zero first.
            SetButtonTextBoxEnabled();

            txtRotation.Text = Utils.RadiansToDegrees(rotation).ToString();
            txtPan.Text = Utils.RadiansToDegrees(pan).ToString();
            txtTilt.Text = Utils.RadiansToDegrees(tilt).ToString();
            txtZoom.Text = zoom.ToString();

            // Lists every type of the instance's family, so the combo box can switch between
            // sibling types.
            var names = fi.Symbol.Family.GetFamilySymbolIds().Select(q => fi.Document.GetElement(q) as FamilySymbol);
            foreach (var n in names)
            {
                cboAccessories.Items.Add(n.Name);
            }

            cboAccessories.SelectedItem = fi.Symbol.Name;
            // The handler is attached only after the initial selection is made, so filling the box
            // does not start a type change.
            cboAccessories.SelectionChanged += cboAccessories_SelectionChanged;
    
            // Each check box starts from its integer parameter, where nonzero means checked.
            // Missing parameters leave the XAML default.
            SetIntUI(chkHallway, Utils.hallwayName);
            SetIntUI(chkDetection, Utils.nameDetection);
            SetIntUI(chkObservation, Utils.nameObservation);
            SetIntUI(chkRecognition, Utils.nameRecognition);
            SetIntUI(chkIdentification, Utils.nameIdentification);
            SetIntUI(chkFieldOfView, Utils.FovVisibleParameterNames);

            // The view field is still null here, so this first refresh asks MakeView for a new
            // view.
            UpdateView(view);
        }

        private string GetLensWithSpace()
        {
            // Yields "Lens 2 " for Lens 2 and an empty prefix when there is no lens, so the result
            // can be put straight in front of a parameter name.
            var lens = GetLens();
            if (lens == null) return "";
            else
                return lens + " ";
        }
        public string GetLens()
        {
            // A disabled first lens button means the instance has no lenses, and unprefixed names
            // are used.
            if (!rdoLens1.IsEnabled) return null;
            
            if (rdoLens1.IsChecked.Value) return "Lens 1";
            if (rdoLens2.IsChecked.Value) return "Lens 2";
            if (rdoLens3.IsChecked.Value) return "Lens 3";
            if (rdoLens4.IsChecked.Value) return "Lens 4";
            if (rdoLens5.IsChecked.Value) return "Lens 5";

            return null;
        }
        
        public DisplayStyle GetDisplayStyle()
        {
            // Picks the style from the x:Name of the selected list item. An unknown name throws,
            // and so does no selection; inside UpdateView the catch turns that into no preview.
            var selectedItem = lstStyle.SelectedItem as ListBoxItem;
            if (selectedItem.Name == "wireframe") return DisplayStyle.Wireframe;
            if (selectedItem.Name == "hiddenline") return DisplayStyle.HLR;
            if (selectedItem.Name == "shaded") return DisplayStyle.ShadingWithEdges;
            if (selectedItem.Name == "consistent") return DisplayStyle.FlatColors;
            if (selectedItem.Name == "realistic") return DisplayStyle.Realistic;
            throw new NotImplementedException("invalid display style");
        }

        private int GetParamInt(Element e, string name)
        {
            // Gives 0 when the parameter is missing or is not stored as an integer.
            var p = e.LookupParameter(name);
            if (p == null) return 0;
            if (p.StorageType != StorageType.Integer) return 0;
            return p.AsInteger();

        }
        private void SetIntUI(CheckBox box, string name)
        {
            var p = fi.LookupParameter(name);
            if (p != null)
            {
                box.IsChecked = Convert.ToBoolean(p.AsInteger());
            }
        }
        /// <summary>
        /// Every name in the list is read in turn, so the last one that exists sets the box. For
        /// example, if only the second of two names exists, its value decides.
        /// </summary>
        private void SetIntUI(CheckBox box, List<string> names)
        {
            foreach ( var name in names)
            {
                var p = fi.LookupParameter(name);
                if (p != null)
                {
                    box.IsChecked = Convert.ToBoolean(p.AsInteger());
                }
            }
        }
        public string GetFamilyTypeName()
        {
            // Gives the type name chosen in cboAccessories; cboAccessories_SelectionChanged
            // matches family types against it.
            return cboAccessories.SelectedItem.ToString();
        }
        private View3D UpdateView(View3D v = null)
        {
            try
            {
                // Returns null without a preview when there is no instance, when the instance
                // fails Utils.IsCameraValid, when the view can't be made, or on any exception.
                if (fi == null) { return null; }

                // bAlert is false so that the check shows no message. The note, error text and
                // image border are switched instead.
                bool bValid = Utils.IsCameraValid(fi, bAlert: false);
                if (bValid)
                {
                    txtNote.Visibility = Visibility.Visible;
                    txtError.Visibility = Visibility.Hidden;
                    border.Visibility = Visibility.Visible;
                }
                else
                {
                    txtNote.Visibility = Visibility.Hidden;
                    txtError.Visibility = Visibility.Visible;
                    border.Visibility = Visibility.Hidden;
                    return null;
                }

                var doc = fi.Document;
                string directoryToConvert = System.IO.Path.GetTempPath();
                // The first eight characters of a new GUID give a short file name in the temp
                // folder, different on each refresh.
                string fileName = System.Guid.NewGuid().ToString().Substring(0, 8);
                ImageExportOptions imageOptions = new ImageExportOptions
                {
                    FilePath = Path.Combine(directoryToConvert, fileName + ".jpg"),
                    ExportRange = ExportRange.SetOfViews,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = ImagePixelSize,
                    FitDirection = Autodesk.Revit.DB.FitDirectionType.Horizontal
                };

                // With the hallway option on, the image is fitted to the page vertically instead
                // of horizontally.
                if (GetHallway() == 1)
                {
                    imageOptions.FitDirection = FitDirectionType.Vertical;
                }

                // The current display style and lens are applied on every refresh, so a style or
                // lens change needs only another call here.
                v = Utils.MakeView(fi, v, GetDisplayStyle(), GetLens());
                // Kept at once, so the view is reused and deleted at close even if the export
                // fails.
                view = v;

                if (v == null || !v.IsValidObject)
                {
                    return null;
                }

                imageOptions.SetViewsAndSheets(
                    new List<ElementId>()
                    {
                        v.Id
                    }
                );



                var viewFileName = ImageExportOptions.GetFileName(doc, v.Id);
                var uiApp = new UIApplication(doc.Application);
                // Task dialogs raised during the export are answered by Uiapp_DialogBoxShowing, so
                // the export does not wait for user input. The handler is detached again once
                // ExportImage returns or throws.
                uiApp.DialogBoxShowing += Uiapp_DialogBoxShowing;
                try
                {
                    doc.ExportImage(imageOptions);
                }
                finally
                {
                    uiApp.DialogBoxShowing -= Uiapp_DialogBoxShowing;
                }

                var filepath = Path.Combine(directoryToConvert, fileName + viewFileName + ".jpg");
                viewImage.Source =
                    new System.Windows.Media.Imaging.BitmapImage(new Uri(filepath));

                return v;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only task dialogs are answered; other dialog kinds raised during the export are passed
        /// through unchanged.
        /// </summary>
        private void Uiapp_DialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            var te = e as TaskDialogShowingEventArgs;
            if (te != null)
            {
                te.OverrideResult((int)Autodesk.Revit.UI.TaskDialogResult.Ok);
                te.OverrideResult((int)Autodesk.Revit.UI.TaskDialogResult.Close);
            }
        }

        /// <summary>
        /// Each of these getters turns its check box into the 1 or 0 written to an integer
        /// parameter. The checked state can't be null for these boxes, so .Value is read directly.
        /// </summary>
        public int GetDetection()
        {
            if (chkDetection.IsChecked.Value)
                return 1;
            return 0;
        }
        public int GetObservation()
        {
            if (chkObservation.IsChecked.Value)
                return 1;
            return 0;
        }
        public int GetRecognition()
        {
            if (chkRecognition.IsChecked.Value)
                return 1;
            return 0;
        }
        public int GetIdentification()
        {
            if (chkIdentification.IsChecked.Value)
                return 1;
            return 0;
        }
        public int GetHallway()
        {
            if (chkHallway.IsChecked.Value)
                return 1;
            return 0;
        }
        public int GetFov()
        {
            if (chkFieldOfView.IsChecked.Value)
                return 1;
            return 0;
        }

        /// <summary>
        /// If the param is read-only, disable the UI
        /// </summary>
        private void SetButtonTextBoxEnabled()
        {
            // Each control group is enabled only when the parameter named with the current lens
            // prefix exists and is writable. For example, with Lens 2 the tilt controls follow
            // "Lens 2 Tilt Desired".
            DisableUIForReadonlyParam(tiltParamName, btnUp, btnDown, txtTilt);
            DisableUIForReadonlyParam(panParamName, btnLeft, btnRight, txtPan);
            DisableUIForReadonlyParam(rotParamName, btnCCW, btnClockwise, txtRotation);
            DisableUIForReadonlyParam(zoomParamName, btnZoomIn, btnZoomOut, txtZoom);

            // Called again on every lens change, so new values are clamped and the down and
            // counter-clockwise buttons reset.
            CheckTilt();
            CheckRotation();

            var lensOptions = fi.LookupParameter(LENS_OPTIONS_PARAM_NAME);
            // The desired-option parameter name depends on the lens, but the options list itself
            // does not.
            var dp = fi.LookupParameter(GetDesiredLensOptionName());
            if (lensOptions == null || dp == null)
            {
                cboLensOption.IsEnabled = false;
            }
            else
            {
                var id = dp.AsInteger();
                cboLensOption.IsEnabled = true;
                // Clearing the items fires cboLensOption_SelectionChanged with no selection, which
                // returns at once. Setting the preselected item below fires it too and writes back
                // the same id.
                cboLensOption.Items.Clear();
                // The options parameter holds one option per line, each starting with its integer
                // id. The line whose first space-separated token is the current desired id is
                // preselected, e.g. id 2 selects "2 Wide" and not "20 Wide".
                foreach (var p in lensOptions.AsString().Split('\n'))
                {
                    if (!string.IsNullOrEmpty(p))
                    {
                        cboLensOption.Items.Add(p);
                        if (p.Split(' ')[0] == id.ToString()) cboLensOption.SelectedItem = p;
                    }
                }
            }
        }

        private void DisableUIForReadonlyParam(string paramName, Button btn1, Button btn2, TextBox txt)
        {
            // Called during the constructor and on each lens change, because a lens change alters
            // the parameter name being checked.
            var param = fi.LookupParameter(GetLensWithSpace() + paramName);
            if (param == null || param.IsReadOnly)
            {
                btn1.IsEnabled = false;
                btn2.IsEnabled = false;
                txt.IsEnabled = false;
            }
            else
            {
                btn1.IsEnabled = true;
                btn2.IsEnabled = true;
                txt.IsEnabled = true;
            }
        }

        /// <summary>
        /// Left increases the pan value and has no upper limit. The Right button is enabled again
        /// because the value is now above the floor.
        /// </summary>
        private void btnLeft_Click(object sender, RoutedEventArgs e)
        {
            pan += Utils.DegreesToRadians(panIncrementDegrees);
            Pan();
            txtPan.Text = Utils.RadiansToDegrees(pan).ToString();
            // Here the parameter is written before the text box is updated; btnRight_Click does it
            // in the opposite order. Pan() does not read the text, so the order does not matter.
            btnRight.IsEnabled = true;
        }

        private void btnRight_Click(object sender, RoutedEventArgs e)
        {
            pan -= (Utils.DegreesToRadians(panIncrementDegrees));
            // Pan has the same floor of zero as typed input.
            if (pan <= 0.0)
            {
                pan = 0.0;
                btnRight.IsEnabled = false;
            }
            txtPan.Text = Utils.RadiansToDegrees(pan).ToString();
            Pan();
        }

        private void Pan()
        {
            // The value is committed before UpdateView, so the exported preview already reflects
            // it.
            using (Transaction t = new Transaction(fi.Document, "Pan"))
            {
                t.Start();
                SetParamDouble(fi, GetLensWithSpace() + panParamName, pan);
                t.Commit();
            }

            UpdateView(view);
        }

        /// <summary>
        /// Does nothing when the parameter is missing or is not a double, so a lens without a given
        /// parameter is skipped and no error is raised.
        /// </summary>
        private void SetParamDouble(FamilyInstance fi, string paramName, double d)
        {
            var p = fi.LookupParameter(paramName);

            if (p == null)
            {
                return;
            }

            if (p.StorageType != StorageType.Double)
            {
                return;
            }

            p.Set(d);
        }

        /// <summary>
        /// Tilt, like pan, has no upper limit. The Down button is enabled again after each step up.
        /// </summary>
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            tilt += Utils.DegreesToRadians(tiltIncrementDegrees);
            Tilt();
            txtTilt.Text = Utils.RadiansToDegrees(tilt).ToString();
            btnDown.IsEnabled = true;
        }

        private void CheckTilt()
        {
            // Only values below zero are clamped, so a tilt of exactly zero keeps Down enabled.
            // CheckRotation disables its button at zero too.
            if (tilt < 0.0)
            {
                tilt = 0.0;
                btnDown.IsEnabled = false;
            }
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            // One step below zero is clamped back to zero by CheckTilt, and the clamped value is
            // the one written.
            tilt -= Utils.DegreesToRadians(tiltIncrementDegrees);
            CheckTilt();
            txtTilt.Text = Utils.RadiansToDegrees(tilt).ToString();
            Tilt();
        }

        private void Tilt()
        {
            using (Transaction t = new Transaction(fi.Document, "Tilt"))
            {
                t.Start();
                SetParamDouble(fi, GetLensWithSpace() + tiltParamName, tilt);
                t.Commit();
            }

            UpdateView(view);
        }

        private void Rotation()
        {
            using (Transaction t = new Transaction(fi.Document, "Rotation"))
            {
                t.Start();
                SetParamDouble(fi, GetLensWithSpace() + rotParamName, rotation);
                t.Commit();
            }

            UpdateView(view);
        }

        private void btnClockwise_Click(object sender, RoutedEventArgs e)
        {

            // Clockwise raises the stored rotation; counter-clockwise lowers it down to the zero
            // floor.
            rotation += (Utils.DegreesToRadians(rotationIncrementDegrees));
            txtRotation.Text = Utils.RadiansToDegrees(rotation).ToString();
            Rotation();
            btnCCW.IsEnabled = true;
        }

        private void CheckRotation()
        {
            // At or below zero the value is set to exactly zero and the counter-clockwise button
            // is disabled. For example, 5 degrees minus one 10 degree step becomes 0.
            if (rotation <= 0.0)
            {
                rotation = 0.0;
                btnCCW.IsEnabled = false;
            }
        }

        private void btnCCW_Click(object sender, RoutedEventArgs e)
        {
            rotation -= (Utils.DegreesToRadians(rotationIncrementDegrees));
            CheckRotation();
            txtRotation.Text = Utils.RadiansToDegrees(rotation).ToString();
            Rotation();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Both OK and Cancel delete the view. DialogResult only tells the caller which button
            // closed the dialog, because every edit has already been committed by its own
            // transaction.
            DialogResult = true;
            CloseUI();
        }

        private void CloseUI()
        {
            var doc = fi.Document;
            // The view may be null when no refresh ever succeeded, or invalid if it was already
            // removed. Both cases skip the delete.
            if (view != null && view.IsValidObject)
            {
                using (Transaction t = new Transaction(doc, "Delete temp view"))
                {
                    t.Start();
                    doc.Delete(view.Id);
                    t.Commit();
                }
            }
            Close();
        }

        private void txtRotation_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Return applies the text; other keys leave the value pending until Return is
            // pressed or focus is lost.
            if (e.Key != Key.Return) return;
            SetRotation();
        }

        private void txtRotation_LostFocus(object sender, RoutedEventArgs e)
        {
            SetRotation();
        }

        private void SetRotation()
        {
            // Only whole degrees are accepted; text such as "12.5" or "abc" fails int.TryParse and
            // changes nothing.
            if (!int.TryParse(txtRotation.Text, out int i)) return;

            // Typed values at or below zero become 0, and the box is reset to "0". For example,
            // "-15" stores a rotation of 0 and disables the counter-clockwise button.
            if (i <= 0)
            {
                i = 0;
                txtRotation.Text = "0";
                btnCCW.IsEnabled = false;
            }
            else
            {
                btnCCW.IsEnabled = true;
            }

            rotation = Utils.DegreesToRadians(i);
            Rotation();
        }

        private void txtPan_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            SetPan();
        }

        private void txtPan_LostFocus(object sender, RoutedEventArgs e)
        {
            SetPan();
        }

        private void SetPan()
        {
            // Works the same way as SetRotation: whole degrees only, a floor of zero, and the
            // Right button follows the result.
            if (!int.TryParse(txtPan.Text, out int i)) return;

            if (i <= 0)
            {
                i = 0;
                txtPan.Text = "0";
                btnRight.IsEnabled = false;
            }
            else
            {
                btnRight.IsEnabled = true;
            }

            pan = Utils.DegreesToRadians(i);
            Pan();
        }

        private void txtTilt_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            SetTilt();
        }

        private void txtTilt_LostFocus(object sender, RoutedEventArgs e)
        {
            SetTilt();
        }

        private void SetTilt()
        {
            // Works the same way as SetRotation; the Down button is disabled when the typed tilt
            // is at or below zero.
            if (!int.TryParse(txtTilt.Text, out int i)) return;

            if (i <= 0)
            {
                i = 0;
                txtTilt.Text = "0";
                btnDown.IsEnabled = false;
            }
            else
            {
                btnDown.IsEnabled = true;
            }

            tilt = Utils.DegreesToRadians(i);
            Tilt();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            CloseUI();
        }

        private void cboAccessories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var doc = fi.Document;

            using (var t = new Transaction(doc, "Option Selector"))
            {
                t.Start();
                var name = GetFamilyTypeName();
                // First throws if no family type has the selected name. The error is not caught
                // here, and the transaction is disposed without a commit.
                var s = fi.Symbol.Family.GetFamilySymbolIds().Select(q => doc.GetElement(q)).First(q => q.Name == name) as FamilySymbol;
                // Changing the type can change which parameters exist, so the preview is refreshed
                // afterwards.
                fi.ChangeTypeId(s.Id);
                t.Commit();
            }

            UpdateView(view);
        }

        /// <summary>
        /// Set a string parameter.
        /// </summary>
        /// <returns>Return false, if we fail to set the parameter.</returns>
        private bool SetParam(Element e, string paramname, string s)
        {
            // Returns false when the parameter is missing or is not a string; otherwise the result
            // of Parameter.Set is returned.
            var p = e.LookupParameter(paramname);
            if (p == null)
            {
                return false;
            }

            if (p.StorageType != StorageType.String)
            {
                return false;
            }

            return p.Set(s);
        }

        /// <summary>
        /// Set an integer parameter.
        /// </summary>
        /// <returns>Return false, if we fail to set the parameter.</returns>
        private bool SetParam(Element e, string paramname, int s)
        {
            // The integer overload follows the same rules and is used for the 0 or 1 flag values.
            var p = e.LookupParameter(paramname);
            if (p == null)
            {
                return false;
            }

            if (p.StorageType != StorageType.Integer)
            {
                return false;
            }

            if (p != null)
            {
                return p.Set(s);
            }

            return false;
        }

        private void chkFieldOfView_Checked(object sender, RoutedEventArgs e)
        {
            // Every field-of-view parameter name gets the same flag. Names the instance lacks are
            // skipped by SetParam, and the preview is not refreshed here.
            using (Transaction t = new Transaction(fi.Document, "Option Selector"))
            {
                t.Start();
                foreach (var item in Utils.FovVisibleParameterNames)
                {
                    SetParam(fi, item, GetFov());
                }
                t.Commit();
            }
        }

        private void chkHallway_Checked(object sender, RoutedEventArgs e)
        {
            using (Transaction t = new Transaction(fi.Document, "Option Selector"))
            {
                t.Start();
                // Unlike the other flags, this one is followed by a refresh, because UpdateView
                // reads it to choose the fit direction.
                SetParam(fi, Utils.hallwayName, GetHallway());
                t.Commit();
            }
            UpdateView(view);
        }

        private void Zoom()
        {
            // The text box is checked here but the zoom field is written. The buttons update the
            // text only after this call, so the check sees the previous text.
            if (!double.TryParse(txtZoom.Text, out double i)) return;

            using (Transaction t = new Transaction(fi.Document, "Zoom"))
            {
                t.Start();
                // Zoom is neither clamped nor converted, so zoom-out can keep lowering the Focal
                // Length value with no floor.
                SetParamDouble(fi, GetLensWithSpace() + zoomParamName, zoom);
                t.Commit();
            }

            UpdateView(view);
        }

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            zoom -= (zoomIncrement);
            Zoom();
            txtZoom.Text = zoom.ToString();
        }

        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            zoom += (zoomIncrement);
            Zoom();
            txtZoom.Text = zoom.ToString();
        }

        private void txtZoom_LostFocus(object sender, RoutedEventArgs e)
        {
            // Unlike the angle boxes, zoom accepts decimal text, and no floor is applied.
            if (!double.TryParse(txtZoom.Text, out double i)) return;
            zoom = i;
            Zoom();
        }

        private void txtZoom_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            if (!double.TryParse(txtZoom.Text, out double i)) return;
            zoom = i;
            Zoom();
        }

        private void chkDetection_Checked(object sender, RoutedEventArgs e)
        {
            // Detection, observation, recognition and identification only write their flag; none
            // of them refresh the preview.
            using (Transaction t = new Transaction(fi.Document, "Option Selector"))
            {
                t.Start();
                SetParam(fi, Utils.nameDetection, GetDetection());
                t.Commit();
            }
        }

        private void chkObservation_Checked(object sender, RoutedEventArgs e)
        {
            using (Transaction t = new Transaction(fi.Document, "Option Selector"))
            {
                t.Start();
                SetParam(fi, Utils.nameObservation, GetObservation());
                t.Commit();
            }
        }

        private void chkRecognition_Checked(object sender, RoutedEventArgs e)
        {
            using (Transaction t = new Transaction(fi.Document, "Option Selector"))
            {
                t.Start();
                SetParam(fi, Utils.nameRecognition, GetRecognition());
                t.Commit();
            }
        }

        private void chkIdentification_Checked(object sender, RoutedEventArgs e)
        {
            using (Transaction t = new Transaction(fi.Document, "Option Selector"))
            {
                t.Start();
                SetParam(fi, Utils.nameIdentification, GetIdentification());
                t.Commit();
            }
                
        }

        private void lstStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Style changes touch no parameter; the next refresh only passes the new style into
            // Utils.MakeView.
            UpdateView(view);
        }

        /// <summary>
        /// Changing lens changes which parameter names apply, so the lens's values are reloaded
        /// and enabled states and lens options are rebuilt before the refresh.
        /// </summary>
        private void rdoLens_Checked(object sender, RoutedEventArgs e)
        {
            // An empty prefix when the first lens button is disabled, so the unprefixed names are
            // reloaded.
            var lens = GetLensWithSpace();
            zoom = Utils.GetParamDouble(fi, lens + zoomParamName);
            pan = Utils.GetParamDouble(fi, lens + panParamName);
            tilt = Utils.GetParamDouble(fi, lens + tiltParamName);
            rotation = Utils.GetParamDouble(fi, lens + rotParamName);
            SetButtonTextBoxEnabled();
            txtRotation.Text = Utils.RadiansToDegrees(rotation).ToString();
            txtPan.Text = Utils.RadiansToDegrees(pan).ToString();
            txtTilt.Text = Utils.RadiansToDegrees(tilt).ToString();
            txtZoom.Text = zoom.ToString();
            UpdateView(view);
        }

        private void cboLensOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null while SetButtonTextBoxEnabled clears and refills the list.
            if (cboLensOption.SelectedItem == null) return;
            var dp = fi.LookupParameter(GetDesiredLensOptionName());
            // Only the leading token is parsed; a line such as "3 Narrow" stores 3, and lines with
            // no integer first token are ignored.
            if (int.TryParse(cboLensOption.SelectedItem.ToString().Split(' ')[0], out int i))
            {
                using (Transaction t = new Transaction(fi.Document, "Set Parameter"))
                {
                    t.Start();
                    dp.Set(i);
                    t.Commit();
                }
            }
        }

        private string GetDesiredLensOptionName()
        {
            var lens = GetLensWithSpace();
            // With no lens the prefix becomes "Lens " instead of an empty one. For example, no
            // lens gives "Desired Lens Option", and Lens 2 gives "Desired Lens 2 Option".
            if (lens == "") lens = "Lens ";
            var name = DESIRED_LENS_OPTION_PARAM_NAME.Replace("?", lens);
            return name;
        }
    }
}
