/*
 * Edits one configuration item passed in through the form's Tag. On load, the dialog copies the
 * item's Selected state, and a component's Level, into two groups of radio buttons. Only when Ok
 * is clicked does it write the checked choices back to that same object, so Cancel leaves the item
 * unchanged. WinForms makes radio buttons exclusive only within their own GroupBox, so the
 * Selected and Level choices are independent. The caller must set Tag before the form loads.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;

using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;


namespace LogManUI2
{
    public class NodeDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button buttonOk;
        private Button buttonCancel;
        private GroupBox selectedBox;
        /// <summary>
        /// Holds the six level buttons. It is disabled for any item that is not an ItemComponent,
        /// since only that type carries a Level.
        /// </summary>
        private GroupBox levelBox;
        private RadioButton radioOff;
        private RadioButton radioOn;
        private RadioButton radioInherit;
        private RadioButton radioFatal;
        private RadioButton radioDefault;
        private RadioButton radioInformation;
        private RadioButton radioWarning;
        private RadioButton radioError;
        private RadioButton radioVerbose;

        public NodeDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If Tag is none of the three item types, selected stays null, so Inherit is checked and
        /// the level box is disabled.
        /// </summary>
        private void NodeDialog_Load(object sender, EventArgs e)
        {
            // Initialize to the value of the Selected item.
            bool? selected = null;
            // Decides whether the level group is filled in or disabled; only the ItemComponent
            // branch sets it.
            bool hasLevel = false;
            uint? level = null;

            if (this.Tag is LogConfiguration.ItemProduct) {
                selected = (this.Tag as LogConfiguration.ItemProduct).Selected;
            } else if (this.Tag is LogConfiguration.ItemComponent) {
                var comp = this.Tag as LogConfiguration.ItemComponent;
                selected = comp.Selected;
                level = comp.Level;
                hasLevel = true;
            } else if (this.Tag is LogConfiguration.ItemSubComponent) {
                selected = (this.Tag as LogConfiguration.ItemSubComponent).Selected;
            }

            // Encoding shared with buttonOk_Click: null shows as Inherit, true as On, false as
            // Off.
            if (selected == null) {
                radioInherit.Checked = true;
            } else if (selected == true) {
                radioOn.Checked = true;
            } else {
                radioOff.Checked = true;
            }

            if (hasLevel) {
                // A null Level is shown as Default.
                if (level == null) {
                    radioDefault.Checked = true;
                } else {
                    // Level numbers 1 to 5 map to Fatal, Error, Warning, Information and Verbose,
                    // the same mapping buttonOk_Click uses in reverse.
                    switch (level.Value) {
                        case 1: radioFatal.Checked = true; break;
                        case 2: radioError.Checked = true; break;
                        case 3: radioWarning.Checked = true; break;
                        case 4: radioInformation.Checked = true; break;
                        case 5: radioVerbose.Checked = true; break;
                        // A value outside 1 to 5 also shows as Default, so pressing Ok stores it
                        // as null; for example, a stored Level of 7 comes back as null.
                        default: radioDefault.Checked = true; break;
                    }
                }
            } else {
                this.levelBox.Enabled = false;
            }

        }

        /// <summary>
        /// Turns the checked buttons back into values with the encoding NodeDialog_Load used, then
        /// stores them on the Tag object; this is the only place the item is changed.
        /// </summary>
        private void buttonOk_Click(object sender, EventArgs e)
        {
            // Set the Selected item to the result.
            bool? selected = null;
            if (radioInherit.Checked) {
                selected = null;
            } else if (radioOn.Checked) {
                selected = true;
            } else if (radioOff.Checked) {
                selected = false;
            }

            // Level is worked out for every item type but stored only on an ItemComponent. If no
            // level button is checked, it stays null.
            uint? level = null;
            if (radioDefault.Checked) {
                level = null;
            } else if (radioFatal.Checked) {
                level = 1;
            } else if (radioError.Checked) {
                level = 2;
            } else if (radioWarning.Checked) {
                level = 3;
            } else if (radioInformation.Checked) {
                level = 4;
            } else if (radioVerbose.Checked) {
                level = 5;
            }

            // An item of any other type is left untouched, but the dialog still closes with OK.
            if (this.Tag is LogConfiguration.ItemProduct) {
                (this.Tag as LogConfiguration.ItemProduct).Selected = selected;
            } else if (this.Tag is LogConfiguration.ItemComponent) {
                var comp = this.Tag as LogConfiguration.ItemComponent;
                comp.Selected = selected;
                comp.Level = level;
            } else if (this.Tag is LogConfiguration.ItemSubComponent) {
                (this.Tag as LogConfiguration.ItemSubComponent).Selected = selected;
            }

            // The designer already gives buttonOk DialogResult.OK; setting it here as well, then
            // closing, ends the dialog after the writes above.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.selectedBox = new System.Windows.Forms.GroupBox();
            this.radioOff = new System.Windows.Forms.RadioButton();
            this.radioOn = new System.Windows.Forms.RadioButton();
            this.radioInherit = new System.Windows.Forms.RadioButton();
            this.levelBox = new System.Windows.Forms.GroupBox();
            this.radioVerbose = new System.Windows.Forms.RadioButton();
            this.radioInformation = new System.Windows.Forms.RadioButton();
            this.radioWarning = new System.Windows.Forms.RadioButton();
            this.radioError = new System.Windows.Forms.RadioButton();
            this.radioFatal = new System.Windows.Forms.RadioButton();
            this.radioDefault = new System.Windows.Forms.RadioButton();
            this.selectedBox.SuspendLayout();
            this.levelBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOk
            // 
            this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOk.Location = new System.Drawing.Point(76, 237);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 32);
            this.buttonOk.TabIndex = 2;
            this.buttonOk.Text = "&Ok";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(157, 237);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 32);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "&Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // selectedBox
            // 
            this.selectedBox.Controls.Add(this.radioOff);
            this.selectedBox.Controls.Add(this.radioOn);
            this.selectedBox.Controls.Add(this.radioInherit);
            this.selectedBox.Location = new System.Drawing.Point(13, 13);
            this.selectedBox.Name = "selectedBox";
            this.selectedBox.Size = new System.Drawing.Size(115, 120);
            this.selectedBox.TabIndex = 0;
            this.selectedBox.TabStop = false;
            this.selectedBox.Text = "Selected";
            // 
            // radioOff
            // 
            this.radioOff.AutoSize = true;
            this.radioOff.Location = new System.Drawing.Point(7, 76);
            this.radioOff.Name = "radioOff";
            this.radioOff.Size = new System.Drawing.Size(48, 21);
            this.radioOff.TabIndex = 2;
            this.radioOff.TabStop = true;
            this.radioOff.Text = "Off";
            this.radioOff.UseVisualStyleBackColor = true;
            // 
            // radioOn
            // 
            this.radioOn.AutoSize = true;
            this.radioOn.Location = new System.Drawing.Point(7, 49);
            this.radioOn.Name = "radioOn";
            this.radioOn.Size = new System.Drawing.Size(48, 21);
            this.radioOn.TabIndex = 1;
            this.radioOn.TabStop = true;
            this.radioOn.Text = "On";
            this.radioOn.UseVisualStyleBackColor = true;
            // 
            // radioInherit
            // 
            this.radioInherit.AutoSize = true;
            this.radioInherit.Location = new System.Drawing.Point(7, 22);
            this.radioInherit.Name = "radioInherit";
            this.radioInherit.Size = new System.Drawing.Size(68, 21);
            this.radioInherit.TabIndex = 0;
            this.radioInherit.TabStop = true;
            this.radioInherit.Text = "Inherit";
            this.radioInherit.UseVisualStyleBackColor = true;
            // 
            // levelBox
            // 
            this.levelBox.Controls.Add(this.radioVerbose);
            this.levelBox.Controls.Add(this.radioInformation);
            this.levelBox.Controls.Add(this.radioWarning);
            this.levelBox.Controls.Add(this.radioError);
            this.levelBox.Controls.Add(this.radioFatal);
            this.levelBox.Controls.Add(this.radioDefault);
            this.levelBox.Location = new System.Drawing.Point(143, 13);
            this.levelBox.Name = "levelBox";
            this.levelBox.Size = new System.Drawing.Size(153, 199);
            this.levelBox.TabIndex = 1;
            this.levelBox.TabStop = false;
            this.levelBox.Text = "Level";
            // 
            // radioVerbose
            // 
            this.radioVerbose.AutoSize = true;
            this.radioVerbose.Location = new System.Drawing.Point(7, 157);
            this.radioVerbose.Name = "radioVerbose";
            this.radioVerbose.Size = new System.Drawing.Size(82, 21);
            this.radioVerbose.TabIndex = 5;
            this.radioVerbose.TabStop = true;
            this.radioVerbose.Text = "Verbose";
            this.radioVerbose.UseVisualStyleBackColor = true;
            // 
            // radioInformation
            // 
            this.radioInformation.AutoSize = true;
            this.radioInformation.Location = new System.Drawing.Point(7, 130);
            this.radioInformation.Name = "radioInformation";
            this.radioInformation.Size = new System.Drawing.Size(99, 21);
            this.radioInformation.TabIndex = 4;
            this.radioInformation.TabStop = true;
            this.radioInformation.Text = "Information";
            this.radioInformation.UseVisualStyleBackColor = true;
            // 
            // radioWarning
            // 
            this.radioWarning.AutoSize = true;
            this.radioWarning.Location = new System.Drawing.Point(7, 103);
            this.radioWarning.Name = "radioWarning";
            this.radioWarning.Size = new System.Drawing.Size(82, 21);
            this.radioWarning.TabIndex = 3;
            this.radioWarning.TabStop = true;
            this.radioWarning.Text = "Warning";
            this.radioWarning.UseVisualStyleBackColor = true;
            // 
            // radioError
            // 
            this.radioError.AutoSize = true;
            this.radioError.Location = new System.Drawing.Point(7, 76);
            this.radioError.Name = "radioError";
            this.radioError.Size = new System.Drawing.Size(61, 21);
            this.radioError.TabIndex = 2;
            this.radioError.TabStop = true;
            this.radioError.Text = "Error";
            this.radioError.UseVisualStyleBackColor = true;
            // 
            // radioFatal
            // 
            this.radioFatal.AutoSize = true;
            this.radioFatal.Location = new System.Drawing.Point(7, 49);
            this.radioFatal.Name = "radioFatal";
            this.radioFatal.Size = new System.Drawing.Size(60, 21);
            this.radioFatal.TabIndex = 1;
            this.radioFatal.TabStop = true;
            this.radioFatal.Text = "Fatal";
            this.radioFatal.UseVisualStyleBackColor = true;
            // 
            // radioDefault
            // 
            this.radioDefault.AutoSize = true;
            this.radioDefault.Location = new System.Drawing.Point(7, 22);
            this.radioDefault.Name = "radioDefault";
            this.radioDefault.Size = new System.Drawing.Size(74, 21);
            this.radioDefault.TabIndex = 0;
            this.radioDefault.TabStop = true;
            this.radioDefault.Text = "Default";
            this.radioDefault.UseVisualStyleBackColor = true;
            // 
            // NodeDialog
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(308, 281);
            this.Controls.Add(this.levelBox);
            this.Controls.Add(this.selectedBox);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NodeDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Change Item";
            this.Load += new System.EventHandler(this.NodeDialog_Load);
            this.selectedBox.ResumeLayout(false);
            this.selectedBox.PerformLayout();
            this.levelBox.ResumeLayout(false);
            this.levelBox.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
