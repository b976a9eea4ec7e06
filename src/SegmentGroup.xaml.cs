/*
 * A WPF dialog that joins two existing targets of the campaign's TV/radio type into one composite
 * target using AND, OR or COHABITANT, either creating a new target or editing a given one.
 * Initialize must be called before the dialog is shown. It stores the campaign, fills both combo
 * boxes and, when a target is passed, parses that target's description back into the two
 * selections and the operation. On save the inputs are checked, the description and definition
 * strings are built from the two chosen targets, and TargetController creates or updates the
 * record. Callers read NewTarget afterwards.
 */
using CampaignEditor.Controllers;
using Database.DTOs.CampaignDTO;
using Database.DTOs.TargetDTO;
using Database.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace CampaignEditor
{
    /// <summary>
    /// Interaction logic for SegmentGroup.xaml
    /// </summary>
    public partial class SegmentGroup : Window
    {
        private TargetController _targetController;
        private CampaignDTO _campaign;
        /// <summary>
        /// Acts as the edit-mode flag: when non-null, saving updates this object in place; when
        /// null, saving creates a target and stores the returned DTO here, so it stays null if a
        /// new target is cancelled.
        /// </summary>
        public TargetDTO NewTarget { get; set; }
        public SegmentGroup(ITargetRepository targetRepository)
        {
            InitializeComponent();
            _targetController = new TargetController(targetRepository);
        }
        public void Initialize(CampaignDTO campaign, IEnumerable<TargetDTO> targets, TargetDTO target = null)
        {
            _campaign = campaign;
            // Both boxes share this one list, so FillTargetInfo can set SelectedItem to an
            // instance found in it.
            var fileteredTargets = targets.Where(t => t.tv == campaign.tv).ToList();
            cbTarget1.ItemsSource = fileteredTargets;
            cbTarget2.ItemsSource = fileteredTargets;
            
            if (target != null)
            {
                FillTargetInfo(target);
            }
        }

        private void FillTargetInfo(TargetDTO target)
        {
            NewTarget = target;
            // For example, "(Men)OR(Women)" gives group 1 "Men", group 2 "OR" and group 3 "Women".
            // When the description does not match, the boxes and radio buttons are left unset, but
            // the name and global flag below are still filled.
            string strRegex = @"^\((.*?)\)(AND|OR|COHABITANT)\((.*?)\)$";
            Match m = Regex.Match(target.targdesc.Trim(), strRegex);
            if (m.Success)
            {
                string targdesc1 = m.Groups[1].Value;
                string operation = m.Groups[2].Value;
                string targdesc2 = m.Groups[3].Value;

                //Select first Target
                if (cbTarget1.ItemsSource is IEnumerable<TargetDTO> targets1)
                {
                    // Only the candidate's description is trimmed. Spaces just inside the parsed
                    // parentheses therefore prevent a match, and that box stays empty.
                    var selectedTarget1 = targets1.FirstOrDefault(t => t.targdesc.Trim() == targdesc1);
                    if (selectedTarget1 != null)
                    {
                        cbTarget1.SelectedItem = selectedTarget1;
                    }
                }

                //Select second Target
                if (cbTarget2.ItemsSource is IEnumerable<TargetDTO> targets2)
                {
                    var selectedTarget2 = targets2.FirstOrDefault(t => t.targdesc.Trim() == targdesc2);
                    if (selectedTarget2 != null)
                    {
                        cbTarget2.SelectedItem = selectedTarget2;
                    }
                }

                //Select Operation
                switch (operation)
                {
                    case "AND":
                        rbAnd.IsChecked = true;
                        break;
                    case "OR":
                        rbOR.IsChecked = true;
                        break;
                    case "COHABITANT":
                        rbCohabitant.IsChecked = true;
                        break;
                    default:
                        break;
                }
            }

            //Target name
            tbName.Text = target.targname.Trim();

            //Targown
            if (target.targown == 0)
            {
                chbGlobal.IsChecked = true;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckCanSave())
            {
                return;
            }

            TargetDTO target1 = cbTarget1.SelectedItem as TargetDTO;
            TargetDTO target2 = cbTarget2.SelectedItem as TargetDTO;

            // CheckCanSave guarantees one radio button is checked, so falling through to
            // "CH"/"COHABITANT" means Cohabitant was selected.
            var logicsymbol = rbAnd.IsChecked == true ? "AN" : rbOR.IsChecked == true ? "OR" : "CH";
            var operation = rbAnd.IsChecked == true ? "AND" : rbOR.IsChecked == true ? "OR" : "COHABITANT";

            var name = tbName.Text.Trim();
            // Built in the same "(desc)OP(desc)" shape that FillTargetInfo's regex parses, so a
            // saved target can be reopened for editing. For example, "A" and "B" joined by AND
            // give "(A)AND(B)".
            var targdesc = $"({target1.targdesc.Trim()}){operation}({target2.targdesc.Trim()})";
            var targdefi = "";
            // The first definition, the two-letter symbol, a semicolon, then the second
            // definition. For example, "X" and "Y" joined by OR give "XOR;Y".
            var targdefp = $"{target1.targdefp.Trim()}{logicsymbol};{target2.targdefp.Trim()}";
            var targown = chbGlobal.IsChecked == true ? 0 : _campaign.clid;
            var tvradio = _campaign.tv;

            //Create new target
            if (NewTarget == null)
            {
                var createTarget = new CreateTargetDTO(name, targown, targdesc, targdefi, targdefp, tvradio);
                NewTarget = await _targetController.CreateTarget(createTarget);
            }
            //Update existing target
            else
            {
                var updateTarget = new UpdateTargetDTO(NewTarget.targid, name, targown, targdesc, targdefi, targdefp, tvradio);
                // The DTO fields are overwritten only after the awaited update, so a caller
                // holding NewTarget sees the saved values without reloading.
                await _targetController.UpdateTarget(updateTarget);

                //Assign the new values
                NewTarget.targname = name;
                NewTarget.targown = targown;
                NewTarget.targdesc = targdesc;
                NewTarget.targdefi = targdefi;
                NewTarget.targdefp = targdefp;
                NewTarget.tv = tvradio;
            }
            Close();
        }

        private bool CheckCanSave()
        {
            // A SelectedIndex of -1 means nothing is chosen, so the casts below can only run on
            // selected items.
            if (cbTarget1.SelectedIndex == -1 || cbTarget2.SelectedIndex == -1)
            {
                lblError.Content = "Please select both targets!";
                return false;
            }

            if (rbAnd.IsChecked == false && rbOR.IsChecked == false && rbCohabitant.IsChecked == false)
            {
                lblError.Content = "Please select joining operation!";
                return false;
            }

            if (string.IsNullOrWhiteSpace(tbName.Text))
            {
                lblError.Content = "Please enter target name!";
                return false;
            }

            TargetDTO target1 = cbTarget1.SelectedItem as TargetDTO;
            TargetDTO target2 = cbTarget2.SelectedItem as TargetDTO;
            // This also rejects editing a target whose own type differs from the campaign's.
            if (target1.tv != _campaign.tv || target2.tv != _campaign.tv ||(NewTarget != null && NewTarget.tv != _campaign.tv))
            {
                lblError.Content = "Both targets must match the campaign's TV/radio type.";
                return false;
            }

            // Compared by targid, so the same target cannot be joined with itself.
            if (target1.targid == target2.targid)
            {
                lblError.Content = "Please select two different targets!";
                return false;
            }

            return true;
        }
    }
}
