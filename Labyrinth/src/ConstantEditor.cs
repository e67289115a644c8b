/*
 * Shows every entry of ConstantManager.Constants as a row in a one-column grid and writes edits
 * straight back to the constant objects. The grid is sorted by key, and each row's header holds
 * its key. RefreshValues fills the grid while SuspendEdits is set, so the value-changed handler
 * ignores those writes. After that, each user edit assigns constant.Value and shades cells that
 * differ from their default. Input the grid cannot parse is replaced by the default. A user close
 * only hides the window, so the same instance can be shown again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Xna.Framework;

namespace Labyrinth
{
    public partial class ConstantEditor : Form
    {
        /// <summary>
        /// Starts true so that no cell writes made before the first fill reach the constants;
        /// RefreshValues clears it once the grid is filled.
        /// </summary>
        private bool SuspendEdits = true;

        public ConstantEditor()
        {
            InitializeComponent();
        }

        private void ConstantEditor_Load (object sender, EventArgs e) {
        }

        /// <summary>
        /// Refills before showing, then places a 450x250 window at the top-left of the game's
        /// client area, owned by the game form. The game window's handle is expected to belong to a
        /// WinForms Form.
        /// </summary>
        public void Show (GameWindow gameWindow) {
            RefreshValues();

            Form gameForm = (Form)Control.FromHandle(gameWindow.Handle);
            System.Drawing.Point p = gameForm.PointToScreen(new System.Drawing.Point(0, 0));
            SetBounds(p.X, p.Y, 450, 250);

            Show(gameForm);
            this.Focus();
        }

        public void RefreshValues () {
            SuspendEdits = true;

            // Sorting makes row i correspond to keys[i] in alphabetical order.
            string[] keys = new string[ConstantManager.Constants.Count];
            ConstantManager.Constants.Keys.CopyTo(keys, 0);
            Array.Sort<string>(keys);

            dgConstants.RowCount = keys.Length;
            int i = 0;
            foreach (string key in keys) {
                dgConstants.Rows[i].HeaderCell.Value = key;
                var constant = ConstantManager.Constants[key];
                // A typed cell makes the grid parse user text into the constant's type; text that
                // fails to parse raises DataError.
                dgConstants.Rows[i].Cells[0].ValueType = constant.Type;
                dgConstants.Rows[i].Cells[0].Value = constant.Value;
                // Shaded as the change handler shades an edited cell.
                dgConstants.Rows[i].Cells[0].Style.BackColor = object.Equals(constant.Value, constant.DefaultValue) ?
                    dgConstants.DefaultCellStyle.BackColor : System.Drawing.Color.Wheat;
                i += 1;
            }

            dgConstants.Refresh();
            // With zero constants there is no row 0 to select.
            if (keys.Length > 0)
                dgConstants.Rows[0].Cells[0].Selected = true;
            dgConstants.RefreshEdit();
            SuspendEdits = false;
        }

        /// <summary>
        /// Entering a cell starts editing with its text selected, so typing replaces the old value
        /// at once.
        /// </summary>
        private void dgConstants_CellEnter (object sender, DataGridViewCellEventArgs e) {
            dgConstants.BeginEdit(true);
        }

        /// <summary>
        /// Only a user close is turned into a hide; other close reasons proceed.
        /// </summary>
        private void ConstantEditor_FormClosing (object sender, FormClosingEventArgs e) {
            if (e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                this.Hide();
            }
        }

        /// <summary>
        /// Negative indices are header cells, which hold no constant. If the default is 5, entering
        /// 7 shades the cell, and entering 5 again clears the shading.
        /// </summary>
        private void dgConstants_CellValueChanged (object sender, DataGridViewCellEventArgs e) {
            if (SuspendEdits)
                return;

            if (e.RowIndex < 0)
                return;
            if (e.ColumnIndex < 0)
                return;

            string key = (string)dgConstants.Rows[e.RowIndex].HeaderCell.Value;
            INamedConstant constant = ConstantManager.Constants[key];
            DataGridViewCell cell = dgConstants.Rows[e.RowIndex].Cells[0];
            object value = cell.Value;
            object defValue = constant.DefaultValue;

            constant.Value = value;
            if (!object.Equals(value, defValue))
                cell.Style.BackColor = System.Drawing.Color.Wheat;
            else
                cell.Style.BackColor = dgConstants.DefaultCellStyle.BackColor;
        }

        /// <summary>
        /// Swallows the parse failure and puts the default back in the cell. Outside a refresh,
        /// this raises CellValueChanged, which also writes the default into the constant.
        /// </summary>
        private void dgConstants_DataError (object sender, DataGridViewDataErrorEventArgs e) {
            if (e.RowIndex < 0)
                return;
            if (e.ColumnIndex < 0)
                return;

            e.ThrowException = false;
            e.Cancel = false;

            string key = (string)dgConstants.Rows[e.RowIndex].HeaderCell.Value;
            dgConstants.Rows[e.RowIndex].Cells[0].Value =
                ConstantManager.Constants[key].DefaultValue;
        }

        /// <summary>
        /// Refilling after the reset makes the grid and its shading match the reset values.
        /// </summary>
        private void tbRevert_Click (object sender, EventArgs e) {
            foreach (var constant in ConstantManager.Constants.Values)
                constant.Reset();
            RefreshValues();
        }

        /// <summary>
        /// Saves each constant and leaves the grid as it is.
        /// </summary>
        private void tbSave_Click (object sender, EventArgs e) {
            foreach (var constant in ConstantManager.Constants.Values)
                constant.Save();
        }
    }
}
